/*
 * Finds the registered Office add-in component and checks or restores its enabled state in the
 * Windows registry. FindPlugin finds a component path and version from one of two class
 * registrations. FindSharedAddins reads a name from those same registrations and caches it. That
 * name goes into every Addins key path and is the text searched for in Office's Resiliency values.
 * GetDisabledPluginApps and ReenablePlugin do nothing when no name is found; otherwise they walk
 * the four apps, combining LoadBehavior values with the per-version Resiliency entries that
 * FindAppVersions lists.
 */
namespace TorroNix {
using System;
	using System.Collections.Generic;
	using System.Linq;
	using MelnoTec.Common;
	using MelnoTec.Common.Expression;
	using System.Diagnostics;
	using Microsoft.Win32;
	using System.Text.RegularExpressions;

	internal static class OfficePlugin
	{
		/// <summary>
		/// Cached result of FindSharedAddins. It stays null while the lookup finds nothing, so
		/// every call then repeats the registry search.
		/// </summary>
		private static string sharedAddins = null;
		/// <summary>
		/// Office application names used as the {app} segment of every registry path built below.
		/// </summary>
		private static readonly string[] apps = new string[] { "Word", "Excel", "PowerPoint", "Outlook" };

		/// <summary>
		/// The || short-circuits, so the COM registration is searched only when the CLI one yields
		/// false. In that case its out values replace those set by the first attempt.
		/// </summary>
		public static bool FindPlugin(out string path, out CKVersion version) {
			return FindCLIPlugin(out path, out version) || FindCOMPlugin(out path, out version);
		}

		private static bool FindCLIPlugin(out string path, out CKVersion version) {
			path = string.Empty;
			version = CKVersion.Zero;

			// Checks the 32-bit registry view first and falls back to the 64-bit view only when
			// the key is missing there or opening it throws.
			try {            
				RegistryKey regip = null;
				try
				{
					regip = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
					if (regip != null) regip = regip.OpenSubKey(@"MelveVo.CLICoDeDll.1\CLSID", false);
				}
				catch
				{
				}
				if (regip == null) {
					try {
						regip = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
						if (regip != null) regip = regip.OpenSubKey(@"MelveVo.CLICoDeDll.1\CLSID", false);
					}
					catch {
					}
				}
				if (regip == null) {
					return false;
				}
				// The default value is taken as a file path. If the file has no FileVersion, true
				// is still returned with version left at Zero. If reading the version info throws,
				// the outer catch returns false while path keeps the value read here.
				path = regip.GetValue(string.Empty)?.ToString();
				if (!string.IsNullOrEmpty(path)) {
					var versionString = FileVersionInfo.GetVersionInfo(path).FileVersion;
					if (!string.IsNullOrEmpty(versionString)) {
						version = new CKVersion(versionString);
					}
					return true;
				}
				return false;
			}
			catch
			{
				return false;
			}
		}

		private static bool FindCOMPlugin(out string path, out CKVersion version)
		{
			path = string.Empty;
			version = CKVersion.Zero;

			try
			{
				RegistryKey regip = null;
				try
				{
					regip = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
					if (regip != null) regip = regip.OpenSubKey(@"MelveVo.CoDeComClient.1\CLSID", false);
				}
				catch
				{
				}
				if (regip == null)
				{
					try
					{
						regip = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
						if (regip != null) regip = regip.OpenSubKey(@"MelveVo.CoDeComClient.1\CLSID", false);
					}
					catch
					{
					}
				}
				if (regip == null)
				{
					return false;
				}
				// Both CodeBase and Version are read here. Any exception, for example from a value
				// that is not present, ends in false through the outer catch.
				path = regip.GetValue("CodeBase").ToString();
				string strVersion = regip.GetValue("Version").ToString();
				if (string.IsNullOrEmpty(strVersion))
				{
					return true;
				}
				Match cMatch = Regex.Match(strVersion, @"version=(\d*\.\d*\.\d*\.\d*)", RegexOptions.IgnoreCase);
				if (cMatch != null && cMatch.Success)
				{
					version = new CKVersion(cMatch.Groups[1].ToString());
				}
				return true;

			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Tries four places in order: the CLI key in the 32-bit view, then the 64-bit view, then
		/// the COM key in the 32-bit and 64-bit views. The 64-bit attempts are skipped on a 32-bit
		/// OS, and each exception is logged. The default value of the first key found becomes the
		/// cached name.
		/// </summary>
		private static string FindSharedAddins() {
			if (sharedAddins == null) {
				try
				{
					RegistryKey regip = null;
					try
					{
						regip = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
						if (regip != null) regip = regip.OpenSubKey(@"MelveVo.CLICoDeDll.1\CLSID", false);
					}
					catch (Exception cEx)
					{
						Logging.WriteException(cEx);
					}
					if (regip == null && Environment.Is64BitOperatingSystem) {
						try {
							regip = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
							if (regip != null) regip = regip.OpenSubKey(@"MelveVo.CLICoDeDll.1\CLSID", false);
						}
						catch (Exception cEx) {
							Logging.WriteException(cEx);
						}
					}
					if (regip == null) {
						try {
							regip = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32);
							if (regip != null) regip = regip.OpenSubKey(@"MelveVo.CoDeComClient.1\CLSID", false);
						}
						catch (Exception cEx) {
							Logging.WriteException(cEx);
						}
					}
					if (regip == null && Environment.Is64BitOperatingSystem) {
						try {
							regip = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
							if (regip != null) regip = regip.OpenSubKey(@"MelveVo.CoDeComClient.1\CLSID", false);
						}
						catch (Exception cEx) {
							Logging.WriteException(cEx);
						}
					}
					sharedAddins = regip?.GetValue(null)?.ToString();
				}
				catch {
				}
			}
			return sharedAddins;
		}

		/// <summary>
		/// An app is reported when its machine-wide LoadBehavior is 3 and either its per-user
		/// LoadBehavior is not active, or a version from FindAppVersions has a matching per-user
		/// Resiliency entry. The HashSet keeps an app once when both checks hit.
		/// </summary>
		public static string[] GetDisabledPluginApps() {
			HashSet<string> ret = new HashSet<string>();
			if (!string.IsNullOrWhiteSpace(FindSharedAddins())) {
				foreach (string app in apps) {
					if (IsClientRegisteredForApp(app)) {
						if (!IsPluginActive(app)) {
							ret.Add(app);
						}
						foreach (string version in FindAppVersions(app)) {
							if (IsPluginInactive(app, version)) {
								ret.Add(app);
							}
						}
					}
				}
			}

			return ret.ToArray();
		}

		/// <summary>
		/// Processes every app, registered or not. The result is true only when every LoadBehavior
		/// write and Resiliency cleanup succeeded. It is also true when no add-in name is found and
		/// nothing runs.
		/// </summary>
		public static bool ReenablePlugin() {
			bool ret = true;
			if (!string.IsNullOrWhiteSpace(FindSharedAddins())) {
				foreach (string app in apps) {
					ret &= ReenablePluginForApp(app);
					foreach (string version in FindAppVersions(app)) {
						if (IsPluginInactive(app, version)) {
							ret &= DeactivateResiliency(app, version);
						}
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// A missing per-user key, or a LoadBehavior that is absent or not an integer (defaulting
		/// to 3), counts as active. Any other value is logged and returns false, as does an
		/// exception.
		/// </summary>
		private static bool IsPluginActive(string app) {
			try {
				string key = $@"Software\Microsoft\Office\{app}\Addins\{FindSharedAddins()}";
				RegistryKey regip = Registry.CurrentUser.OpenSubKey(key, false);
				if (regip == null) {
					return true;
				}
				int lvl = (regip.GetValue("LoadBehavior") as int?) ?? 3;
				if (lvl == 3) {
					return true;
				}
				else {
					Logging.WriteInfo($@"Addin for {app} has LoadBehavior set to {lvl}");
				}
			}
			catch (Exception ex) {
				Logging.WriteException(ex);
			}
			return false;
		}

		/// <summary>
		/// Machine-wide check that is true only when LoadBehavior is the integer 3 in the 32-bit
		/// view, or, on a 64-bit OS, in the 64-bit view. An error in one view is logged and the
		/// next view is tried.
		/// </summary>
		private static bool IsClientRegisteredForApp(string app) {
			string key = $@"Software\Microsoft\Office\{app}\Addins\{FindSharedAddins()}";

			try {
				RegistryKey regip = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)?.OpenSubKey(key, false);
				if (regip?.GetValue("LoadBehavior") as int? == 3) {
					return true;
				}
			}
			catch (Exception ex) {
				Logging.WriteException(ex);
			}

			if (Environment.Is64BitOperatingSystem) {
				try {
					RegistryKey regip = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)?.OpenSubKey(key, false);
					if (regip?.GetValue("LoadBehavior") as int? == 3) {
						return true;
					}
				}
				catch (Exception ex) {
					Logging.WriteException(ex);
				}
			}

			return false;
		}

		/// <summary>
		/// Writes LoadBehavior 3 only into an existing per-user key. When the key is absent,
		/// nothing is created and the call still reports success.
		/// </summary>
		private static bool ReenablePluginForApp(string app) {
			try {
				string key = $@"Software\Microsoft\Office\{app}\Addins\{FindSharedAddins()}";
				RegistryKey regip = Registry.CurrentUser.OpenSubKey(key, true);
				if (regip == null) {
					return true;
				}
				regip.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
				return true;
			}
			catch (Exception ex) {
				Logging.WriteException(ex);
			}
			return false;
		}

		/// <summary>
		/// Lists the version strings 14.0 to 16.0 whose machine-wide DisabledItems key holds a
		/// binary value containing the add-in name. It searches the 64-bit view (64-bit OS only),
		/// then the 32-bit view, and the HashSet merges versions found in both.
		/// </summary>
		private static string[] FindAppVersions(string app) {
			HashSet<string> ret = new HashSet<string>();

			if (Environment.Is64BitOperatingSystem) {
				try {
					RegistryKey reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
					for (int i = 14; i <= 16; i++) {
						string key = $@"SOFTWARE\Microsoft\Office\{i}.0\{app}\Resiliency\DisabledItems";
						RegistryKey RegK = reg.OpenSubKey(key, false);
						if (CheckForDeactivated(RegK)) {
							ret.Add($"{i}.0");
						}
					}
				}
				catch (Exception ex) {
					Logging.WriteException(ex);
				}
			}

			try {
				RegistryKey reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
				for (int i = 14; i <= 16; i++) {
					string key = $@"SOFTWARE\Microsoft\Office\{i}.0\{app}\Resiliency\DisabledItems";
					RegistryKey RegK = reg.OpenSubKey(key, false);
					if (CheckForDeactivated(RegK)) {
						ret.Add($"{i}.0");
					}
				}
			}
			catch (Exception ex) {
				Logging.WriteException(ex);
			}

			return ret.ToArray();
		}

		/// <summary>
		/// Check if an addin was disabled
		/// </summary>
		public static bool IsPluginInactive(string app, string version)
		{
			// Per-user check of both DisabledItems and DisableItemBehavior under this version's
			// Resiliency key. A missing Resiliency key means the add-in is not inactive.
			string sKey = $@"Software\Microsoft\Office\{version}\{app}\Resiliency";
			RegistryKey oReg = Registry.CurrentUser.OpenSubKey(sKey, false);
			if (oReg == null) return false;
			if (CheckForDeactivated(oReg.OpenSubKey("DisabledItems")))
			{
				Logging.WriteInfo($"{app} plugin version {version} was deactivated bot not for missing registration!");
				return true;
			}
			if (CheckForDeactivated(oReg.OpenSubKey("DisableItemBehavior")))
			{
				Logging.WriteInfo($"{app} plugin version {version} was deactivated bot not for missing registration!");
				return true;
			}
			return false;
		}

        /// <summary>
        /// Check if the key has the client bound values
        /// </summary>
        private static bool CheckForDeactivated(RegistryKey key) {
			// Only binary values are inspected and the first match wins. An exception while
			// reading is logged and reported as no match.
			if (key == null) return false;
			try
			{
				foreach (string name in key.GetValueNames())
				{
					if (key.GetValueKind(name) == RegistryValueKind.Binary)
					{
						if (CheckValueForDeactivation(key, name))
						{
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
			}
			return false;
		}

        /// <summary>
        /// Removes the client bound values from the key
        /// </summary>
        private static bool RemoveDeactivationInfo(RegistryKey key) {
			// A missing key counts as success because there is nothing to remove. Only binary
			// values containing the add-in name are deleted; all other values are kept.
			if (key == null) return true;
			try
			{
				foreach (string name in key.GetValueNames())
				{
					if (key.GetValueKind(name) == RegistryValueKind.Binary)
					{
						if (CheckValueForDeactivation(key, name))
						{
							key.DeleteValue(name);
						}
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
			}
			return false;
		}

        /// <summary>
        /// Check if the registry value contains a value for the client
        /// </summary>
        /// <param name="key">the registry key</param>
        /// <param name="value">the registry value</param>
        /// <returns>true if the plugin with thisPathe was deactivated</returns>
        private static bool CheckValueForDeactivation(RegistryKey key, string value) {
			// The bytes are decoded as UTF-16 and searched for the cached add-in name as a
			// substring, so the name may sit anywhere inside the stored entry.
			byte[] bytes = (byte[])key.GetValue(value);
			if (System.Text.Encoding.Unicode.GetString(bytes).Contains(FindSharedAddins()))
			{
				return true;
			}
			return false;
		}

        /// <summary>
        /// If the registry shows that the plugin was disabled for this client by office
        /// this menthod removes the client bound values from the registry and enables
        /// the plugin again
        /// </summary>
        public static bool DeactivateResiliency(string app, string version) {
			// ret carries only the two removal results. The AddInList and AlwaysDisableAddins
			// steps signal failure by throwing, which returns false.
			bool ret = true;

			try
			{
				string sKey = $@"Software\Microsoft\Office\{version}\{app}\Resiliency";
				// CreateSubKey opens the Resiliency key writable and creates it if absent, so the
				// later subkey writes have a parent.
				RegistryKey oReg = Registry.CurrentUser.CreateSubKey(sKey);
				ret &= RemoveDeactivationInfo(oReg.OpenSubKey("DisabledItems", true));
				ret &= RemoveDeactivationInfo(oReg.OpenSubKey("DisableItemBehavior", true));
				RegistryKey AppData = oReg.CreateSubKey("AddInList");
				// Stores the add-in name as a DWORD value of 1 under AddInList, which CreateSubKey
				// above creates if needed.
				AppData.SetValue(FindSharedAddins(), 1, RegistryValueKind.DWord);
				AppData = oReg.OpenSubKey("AlwaysDisableAddins", true);
				if (AppData != null)
				{
					// GetValueNames returns an array, so deleting values while the query walks it
					// does not disturb the enumeration. Every value whose name begins with the
					// add-in name is removed.
					foreach (string valueName in from item in AppData.GetValueNames() where item.StartsWith($@"{FindSharedAddins()}") select item)
					{
						AppData.DeleteValue(valueName);
					}
				}
				return ret;
			}
			catch (Exception e)
			{
				Logging.WriteException(e);
			}
			return false;
		}
	}
}
