using MelnoTec.Common;
using MelnoTec.Scanning.ScanGui;
using System;
using System.Collections.Generic;

#if ATAPIXLIB
#pragma warning disable IDE0019
#pragma warning disable IDE1006
#endif

namespace TorroNix.Models
{
	public class ScanFileDefinitionModel : IScanDataDefinition
	{
		#region CONSTRUCTORS
		
		public ScanFileDefinitionModel()
		{
			this.DisplayName = tr._("Scan {0}", DateTime.Now.ToString("yyyy-MM-dd- HH:mm:ss"));
		}

		#endregion

		#region  Ctrl: DisplayName
		private string _DisplayName;
		public string DisplayName
		{
			get { return this._DisplayName; }
			set { this._DisplayName = value; }
		}
		#endregion

		#region NoSameSibling
		public bool NoSameSibling
		{
			get { return false; }
		}
		#endregion

		#region NoSiblings
		public bool NoSiblings
		{
			get { return false; }
		}
		#endregion

		#region AllowSingleExport
		public bool AllowSingleExport
		{
			get { return true; }
		}
		#endregion

		#region Subdefinitions
		public IEnumerable<IScanDataDefinition> Subdefinitions
		{
			get { return null; }
		}
		#endregion
	}
}
