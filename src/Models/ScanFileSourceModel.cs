using System;
using System.Collections.Generic;
using System.Linq;
using MelnoTec.DMS.ClientPlugin.API;
using static TorroNix.BgJobs;
using MelnoTec.Scanning.ScanGui;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin;
using MelnoTec.Scanning.ScanGui.Models;
using TorroNix.SystemItems;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using ScanGui.Controls.ValueConverter;
using System.Drawing;

#if ATAPIXLIB
#pragma warning disable IDE0019
#pragma warning disable IDE1006
#endif

namespace TorroNix.Models
{
	internal class ScanFileSourceModel : IScanDataProvider, IDisposable
	{
		private Action<UploadFile, bool, bool> _uploadDelegate;
		private List<IScanDataDefinition> _dataDefinitions;
		private List<ArchiveFileInfo> _archiveFiles;
		private BaseItem _ParentItem;

		#region Construction
		public ScanFileSourceModel(Action<UploadFile, bool, bool> uploadDelegate, bool offerCreateVersion = true,
                                     bool offerOcr = true, BaseItem parentItem = null)
        {
			_dataDefinitions = new List<IScanDataDefinition> { { new ScanFileDefinitionModel() } };
			_archiveFiles = new List<ArchiveFileInfo>();
			this.OfferCreateVersion = offerCreateVersion;
			this.OfferOcr = offerOcr;
			this.OcrReadOnly = (parentItem as IActionItem)?.AutomaticOCR ?? false;
			this.VersionReadOnly = (parentItem as IActionItem)?.CreateVersionCreate ?? false;
			this._uploadDelegate = uploadDelegate ?? throw new ArgumentNullException();
			this._ParentItem = parentItem;
		}
		#endregion

		#region ImportStarted
		public event EventHandler ImportStarted;
		#endregion

		#region ImportFinished
		public event EventHandler ImportFinished;
		#endregion

		// Raised by a source that closes the scan window itself (WindowCloseStateChanged first,
		// then WindowClosed); this source leaves closing to the scan window.
		public event EventHandler WindowCloseStateChanged;

		public event EventHandler WindowClosed;

		#region IScanDataProvider Members

		public IEnumerable<IScanDataDefinition> DataDefinitions
		{
			get { return this._dataDefinitions; }
		}

		private readonly bool _userSuppliesInstanceNames = true;
		public bool UserSuppliesInstanceNames { get { return this._userSuppliesInstanceNames; } }

		#region OfferOcr
		private bool _OfferOcr;
		public bool OfferOcr
		{
			get { return this._OfferOcr; }
			private set { this._OfferOcr = value; }
		}
		#endregion

		#region OfferCreateVersion
		private bool _OfferCreateVersion;
		public bool OfferCreateVersion
		{
			get { return this._OfferCreateVersion; }
			private set { this._OfferCreateVersion = value; }
		}
		#endregion

		#region VersionReadOnly
		private bool _VersionReadOnly;
		public bool VersionReadOnly
		{
			get { return this._VersionReadOnly; }
			private set { this._VersionReadOnly = value; }
		}
		#endregion

		#region OcrReadOnly
		private bool _OcrReadOnly;
		public bool OcrReadOnly
		{
			get { return this._OcrReadOnly; }
			private set { this._OcrReadOnly = value; }
		}
		#endregion

		#region SingleDocumentOnly
		private bool _SingleDocumentOnly;
		public bool SingleDocumentOnly
		{
			get { return this._SingleDocumentOnly; }
			private set { this._SingleDocumentOnly = value; }
		}
		#endregion

		#region NamePatternElements
		public Dictionary<string, string> NamePatternElements
		{
			get
			{
				Func<string, string> f = s =>
				{
					if (!string.IsNullOrWhiteSpace(s))
						return s;
					return string.Empty;
				};
				return new Dictionary<string, string>
				{
					{ "ParentItemName", f(_ParentItem?.Name) },
					{ "User", f(_ParentItem?.Connection?.UserName) },
					{ "UserDisplayName", f(_ParentItem?.Connection?.ContentConnection?.UserDisplayName) },
				};
			}
		}
		#endregion

		public bool AbortImport()
		{
			this._archiveFiles.Clear();
			return true;
		}

		public bool GetTypedDataFromStream(IScanDataType entry)
		{
			if (!(entry.AssignedType is ScanFileDefinitionModel))
				throw new InvalidOperationException();

			if (entry.Images == null || !entry.Images.Any())
				throw new ArgumentException();

			IPdfCreator creator = ScanWindowModel.PdfCreator
				?? throw new Exception(tr._("A PDF creator was not supplied"));

			string tempDir = Path.GetTempPath();
			string archivePath = entry.AssignedName + ".pdf";

			int num = 1;
			while (this._archiveFiles.Any(fi => fi.FileName.Equals(archivePath)))
			{
				if (entry.AssignedName.EndsWith(string.Format("({0})", num)))
					entry.AssignedName = entry.AssignedName.Remove(entry.AssignedName.LastIndexOf('(')) + '(' + (++num).ToString() + ')';
				else
					entry.AssignedName += $"({num})";
				archivePath = entry.AssignedName + ".pdf";
			}

			byte[] data = creator.CreatePdf(entry.Images);
			if (data == null || !data.Any())
				throw new Exception(tr._("Can not create PDF"));

			this._archiveFiles.Add(new ArchiveFileInfo(data, archivePath, entry.DoVersion, entry.DoOcr));

			return true;
		}

		public bool PerformImport()
		{
			this.ImportStarted?.Invoke(this, EventArgs.Empty);
			try
			{
				return this.PerformImportInternal();
			}
			finally
			{
				this.ImportFinished?.Invoke(this, EventArgs.Empty);
			}
		}

		private bool PerformImportInternal()
		{
			// One or more files are used to create the archive
			if (this._archiveFiles?.Count > 0)
			{
				foreach (ArchiveFileInfo afi in this._archiveFiles)
				{
					using (MemoryStream fstream = new MemoryStream(afi.Data))
					{
						UploadFile uploadFile = new UploadFile();
						uploadFile.FileStream = () => { return fstream; };
						try
						{
							uploadFile.FileName = afi.FileName;
							uploadFile.Size = fstream.Length;
							uploadFile.Modified = DateTime.Now;
						}
						catch (Exception x)
						{
							Logging.WriteException(x);
						}
						try
						{
							this._uploadDelegate(uploadFile, afi.CreateVersion, afi.CreateOcr);
						}
						catch (Exception x)
						{
							Logging.WriteError("An error occurred in ScanFileSource model", x);
							return false;
						}
					}
				}
			}
			return true;
		}      

		public void Dispose()
		{
			this._uploadDelegate = null;
			this._dataDefinitions = null;
			this._archiveFiles = null;
		}

		#region ArchiveFileInfo
		private sealed class ArchiveFileInfo
		{
			private bool _createOcr;
			private bool _createVersion;
			private string _fileName;
			private byte[] _data;

			public ArchiveFileInfo(byte[] data, string fileName, bool createVersion, bool createOcr)
			{
				this.Data = data;
				this.FileName = fileName;
				this.CreateVersion = createVersion;
				this.CreateOcr = createOcr;
			}

			public byte[] Data
			{
				get { return this._data; }
				set { this._data = value; }
			}

			public string FileName
			{
				get { return this._fileName; }
				set { this._fileName = value; }
			}

			public bool CreateVersion
			{
				get { return this._createVersion; }
				set { this._createVersion = value; }
			}

			public bool CreateOcr
			{
				get { return this._createOcr; }
				set { this._createOcr = value; }
			}
		}
		#endregion
		#endregion
	}

}
