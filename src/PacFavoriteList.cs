namespace TorroNix
{
using MelnoTec.Common.Xml;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

	/// <summary>
	/// List of PacFavorite items
	/// </summary>
	[Serializable]
	public class PacFavoriteList : List<PacFavorite>
	{   
    }

    /// <summary>
    /// One PacFavorite item
    /// </summary>
    [Serializable]
	public class PacFavorite
	{
		/// <summary>
		/// The project name
		/// </summary>
		public string Project = string.Empty;

		/// <summary>
		/// The file name
		/// </summary>
		public string File = string.Empty;

		/// <summary>
		/// The connection ids
		/// </summary>
		public List<string> ConnectionIds = new List<string>();
	}
}
