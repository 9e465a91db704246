// Tests of the miscellaneous jobs (update information, Office add-in and conversion, log files, embedded resources) and the tmisc test support (fresh DMS data root, temporary folders).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using TorroNix.SystemItems;

namespace TorroNix.Tests
{
	/// <summary>
	/// Helpers for these tests: unique temporary folders, a logged-in connection on an empty data
	/// root, file uploads with metadata, and the index fields of one invoice.
	/// </summary>
	internal static class MiscTestEnv
	{
		public static string NewDir()
		{
			// "N" formats the GUID as 32 digits without hyphens, so each call gives a new folder;
			// nothing here deletes it.
			string d = Path.Combine(Path.GetTempPath(), "tmisc-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(d);
			return d;
		}

		/// <summary>A server connection on a fresh data root, logged in as its first (admin) user.</summary>
		public static SystemConnection Connect()
		{
			// DataRoot is static, so every later connection in the process uses this new empty
			// folder until it is set again.
			DMSConnection.DataRoot = NewDir();
			var sc = new SystemConnection(new ServerConnection("tmisc", "https://tmisc.local"));
			// A failed login throws here, so a test never goes on with an unconnected
			// SystemConnection.
			if (!sc.Connect(null, "admin", "secret"))
				throw new InvalidOperationException("login failed");
			return sc;
		}

		/// <summary>Uploads a file with the given metadata into the root folder and returns its item.</summary>
		public static FileItem Upload(SystemConnection sc, string name, string content, Dictionary<string, string> fields)
		{
			// A null fields dictionary uploads no metadata; each pair becomes one FieldData with
			// its key as the field id.
			var md = (fields ?? new Dictionary<string, string>()).Select(a => new FieldData { FieldId = a.Key, Data = a.Value }).ToArray();
			// "0" is the root folder's id; the content is uploaded as UTF-8 bytes and the new
			// item's id is returned.
			string id = sc.UploadNewFile(DummyProgressStatus.Instance, "0", new MemoryStream(Encoding.UTF8.GetBytes(content)), name, md);
			var item = (FileItem)sc.GetItem(id);
			// If info is not yet loaded after GetItem, UpdateInfo(false) fetches it, so callers
			// can read DataInfo at once.
			if (item.DataInfo == null)
				item.UpdateInfo(false);
			return item;
		}

		/// <summary>Index fields of one valid incoming invoice (gross 119,00 booked as 100,00 + 19,00).</summary>
		public static Dictionary<string, string> Invoice() => new Dictionary<string, string>
		{
			["@@DE_EKODERDEBITOR"] = " EK ",
			["@@DE_BELEGFELD1BRUTTO"] = "119,00",
			["@@DE_WIRTSCHFTSJAHR"] = "2024",
			["@@DE_KZWAEHRUNG"] = "eur (Euro)",
			["@@BELEGFELD2DATUM"] = "2024-03-05",
			["@@DE_BELEGFELD1"] = "RE-4711",
			["@@DE_STAGVZWECK1"] = "Papier GmbH",
			["@@DE_STAGVZWECK2"] = "Köln",
			["@@BUCHUNGSBLOCK"] = "\"@@DE_BLVFELD1BRUTTO\";\"@@DE_BLVFELD7KONTONUMMER\";\"@@DE_BLVFELD2BUCHUNGSTEXT\"\r\n\"100,00\";\"4930\";\"Papier\"\r\n\"19,00\";\"1576\";\"\"",
		};
	}
}

namespace TorroNix.Tests
{
	using System.Net;
	using System.Net.Sockets;
	using System.Security.Cryptography;
	using System.Threading.Tasks;
	using Microsoft.Win32;
	using TorroNix.Models;
	using Xunit;

	public class MiscJobsTests
	{
		/// <summary>Office registry keys are written only into Mono's registry emulation, never into a real Windows registry.</summary>
		private static bool OnMono => Type.GetType("Mono.Runtime") != null;

		[Fact]
		public void UpdateInformationSignedWithAnotherKeyIsLoadedButNotTrusted()
		{
			// The body carries Version, LinkInfo and Installer, the three fields an update record
			// needs to be valid.
			string body = "{\"Version\":\"9.9.0\",\"LinkInfo\":\"https://update.example/info\",\"Installer\":\"https://update.example/setup.exe\"}";
			byte[] data = Encoding.UTF8.GetBytes(body), signature;
			// A freshly generated key, not the one the loader checks against, signs the body.
			using (RSA other = RSA.Create())
			{
				other.KeySize = 2048;
				try { signature = other.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss); }
				catch (CryptographicException) { signature = other.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); } // Mono signs no PSS
			}
			// Binding port 0 lets the system pick a free port; the probe listener is stopped at
			// once so that HttpListener can take that port.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			string prefix = "http://" + IPAddress.Loopback + ":" + port + "/";
			using (var http = new HttpListener())
			{
				http.Prefixes.Add(prefix);
				http.Start();
				string request = null;
				// The server answers exactly one request: it keeps the request body, returns the
				// signed body and puts the Base64 signature in a Signature header.
				Task server = Task.Run(() =>
				{
					HttpListenerContext ctx = http.GetContext();
					request = new StreamReader(ctx.Request.InputStream).ReadToEnd();
					ctx.Response.Headers.Add("Signature", Convert.ToBase64String(signature));
					ctx.Response.OutputStream.Write(data, 0, data.Length);
					ctx.Response.Close();
				});

				// Language "DE" is expected in lower case in the request JSON, together with the
				// client id.
				string info = UpdateInformationLoader.LoadUpdateInformation(prefix + "api/update", "client-1", "1.2.3", "DE", null, out bool trusted);

				// Waiting for the server task also ensures that request is set before it is read.
				Assert.True(server.Wait(5000));
				Assert.Contains("\"language\":\"de\"", request);
				Assert.Contains("\"cid\":\"client-1\"", request);
				Assert.Equal(body, info);
				// The body is still returned, but trusted stays false because the signature does
				// not match.
				Assert.False(trusted);
				// The returned text must still parse into valid update information.
				Assert.True(info.ParseToUpdateInformation().IsValidUpdateInformation());
			}
		}

		[Fact]
		public void OfficeAddinIsFoundAndADisabledAddinIsReenabled()
		{
			// When not on Mono the test returns at once and passes without checking anything.
			if (!OnMono)
				return;
			const string name = "TorroNixTest.AddinConnect";
			// The default value of the ProgID's CLSID key names the add-in; FindPlugin is expected
			// to return CodeBase as the path and the number after "Version=" as the version.
			string cls = @"MelveVo.CoDeComClient.1", user = @"Software\Microsoft\Office\Word\Addins\" + name;
			string machine = @"Software\Microsoft\Office\Word\Addins\" + name, resiliency = @"Software\Microsoft\Office\16.0\Word\Resiliency";
			try
			{
				using (var k = Registry.ClassesRoot.CreateSubKey(cls + @"\CLSID"))
				{
					k.SetValue(null, name);
					k.SetValue("CodeBase", @"file:///C:/Program Files/MelveVo/Addin.dll");
					k.SetValue("Version", "MelveVo.Addin, Version=3.1.4.1, Culture=neutral");
				}
				// Machine-wide, the add-in is set to LoadBehavior 3, and a machine DisabledItems
				// entry holds its name in UTF-16.
				using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(machine))
					k.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
				using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\Microsoft\Office\16.0\Word\Resiliency\DisabledItems"))
					k.SetValue("C3D4", Encoding.Unicode.GetBytes(name), RegistryValueKind.Binary);
				// For the current user it is set to 2, and a user DisabledItems entry mentions its
				// name inside longer text.
				using (var k = Registry.CurrentUser.CreateSubKey(user))
					k.SetValue("LoadBehavior", 2, RegistryValueKind.DWord);
				using (var k = Registry.CurrentUser.CreateSubKey(resiliency + @"\DisabledItems"))
					k.SetValue("A1B2", Encoding.Unicode.GetBytes("crash in " + name + " on load"), RegistryValueKind.Binary);

				Assert.True(OfficePlugin.FindPlugin(out string path, out CKVersion version));
				Assert.Equal(@"file:///C:/Program Files/MelveVo/Addin.dll", path);
				Assert.Equal("3.1.4.1", version.ToString());
				// Only Word is expected among the disabled apps.
				Assert.Equal(new[] { "Word" }, OfficePlugin.GetDisabledPluginApps());

				// After reenabling, the user's LoadBehavior is back to 3, the user's DisabledItems
				// is empty, and AddInList holds the name with 1.
				Assert.True(OfficePlugin.ReenablePlugin());

				Assert.Empty(OfficePlugin.GetDisabledPluginApps());
				Assert.Equal(3, Registry.CurrentUser.OpenSubKey(user).GetValue("LoadBehavior"));
				Assert.Empty(Registry.CurrentUser.OpenSubKey(resiliency + @"\DisabledItems").GetValueNames());
				Assert.Equal(1, Registry.CurrentUser.OpenSubKey(resiliency + @"\AddInList").GetValue(name));
			}
			finally
			{
				// Cleanup removes the ProgID and the whole Office trees in both hives; false keeps
				// a missing key from throwing.
				Registry.ClassesRoot.DeleteSubKeyTree(cls, false);
				RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).DeleteSubKeyTree(@"Software\Microsoft\Office", false);
				Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office", false);
			}
		}

		[Fact]
		public void LogFilesAreListedNewestFirst()
		{
			string dir = MiscTestEnv.NewDir();
			// Today's log takes the file name of Logging.LogFile; the old one has its write time
			// set 30 days back.
			string today = Path.Combine(dir, Path.GetFileName(Logging.LogFile)), old = Path.Combine(dir, "Log_20240101.log");
			File.WriteAllText(old, "old");
			File.SetLastWriteTime(old, DateTime.Now.AddDays(-30));
			File.WriteAllText(today, "today");
			// A settings file in the same folder must not be listed.
			File.WriteAllText(Path.Combine(dir, "User.settings.ini"), "[General]");

			var model = new SendLogfilesModel(null, dir);

			// The expected order is newest first.
			Assert.Equal(new[] { Path.GetFileName(today), "Log_20240101.log" }, model.AvailableLogs.Select(l => l.FileName));
			Assert.Equal(new[] { true, false }, model.AvailableLogs.Select(l => l.MarkedForExport)); // today's log is preselected
		}

		/// <summary>
		/// Each row pairs a resource name that a job asks for with a fragment its content must
		/// contain.
		/// </summary>
		[Theory]
		[InlineData("MelveVo.Resources.MelveVo.EULA.txt", "License")]      // StartupModel (first-start EULA)
		[InlineData("TorroNix.Resources.EULA.txt", "License")]             // AboutBoxModel
		[InlineData("TorroNix.Resources.ThirdParties.txt", "Newtonsoft")]  // AboutBoxModel
		[InlineData("updater.bat", "%~1")]                                 // DownloadHelper.CopyUpdater
		[InlineData("datev_export.xsd", "archive")]                        // DatevExporter.InsertExport
		[InlineData("exporter.xml.xsd", "LedgerImport")]                   // DatevExporter.InsertLedger
		[InlineData("xml.xsd", "schema")]
		public void ResourcesResolveUnderTheNamesTheJobsAskFor(string name, string part)
		{
			Assert.Contains(part, Helper.GetContentOfResourceFile(name, false));
		}

		[Fact]
		public void InvitationTemplateFillsEveryPlaceholderInviteUserSupplies()
		{
			// the variables BgJobs.InviteUser hands over (Connection: the SystemConnection, read through its Name)
			var vars = new MelnoTec.Common.Expression.EvaluationVars { ["InterpolatedRecipient"] = "Anna Berg", ["InterpolatedUserName"] = "aberg", ["Connection"] = new { Name = "Büro-Server" } };
			// The template is evaluated with vars; no "${" left afterwards means every placeholder
			// found a value.
			string html = MelnoTec.Common.Expression.ExpressionProcessing.Process(Helper.GetContentOfResourceFile("inviteuser.cel", false), vars);
			Assert.Contains("Anna Berg", html);
			Assert.Contains("aberg", html);
			Assert.Contains("Büro-Server", html);
			Assert.DoesNotContain("${", html);
		}

		[Fact]
		public void TrayIconResourceLoadsAsIcon()
		{
			// The using disposes the icon; a positive width shows that it loaded.
			using (var icon = Helper.GetResourceFileAsIcon("TorroNix.Resources.Images.favicon.ico", null))
				Assert.True(icon.Width > 0);
		}

		[Fact]
		public void OfficeConversionWithoutOfficeFailsAndOffersNothing()
		{
			// With no Office installed, comparing and PDF conversion are reported as unsupported.
			Assert.False(OfficeHelper.IsCompareSupported);
			Assert.False(OfficeHelper.CanConvertToPdf(PDFConversionSource.Unrestricted, ".docx"));
			string doc = Path.Combine(MiscTestEnv.NewDir(), "Brief.docx");
			File.WriteAllText(doc, "x");
			// Converting a .docx still tries Office and fails with a ContainerException that wraps
			// the COM error.
			var ex = Assert.Throws<ContainerException>(() => OfficeHelper.ConvertToPdf(null, doc));
			Assert.IsType<System.Runtime.InteropServices.COMException>(ex.InnerException);
			// A .txt file is no Office document and gives null instead of an exception.
			Assert.Null(OfficeHelper.ConvertToPdf(null, Path.ChangeExtension(doc, ".txt")));
		}
	}
}
