// Stand-in for MelnoTec.Common VirtualFileDataObject and OutlookDataObjectWpf (maker's shell drag&drop data objects): virtual files are written to temp files when a target asks for them; Outlook file descriptors and contents are read through COM.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using WF = System.Windows.Forms;

namespace MelnoTec.Common
{
	/// <summary>Drag&amp;drop / clipboard data object offering files whose content is produced only when a target reads them.</summary>
	public class VirtualFileDataObject : WF.DataObject
	{
		/// <summary>A virtual file: name, size, time and how to produce its content (CopyToStream or GetIStream).</summary>
		public class FileDescriptor
		{
			public string Name { get; set; }
			public long? Length { get; set; }
			public DateTime? ChangeTimeUtc { get; set; }
			public Action<Stream> CopyToStream { get; set; }
			public Func<IStream> GetIStream { get; set; }
		}

		private readonly Action<VirtualFileDataObject> m_start, m_end;
		private FileDescriptor[] m_files;
		private string[] m_materialized;
		private Action m_prepare;

		public VirtualFileDataObject() { }

		public VirtualFileDataObject(Action<VirtualFileDataObject> startAction, Action<VirtualFileDataObject> endAction)
		{
			m_start = startAction;
			m_end = endAction;
		}

		public bool IsAsynchronous { get; set; }

		public WF.DragDropEffects PreferredDropEffect
		{
			set => SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)value)));
		}

		public void SetData(short formatId, byte[] data) => SetData(WF.DataFormats.GetFormat(formatId).Name, new MemoryStream(data ?? new byte[0]));

		public void SetData(IEnumerable<FileDescriptor> files)
		{
			m_files = files?.ToArray();
			m_materialized = null;
			SetData(WF.DataFormats.FileDrop, new string[0]);
		}

		public void SetData_FileDrop(string[] paths) => SetData(WF.DataFormats.FileDrop, paths);

		public override object GetData(string format, bool autoConvert)
		{
			if (format == WF.DataFormats.FileDrop || format == "FileNameW" || format == "FileName")
			{
				if (m_prepare != null) { var p = m_prepare; m_prepare = null; p(); }
				if (m_files != null) return Materialize();
			}
			return base.GetData(format, autoConvert);
		}

		/// <summary>Writes the virtual files into a new temp folder (once) and returns their paths.</summary>
		private string[] Materialize()
		{
			if (m_materialized != null) return m_materialized;
			m_start?.Invoke(this);
			try
			{
				string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(dir);
				var paths = new List<string>();
				foreach (var f in m_files)
				{
					string path = Path.Combine(dir, UtilityFunctions.CreateValidFileSystemName(f.Name));
					using (var fs = File.Create(path))
					{
						if (f.CopyToStream != null)
							f.CopyToStream(fs);
						else if (f.GetIStream?.Invoke() is IStream s)
							CopyIStream(s, fs);
					}
					if (f.ChangeTimeUtc.HasValue) File.SetLastWriteTimeUtc(path, f.ChangeTimeUtc.Value);
					paths.Add(path);
				}
				return m_materialized = paths.ToArray();
			}
			finally { m_end?.Invoke(this); }
		}

		internal static void CopyIStream(IStream s, Stream target)
		{
			var buf = new byte[65536];
			IntPtr pRead = Marshal.AllocCoTaskMem(4);
			try
			{
				while (true)
				{
					s.Read(buf, buf.Length, pRead);
					int n = Marshal.ReadInt32(pRead);
					if (n <= 0) break;
					target.Write(buf, 0, n);
				}
			}
			finally { Marshal.FreeCoTaskMem(pRead); }
		}

		/// <summary>Runs a drag&amp;drop with the data object; <paramref name="prepareFileDrop"/> runs before a target reads the file list.</summary>
		public static WF.DragDropEffects DoDragDrop(VirtualFileDataObject data, WF.DragDropEffects allowed, Action prepareFileDrop)
		{
			data.m_prepare = prepareFileDrop;
			using (var source = new WF.Control())
				return source.DoDragDrop(data, allowed);
		}
	}

	/// <summary>Reads files dragged from Outlook (or the shell): the FileGroupDescriptor list and the FileContents of each entry.</summary>
	public class OutlookDataObjectWpf
	{
		private readonly System.Windows.IDataObject m_data;

		public OutlookDataObjectWpf(System.Windows.IDataObject data) { m_data = data; }

		/// <summary>For the FileGroupDescriptor formats (a trailing '?' = wide or ANSI) and "Outlook.Attachment": the described files; otherwise the plain data.</summary>
		public object GetData(string format)
		{
			if (format.StartsWith("FileGroupDescriptor") || format == "Outlook.Attachment")
			{
				string[] tries = format.EndsWith("?") || format == "Outlook.Attachment"
					? new[] { "FileGroupDescriptorW", "FileGroupDescriptor" } : new[] { format };
				foreach (var f in tries)
					if (m_data.GetDataPresent(f) && m_data.GetData(f) is MemoryStream ms)
						return Parse(ms.ToArray(), f.EndsWith("W"));
				return null;
			}
			return m_data.GetData(format);
		}

		private static OutlookDataFile[] Parse(byte[] b, bool wide)
		{
			int count = BitConverter.ToInt32(b, 0), size = wide ? 592 : 332;
			var r = new List<OutlookDataFile>();
			for (int i = 0, o = 4; i < count && o + size <= b.Length; i++, o += size)
			{
				uint flags = BitConverter.ToUInt32(b, o);
				DateTime? Time(int off, uint flag) => (flags & flag) != 0 ? DateTime.FromFileTime(BitConverter.ToInt64(b, o + off)) : (DateTime?)null;
				string name = wide ? Encoding.Unicode.GetString(b, o + 72, 520) : Encoding.Default.GetString(b, o + 72, 260);
				r.Add(new OutlookDataFile
				{
					FileName = name.Substring(0, Math.Max(0, name.IndexOf('\0') < 0 ? name.Length : name.IndexOf('\0'))),
					CreationTime = Time(36, 0x8), LastAccessTime = Time(44, 0x10), LastWriteTime = Time(52, 0x20),
					Size = (flags & 0x40) != 0 ? ((ulong)BitConverter.ToUInt32(b, o + 64) << 32) | BitConverter.ToUInt32(b, o + 68) : 0,
				});
			}
			return r.ToArray();
		}

		/// <summary>Content of the file number <paramref name="index"/> (FileContents format).</summary>
		public Stream GetData(string format, int index, OutlookDataFile fileInfo)
		{
			if (!(m_data is System.Runtime.InteropServices.ComTypes.IDataObject com))
				return null;
			var fe = new FORMATETC
			{
				cfFormat = (short)System.Windows.DataFormats.GetDataFormat("FileContents").Id,
				dwAspect = DVASPECT.DVASPECT_CONTENT, lindex = index, tymed = TYMED.TYMED_ISTREAM | TYMED.TYMED_HGLOBAL,
			};
			com.GetData(ref fe, out STGMEDIUM m);
			var ms = new MemoryStream();
			try
			{
				if (m.tymed == TYMED.TYMED_ISTREAM)
					VirtualFileDataObject.CopyIStream((IStream)Marshal.GetObjectForIUnknown(m.unionmember), ms);
				else if (m.tymed == TYMED.TYMED_HGLOBAL)
				{
					IntPtr p = GlobalLock(m.unionmember);
					try
					{
						var buf = new byte[(int)(ulong)GlobalSize(m.unionmember)];
						Marshal.Copy(p, buf, 0, buf.Length);
						ms.Write(buf, 0, buf.Length);
					}
					finally { GlobalUnlock(m.unionmember); }
				}
			}
			finally { ReleaseStgMedium(ref m); }
			if (fileInfo.Size > 0 && (ulong)ms.Length > fileInfo.Size) ms.SetLength((long)fileInfo.Size);
			ms.Position = 0;
			return ms;
		}

		[DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr h);
		[DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr h);
		[DllImport("kernel32.dll")] private static extern UIntPtr GlobalSize(IntPtr h);
		[DllImport("ole32.dll")] private static extern void ReleaseStgMedium(ref STGMEDIUM m);
	}
}
