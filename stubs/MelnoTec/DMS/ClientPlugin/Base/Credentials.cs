// Stand-in for MelnoTec.DMS.ClientPlugin.Base.Credentials (base classes of the plug-in API's permission contracts).
using System.Collections.Generic;
using MelnoTec.DMS.ClientPlugin.API.Credentials;

namespace MelnoTec.DMS.ClientPlugin.Base.Credentials
{
	public static class Strings
	{
		public const string everybody = "everybody";
	}

	// Base of permission providers; its name keys the named lock taken while permissions are edited.
	public abstract class CredentialProvider
	{
	}

	public abstract class CredentialObject : ICredentialObject
	{
		public abstract string Id { get; }
		public abstract CredentialObjectType Type { get; }
		public abstract string Name { get; set; }
		public virtual string DescriptionString => null;
		public virtual string Login => null;
		public virtual string SourceName => null;
		public virtual string SourceDisplayName => null;
		public virtual bool IsEverybody => false;
		public string Description => DescriptionString;
		public virtual string DisplayName => string.IsNullOrEmpty(DescriptionString) ? Name : DescriptionString;
		public virtual int CompareTo(ICredentialObject other) => other == null ? 1 : Type != other.Type ? Type.CompareTo(other.Type) : string.CompareOrdinal(Id, other.Id);
	}

	public class CredentialInfo : ICredentialInfo
	{
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public string ToolTip { get; set; }
	}

	public class CredentialRule : ICredentialRule
	{
		public ICredentialObject Object { get; set; }
		public ICollection<string> Allowed { get; } = new HashSet<string>();
		public ICollection<string> Denied { get; } = new HashSet<string>();
		public ICollection<string> InheritedAllowed { get; } = new HashSet<string>();
		public ICollection<string> InheritedDenied { get; } = new HashSet<string>();
		public ICollection<string> HandDownAllowed { get; } = new HashSet<string>();
		public ICollection<string> HandDownDenied { get; } = new HashSet<string>();
		public bool IsReadOnly { get; set; }
		public string SourceName { get; set; }
		public string SourceDisplayName { get; set; }
	}
}
