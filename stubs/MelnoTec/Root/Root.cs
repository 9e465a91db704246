// Stand-in for root MelnoTec helpers (ExtendedDataHelper, GlobalInstances) of the maker's libraries.
using Newtonsoft.Json;

namespace MelnoTec
{
	/// <summary>Text form of the extended data a server-mode data source exchanges with the server (JSON).</summary>
	public static class ExtendedDataHelper
	{
		public static string Serialize<T>(T data) => JsonConvert.SerializeObject(data);
		public static T Deserialize<T>(string text) => string.IsNullOrEmpty(text) ? default(T) : JsonConvert.DeserializeObject<T>(text);
	}

	public static class GlobalInstances
	{
		/// <summary>File name of the stored notifications (in the configuration folder).</summary>
		public static string GetNotificationsFileName => "Notifications.xml";
	}
}
