// Stand-in for MelnoTec.Common.GUI (maker's GUI helpers): system file icons, job runner, error codes, hosting requests (no hosting service here), column settings.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelnoTec.Common.GUI
{
	/// <summary>Error numbers shown with error messages.</summary>
	public static class ExceptionCode
	{
		public const int E_GENERAL = 1, E_UNKNOWN = 2, E_INVALID_PARAMS = 3, E_CONNECTIONERROR = 4, E_GET_VERSIONS = 5, E_UPDATE_ITEMS = 6;
	}

	public static class DMSProperties
	{
		/// <summary>Permission to set creation/modification dates of items.</summary>
		public const string PermissionManageTimes = "ManageTimes";
	}

	/// <summary>Icons Windows shows for file extensions (SHGetFileInfo), cached per extension.</summary>
	public class SystemIconWrapper
	{
		private readonly IconSize m_size;
		private readonly Dictionary<string, ImageSource> m_cache = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
		private ImageSource m_default;

		public SystemIconWrapper() : this(IconSize.Small) { }
		public SystemIconWrapper(IconSize size) { m_size = size; }

		public ImageSource DefaultIcon => m_default ?? (m_default = getSystemIconForExtension(string.Empty));

		public bool HasCachedSystemIconForExtension(string ext)
		{
			lock (m_cache) return m_cache.ContainsKey(ext ?? string.Empty);
		}

		public ImageSource getSystemIconForExtension(string ext)
		{
			ext = ext ?? string.Empty;
			lock (m_cache)
				if (m_cache.TryGetValue(ext, out var img)) return img;
			ImageSource icon = null;
			try
			{
				var info = new SHFILEINFO();
				uint flags = SHGFI_ICON | SHGFI_USEFILEATTRIBUTES | (m_size == IconSize.Small ? SHGFI_SMALLICON : SHGFI_LARGEICON);
				if (SHGetFileInfo("file" + ext, FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf(info), flags) != IntPtr.Zero && info.hIcon != IntPtr.Zero)
				{
					try
					{
						var bmp = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
						bmp.Freeze();
						icon = bmp;
					}
					finally { DestroyIcon(info.hIcon); }
				}
			}
			catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException) { }
			lock (m_cache) m_cache[ext] = icon;
			return icon;
		}

		private const uint SHGFI_ICON = 0x100, SHGFI_LARGEICON = 0, SHGFI_SMALLICON = 1, SHGFI_USEFILEATTRIBUTES = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct SHFILEINFO
		{
			public IntPtr hIcon;
			public int iIcon;
			public uint dwAttributes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

		[DllImport("user32.dll")]
		private static extern bool DestroyIcon(IntPtr icon);
	}

	/// <summary>Runs a delegate as a job; exceptions of the job come back wrapped in a <see cref="ContainerException"/>.</summary>
	public static class JobProgress
	{
		public static object RunJob(string title, Delegate job, params object[] args)
		{
			Logging.WriteDebug("Job: {0}", title);
			try
			{
				return job.DynamicInvoke(args ?? new object[0]);
			}
			catch (TargetInvocationException ex)
			{
				throw new ContainerException(ex.InnerException ?? ex);
			}
		}
	}

	/// <summary>Requests to the maker's hosting service; that service is not available here, so every request reports failure.</summary>
	public static class HostingRequest
	{
		public static bool GetDetailView(string updateId, string version, out string xaml, out string[] validations, out string[] constraints)
		{
			xaml = null;
			validations = constraints = null;
			Logging.WriteInfo("Hosting service not available (detail view for {0})", updateId);
			return false;
		}

		public static bool SendRequest(string updateId, string version, string payload, out string message)
		{
			message = tr._("The hosting service is not available.");
			return false;
		}
	}
}

namespace MelnoTec.Common.GUI.ViewModelCommon
{
	/// <summary>Settings of a list column.</summary>
	public class Column
	{
	}
}

namespace MelnoTec.Common
{
	/// <summary>Icon name table of the library (no names used by the program).</summary>
	public static class GraphicIcons
	{
	}
}
