// Stand-in for MelnoTec.DMS.ClientPlugin.API.Credentials (the plug-in API's permission contracts).
using System.Collections.Generic;

namespace MelnoTec.DMS.ClientPlugin.API.Credentials
{
	public interface ICredentialObject : System.IComparable<ICredentialObject>
	{
		string Id { get; }
		CredentialObjectType Type { get; }
		string Name { get; }
		string DisplayName { get; }
		string Description { get; }
		string Login { get; }
		string SourceName { get; }
		string SourceDisplayName { get; }
		bool IsEverybody { get; }
	}

	public interface ICredentialInfo
	{
		string Name { get; }
	}

	public interface ICredentialRule
	{
		ICredentialObject Object { get; }
		ICollection<string> Allowed { get; }
		ICollection<string> Denied { get; }
		ICollection<string> InheritedAllowed { get; }
		ICollection<string> InheritedDenied { get; }
		ICollection<string> HandDownAllowed { get; }
		ICollection<string> HandDownDenied { get; }
		bool IsReadOnly { get; }
		string SourceName { get; }
		string SourceDisplayName { get; }
	}

	// Group ids of the configuration parts pushed to clients as global settings.
	public static class SDMSPushedGlobalSettings
	{
		public const string GroupLocalMenu = "PushedLocalMenu";
		public const string GroupFileTypes = "PushedFileTypes";
		public const string GroupPhone = "PushedPhone";
	}

	public static class Consts
	{
		public const string XML_FILETYPES = "FileTypes";
	}

	public interface ICredentialProvider
	{
		bool AcquireLock();
		void ReleaseLock();
		IEnumerable<ICredentialInfo> GetCredentialInfos();
		IEnumerable<ICredentialObject> GetCredentialObjects();
		IEnumerable<ICredentialRule> GetCredentialRules();
		void SetCredentialRules(IEnumerable<ICredentialRule> rules);
		bool UseInheritance();
	}
}
