// Stand-in for MelnoTec.DMS.DesktopAddin.Actions (the Office/Outlook add-in action settings): the server configuration keys they are stored under.
namespace MelnoTec.DMS.DesktopAddin.Actions
{
	public static class CKProp
	{
		public const string DMSOutlookActionsConfig = "DMSOutlookActionsConfig";
		public const string DMSOutlookOldActionsConfig = "DMSOutlookActions";
		public const string DMSOfficeActionsConfig = "DMSOfficeActionsConfig";
	}

	public static class ActionSettingsSerializer
	{
		public const string ConfigurationSectionId = "ActionSettings";
	}

	public static class CKCredentialIds
	{
		public const string Common = "Common";
	}
}
