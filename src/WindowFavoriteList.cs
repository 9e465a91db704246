// Settings type of the favourite (restored) windows, modelled like PacFavoriteList.
namespace TorroNix
{
using System;
using System.Collections.Generic;

	/// <summary>
	/// List of WindowFavorite items
	/// </summary>
	[Serializable]
	public class WindowFavoriteList : List<WindowFavorite>
	{
	}

	/// <summary>
	/// One favourite window: connection, plugin and the data to restore it
	/// </summary>
	[Serializable]
	public class WindowFavorite
	{
		public string ConnectionId = string.Empty;

		public string Title = string.Empty;

		public string PluginName = string.Empty;

		public string RestoreId = string.Empty;

		public string RestoreParam = string.Empty;
	}
}
