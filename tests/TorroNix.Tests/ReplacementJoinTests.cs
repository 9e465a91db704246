// Values the program hands the DMS replacement, logged in through the program's LoginHandling/LoginHelper (as SystemConnection.Connect(pwin, user, password) does):
// a user saved with no expiry, a cloud account. (The user page, the invitation, MainActions.AddCloud, SystemConnection with the PAC and dashboard paths hold WPF types and don't load under Mono.)
using System;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using Xunit;

namespace TorroNix.Tests
{
	public class ReplacementJoinTests
	{
		private static void LogIn(DMSConnection c, string user, string password)
			=> Assert.True(new LoginHelper(c, LoginHandling.GetSimpleLoginHandler(null, c, user, password)).PerformLogin(false, true));

		[Fact]
		public void UserSavedWithNoExpiry_LogsIn()
		{
			using (new TempDataRoot())
			{
				var admin = new ServerConnection("srv", "http://joinsrv/", "TorroNix");
				LogIn(admin, "admin", "Secret1");
				// "no expiry" as UserAuthEntityModel and InviteUserModel send it (ExpiresDbNullValue)
				admin.CreateUser(new UserManagementUser { Name = "anna", Password = "Anna-pass1", Expires = DateTimeOffset.FromUnixTimeSeconds(0).DateTime });
				LogIn(new ServerConnection("srv", "http://joinsrv/", "TorroNix"), "anna", "Anna-pass1");
			}
		}

		[Fact]
		public void CloudAccount_LogsInOnItsOwnStore()
		{
			using (new TempDataRoot())
			{
				// as MainActions.AddCloud(pwin, clientId, user, pwd) builds and connects it
				var cloud = new CloudConnection("auth", "c0ffee", "TorroNix");
				LogIn(cloud, "anna", "Secret1");
				Assert.Equal("cloud://c0ffee", cloud.Uri);
				Assert.Equal(ConnectionStatus.Ready, cloud.Status);
			}
		}
	}
}
