/*
 * Builds the path of the application's settings file under the roaming, local or machine-wide
 * application data folder, creating the company and application subfolder on the way, and lets a
 * configured user ini name replace the default file name.
 */
namespace TorroNix
{
	using MelnoTec.Common;
	using System;
	using System.IO;

	/// <summary>
	/// Extends the basic <see cref="IniSettingsProvider"/> to ensure that the applications folder exists.
	/// </summary>
	internal class IniSettingsProviderEx : IniSettingsProvider
	{
		public IniSettingsProviderEx()
		{ }

		/// <summary>
		/// Ensures that the applications profile folder exists.
		/// </summary>
		/// <param name="user">Flag to specify if to get the settings path for the current user or the local machine.</param>
		/// <param name="roaming">Flag to specify a roaming profile.</param>
		/// <returns>The path to the settings file.</returns>
		public override string GetSettingsPath(bool user, bool roaming)
		{
			string filePath = string.Empty;

			// user=true with roaming=false gives LocalApplicationData; user=false ignores roaming
			// and gives CommonApplicationData.
			if (user)
			{
				if (roaming)
				{
					filePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				}
				else
				{
					filePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
				}
			}
			else
			{
				filePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			}

			//Combine the path with the applications foldername
			filePath = filePath + Path.DirectorySeparatorChar + UtilityFunctions.ApplicationCompany + Path.DirectorySeparatorChar + ApplicationName;
			// Folder creation failures are ignored, and the path is returned regardless.
			try
			{
				Directory.CreateDirectory(filePath);
			}
			catch (Exception)
			{ }

			//User settings can be overwritten using the Helper.UserIniName
			if (!string.IsNullOrWhiteSpace(Helper.UserIniName))
			{
				//Absolute paths are used as they are, relative ones are combined with the applications folder.
				if (Path.IsPathRooted(Helper.UserIniName))
				{
					// The override also applies when user is false, and a rooted override bypasses
					// the folder created above.
					filePath = Helper.UserIniName;
				}
				else
				{
					filePath = UtilityFunctions.PathFileCombine(filePath, Helper.UserIniName);
				}
			}
			else
			{
				//Combine the path with the filename
				filePath = filePath + Path.DirectorySeparatorChar + "User.settings.ini";
			}

			return filePath;
		}
	}
}
