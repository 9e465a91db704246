// Stand-in for the sub-namespaces of the DMS server client library (MelnoTec.DMS.Connection.*) that src/ imports; only the members src/ uses.
// Scan import is a plain stand-in that refuses: no scan-batch reader (conversion, recognition) can be had.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MelnoTec.DMS.Connection
{
	public class BackgroundTaskProgressEventArgs : EventArgs
	{
		public int Progress { get; set; }
		public string Status { get; set; }
		public IEnumerable<KeyValuePair<string, string>> Parameters { get; set; }
	}

	/// <summary>A job the server runs in the background; awaitable, reports progress.</summary>
	public class BackgroundTask<T>
	{
		private readonly Task<T> m_task;
		public BackgroundTask(Task<T> task) { m_task = task; }
		public event EventHandler<BackgroundTaskProgressEventArgs> Progress;
		public TaskAwaiter<T> GetAwaiter() => m_task.GetAwaiter();
	}

	public partial class DMSConnection
	{
		/// <summary>Scan import is a server job (conversion, recognition) the local store can't do: the task fails.</summary>
		public BackgroundTask<MelnoTec.DMS.ClientPlugin.Base.ScanImportResult> ScanImport(System.IO.Stream source, string scanRefName = null)
			=> new BackgroundTask<MelnoTec.DMS.ClientPlugin.Base.ScanImportResult>(Task.FromException<MelnoTec.DMS.ClientPlugin.Base.ScanImportResult>(new DMSException(Types.RequestResultType.NotSupported, -1, MelnoTec.Common.tr._("Scan import is not available."))));
	}
}

namespace MelnoTec.DMS.Connection.Conman
{
	public static class CmSettings { public const string TrashFolderId = "trash"; }
	public static class ErrorCodes { public const string PROPERTIES_ERROR = "PROPERTIES_ERROR"; }
}

namespace MelnoTec.DMS.Connection.REST
{
	public static class DisplayItemsUserControl { public const string DisplayDateTemplate = "g", DisplayDateOnlyTemplate = "d"; }
	public class ServerRESTException : Exception { public ServerRESTException(string message) : base(message) { } }
}

namespace MelnoTec.DMS.Connection.Collections
{
	public static class DMSPermissions { public const string ManageFields = "MANAGE_FIELDS"; }
}

// Namespaces src/ imports without using a type of them.
namespace MelnoTec.DMS.Connection.BusinessObjects { internal static class NamespaceAnchor { } }
namespace MelnoTec.DMS.Connection.DTO { internal static class NamespaceAnchor { } }
namespace MelnoTec.DMS.Connection.Sessions.API { internal static class NamespaceAnchor { } }
namespace MelnoTec.DMS.Connection.Primitives { internal static class NamespaceAnchor { } }
namespace MelnoTec.DMS.Connection.Exceptions { internal static class NamespaceAnchor { } }
namespace MelnoTec.DMS.Connection.Contracts { internal static class NamespaceAnchor { } }
namespace MelnoTec.DMS.Connection.DataContainer { internal static class NamespaceAnchor { } }
namespace MelnoTec.DMS.Connection.Lowlevel { internal static class NamespaceAnchor { } }
namespace MelnoTec.DMS.Connection.DMSLogon { internal static class NamespaceAnchor { } }
namespace MelnoTec.DMS.Connection.Config { internal static class NamespaceAnchor { } }
namespace MelnoTec.DMS.Connection.Listing { internal static class NamespaceAnchor { } }
namespace MelnoTec.DMS.Connection.Types.Permissions { internal static class NamespaceAnchor { } }
namespace MelnoTec.DMS.Connection.PushNotification.Event { internal static class NamespaceAnchor { } }
namespace MelnoTec.DMS.Connection.Commands.ExtObjects { internal static class NamespaceAnchor { } }
namespace MelnoTec.DMS.Connection.Cloud { internal static class NamespaceAnchor { } }
