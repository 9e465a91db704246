// Stand-in for MelnoTec.Common.GUI (maker's GUI helpers): system file icons, job runner, error codes, hosting requests (a local order form and outbox file, no hosting service here), column settings.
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

	/// <summary>Requests to the maker's hosting service, which can't be had: a small local order form, and each request kept as one JSON line in a local outbox file.</summary>
	public static class HostingRequest
	{
		/// <summary>The outbox file: %APPDATA%\TorroNix\HostingRequests.txt.</summary>
		public static string Outbox => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorroNix", "HostingRequests.txt");

		/// <summary>The order form (a UserControl bound to the model's keys, with BtnOk and BtnBack); each required field must have been filled and the consent given; no constraints
		/// (an empty list, not null: with null the presenter clears the model on every change).</summary>
		public static bool GetDetailView(string updateId, string version, out string xaml, out string[] validations, out string[] constraints)
		{
			string E(string s) => System.Security.SecurityElement.Escape(s);
			var fields = new[] { ("Company", tr._("Company") + " *"), ("Name", tr._("Contact person") + " *"), ("Email", tr._("E-mail address") + " *"), ("Remarks", tr._("Remarks")) };
			var sb = new System.Text.StringBuilder("<UserControl xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" Width=\"420\"><StackPanel Margin=\"10\">");
			sb.Append("<TextBlock TextWrapping=\"Wrap\" Margin=\"0,0,0,10\" Text=\"" + E(tr._("Request a new server. Fields marked * are required.")) + "\"/>");
			for (int i = 0; i < fields.Length; i++)
				sb.Append("<TextBlock Text=\"" + E(fields[i].Item2) + "\"/><TextBox Margin=\"0,2,0,8\" TabIndex=\"" + i + "\" Text=\"{Binding [" + fields[i].Item1 + "], UpdateSourceTrigger=PropertyChanged}\"/>");
			// OneWayToSource puts the unchecked state into the model at once, so a missing consent fails its validation.
			sb.Append("<CheckBox TabIndex=\"4\" IsChecked=\"{Binding [Consent], Mode=OneWayToSource}\"><TextBlock TextWrapping=\"Wrap\" Text=\"" + E(tr._("I agree that these details are sent with the request.")) + "\"/></CheckBox>");
			sb.Append("<StackPanel Orientation=\"Horizontal\" HorizontalAlignment=\"Right\" Margin=\"0,10,0,0\"><Button x:Name=\"BtnBack\" TabIndex=\"6\" MinWidth=\"80\" Margin=\"0,0,8,0\" Content=\"" + E(tr._("Back")) + "\"/>");
			sb.Append("<Button x:Name=\"BtnOk\" TabIndex=\"5\" MinWidth=\"80\" IsDefault=\"True\" Content=\"" + E(tr._("Send request")) + "\"/></StackPanel></StackPanel></UserControl>");
			xaml = sb.ToString();
			validations = new[] { "${Model[Company]}", "${Model[Name]}", "${Model[Email]}", "${Model[Consent]}" };
			constraints = new string[0];
			return true;
		}

		/// <summary>Appends the payload as one line to the outbox file and accepts the request.</summary>
		public static bool SendRequest(string updateId, string version, string payload, out string message)
		{
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Outbox));
			System.IO.File.AppendAllText(Outbox, payload + Environment.NewLine);
			Logging.WriteInfo("Hosting request kept in {0}", Outbox);
			message = string.Empty;
			return true;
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
