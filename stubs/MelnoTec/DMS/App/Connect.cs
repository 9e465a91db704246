// Stand-in for MelnoTec.DMS.App.Connect (the inter-process connection API for add-ins): request/result types, JSON serialiser, connection events.
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using Newtonsoft.Json;

namespace MelnoTec.DMS.App.Connect
{
	public static class ConnectAPI
	{
		private static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };

		public static string Serialize(object value) => JsonConvert.SerializeObject(value, s_settings);

		public static T Deserialize<T>(string value) => value == null ? default(T) : JsonConvert.DeserializeObject<T>(value, s_settings);
	}

	public enum ExceptionErrorType { Other, InvalidParameters, CustomTranslatable, CustomTranslated }

	public class SerializedException
	{
		public string Type { get; set; }
		public string[] SerializedParameters { get; set; }
	}

	public class ConnectionException : Exception
	{
		public ConnectionException(ExceptionErrorType type, long code, string message, Exception inner) : base(message, inner)
		{
			Type = type;
			Code = code;
		}

		public ExceptionErrorType Type { get; }
		public long Code { get; }
	}

	public class LoginException : Exception
	{
		public LoginException(LoginResultType type, long code, string message, string secondFactorKey = null) : base(message)
		{
			Type = type;
			Code = code;
			SecondFactorKey = secondFactorKey;
		}

		public LoginResultType Type { get; }
		public long Code { get; }
		public string SecondFactorKey { get; }
	}

	public class CallbackRequest
	{
		public string Type { get; set; }
		public string SerializedContent { get; set; }
	}

	public class CallbackResult
	{
		public string SerializedResult { get; set; }
	}

	public interface IConnectionCallbackHandler
	{
		CallbackResult Callback(CallbackRequest request);
	}

	public class ConnectionCreateHandleRequest
	{
		public int ConnectionAPI { get; set; }
		public string ConnectionId { get; set; }
		public string ConnectionURI { get; set; }
		public IConnectionCallbackHandler CallbackHandler { get; set; }
	}

	public class ConnectionCreateHandleResult
	{
		public SerializedException Exception { get; set; }
		public string ConnectionHandle { get; set; }
	}

	public class ConnectionDestroyHandleRequest
	{
		public int ConnectionAPI { get; set; }
		public string ConnectionHandle { get; set; }
		public bool KeepConnected { get; set; }
	}

	public class ConnectionActionRequest
	{
		public int ConnectionAPI { get; set; }
		public string ConnectionHandle { get; set; }
	}

	public class ConnectionActionResult
	{
		public SerializedException Exception { get; set; }
		public string SerializedReturn { get; set; }
		public byte[] Data;
	}

	public class OpenFileRequest
	{
		public IParentWindow ParentWindow { get; set; }
		public string RootConnection { get; set; }
		public string InitialDirectory { get; set; }
		public string[] AllowedExtensions { get; set; }
		public bool SelectFolder { get; set; }
		public bool HideFileVersions { get; set; }
		public bool MultiSelection { get; set; }
	}

	public class SelectedFile
	{
		public string FileId { get; set; }
		public string FileName { get; set; }
		public string FileLink { get; set; }
		public long FileSize { get; set; }
	}

	public class OpenFileResult
	{
		public bool Cancelled { get; set; }
		public SelectedFile[] SelectedFiles { get; set; }
		public string ServerURI { get; set; }
		public string ParentDirectoryId { get; set; }
		public string ParentDirectoryLink { get; set; }
	}

	public class SaveFileRequest
	{
		public IParentWindow ParentWindow { get; set; }
		public string RootConnection { get; set; }
		public string InitialDirectory { get; set; }
		public string InitialFilename { get; set; }
		public string[] AllowedExtensions { get; set; }
	}

	public class SaveFileResult
	{
		public bool Cancelled { get; set; }
		public string Filename { get; set; }
		public string ServerURI { get; set; }
		public string ParentDirectoryId { get; set; }
		public string ParentDirectoryLink { get; set; }
		public string ExistingFileId { get; set; }
		public string ExistingFileLink { get; set; }
	}

	public class SelectFieldsRequest
	{
		public IParentWindow ParentWindow { get; set; }
		public string Connection { get; set; }
		public bool MultiSelection { get; set; }
		public string[] SelectedFields { get; set; }
	}

	public class SelectFieldsResult
	{
		public bool Cancelled { get; set; }
		public string[] SelectedFields { get; set; }
	}

	public class ScanImportRequest
	{
		public IParentWindow ParentWindow { get; set; }
		public string RootConnection { get; set; }
		public string FileName { get; set; }
		public string ActionDisplayName { get; set; }
		public string ScanRefName { get; set; }
	}

	public class EntryNotifcation
	{
		private readonly Dictionary<string, string> m_values;

		public EntryNotifcation(IDictionary<string, string> values)
		{
			m_values = new Dictionary<string, string>(values ?? new Dictionary<string, string>());
		}

		public IEnumerable<string> Keys => m_values.Keys;
		public string this[string key] => m_values.TryGetValue(key, out var v) ? v : null;
	}

	public class ItemNotificationEventArgs : EventArgs
	{
		public string ParentId { get; set; }
		public EntryNotifcation[] Entries { get; set; }
	}

	public class CustomNotificationEventArgs : EventArgs
	{
		public string Source { get; set; }
		public string Name { get; set; }
		public Dictionary<string, string> Data { get; set; }
	}

	public class SerializedCustomNotificationEventArgs : EventArgs
	{
		public string Source { get; set; }
		public string Name { get; set; }
		public Dictionary<string, string> Data { get; set; }
	}

	public class SerializedSessionLostEventArgs : EventArgs
	{
		public bool ByDisconnect { get; set; }
		public string Message { get; set; }
	}

	// The add-in side of a server session: forwards the session's status, session-lost and item notifications, grouped by parent.
	public class Connection : IDisposable
	{
		private DMSConnection m_connection;

		internal Connection(DMSConnection connection, bool shared)
		{
			m_connection = connection;
			connection.ConnectionStatusChanged += OnStatusChanged;
			connection.SessionLost += OnSessionLost;
			connection.ItemNotifications += OnItemNotifications;
		}

		public event EventHandler ConnectionStatusChanged;
		public event EventHandler<SessionLostEventArgs> SessionLost;
		public event EventHandler<ItemNotificationEventArgs> ItemAdded;
		public event EventHandler<ItemNotificationEventArgs> ItemChanged;
		public event EventHandler<ItemNotificationEventArgs> ItemCredentialsChanged;
		public event EventHandler<ItemNotificationEventArgs> ItemLockChanged;
		public event EventHandler<ItemNotificationEventArgs> ItemRemoved;
		public event EventHandler SecondFactorRequired;
		public event EventHandler<CustomNotificationEventArgs> CustomNotification;

		private void OnStatusChanged(object sender, EventArgs e) => ConnectionStatusChanged?.Invoke(this, e);

		private void OnSessionLost(object sender, SessionLostEventArgs e) => SessionLost?.Invoke(this, e);

		private void OnItemNotifications(object sender, DMSItemNotificationEventArgs e)
		{
			foreach (var group in e.Notifications.GroupBy(n => new { Kind = Kind(n.Type.ToString()), n.ParentId }))
			{
				var args = new ItemNotificationEventArgs
				{
					ParentId = group.Key.ParentId,
					Entries = group.Select(n => new EntryNotifcation(n.Keys.ToDictionary(k => k, k => n[k]))).ToArray()
				};
				switch (group.Key.Kind)
				{
					case 1: ItemAdded?.Invoke(this, args); break;
					case 2: ItemRemoved?.Invoke(this, args); break;
					case 3: ItemLockChanged?.Invoke(this, args); break;
					case 4: ItemCredentialsChanged?.Invoke(this, args); break;
					case 5: ItemChanged?.Invoke(this, args); break;
				}
			}
		}

		private static int Kind(string type)
		{
			switch (type.ToUpperInvariant())
			{
				case "ADDED": case "ADD": case "COPIED": case "CHILDAPPENDED": return 1;
				case "DELETED": case "DELETE": case "REMOVE": case "REMOVEDITEM": case "DESTROYED": case "CHILDDELETED": return 2;
				case "LOCK": case "LOCKED": case "LOCKCHANGED": case "PERMANENTLOCKADDED": case "PERMANENTLOCKDELETED": return 3;
				case "PERMITSCHANGED": return 4;
				case "MODIFIED": case "CHANGE": case "UPDATE": case "UPDATED": case "CHILDEDITED": return 5;
				default: return 0;
			}
		}

		public void Disconnect()
		{
			m_connection?.Disconnect(false);
		}

		public void Dispose()
		{
			if (m_connection == null)
				return;
			m_connection.ConnectionStatusChanged -= OnStatusChanged;
			m_connection.SessionLost -= OnSessionLost;
			m_connection.ItemNotifications -= OnItemNotifications;
			m_connection = null;
		}
	}
}
