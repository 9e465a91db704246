// TorroNix.Helper, WPF part: fonts for HTML views, button infos of task dialogs, parent windows and image resources.
namespace TorroNix
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Windows;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using MelnoTec.Common;
	using MelnoTec.DMS.Connection.Types;
	using TorroNix.Models;
	using TorroNix.SystemItems;

	internal static partial class Helper
	{
		/// <summary>Font family of the system's message font, for HTML views.</summary>
		public static string HtmlFont => SystemFonts.MessageFontFamily.Source;

		/// <summary>Size of the system's message font in pixels.</summary>
		public static double HtmlFontSizePx => SystemFonts.MessageFontSize;

		/// <summary>Size of the system's message font in points.</summary>
		public static double HtmlFontSize => Math.Round(HtmlFontSizePx * 72.0 / 96.0, 1);

		/// <summary>Icon, name and details of an item for a task dialog button.</summary>
		public static SimpleTaskButtonInfos GenButtonInfos(BaseItem item, string name = null)
		{
			var infos = new SimpleTaskButtonInfos { Image = item?.Image, IconName = item?.DisplayIconName, BoldText = name ?? item?.DisplayName };
			if (item != null)
			{
				infos.NormalText = string.Join(", ", new[] { item.VersionString, item.DateString, item.UserString }.Where(a => !string.IsNullOrEmpty(a)));
				infos.ColoredText = item.Connection?.Name;
			}
			return infos;
		}

		public static SimpleTaskButtonInfos GenFileDataHtml(FileDataInfo fi, SystemConnection connection)
		{
			var infos = new SimpleTaskButtonInfos { BoldText = fi?.Name };
			if (fi == null)
				return infos;
			infos.Image = MainActions.IconWrapper.getSystemIconForExtension(Path.GetExtension(fi.Name));
			DateTime? date = fi.Modified;
			if (date == null || date == default(DateTime))
				date = fi.Created;
			infos.NormalText = string.Join(", ", new[] { GetVersionString(fi, connection), date?.ToString("g"), UtilityFunctions.FormatSize((ulong)Math.Max(0, fi.Size)) }.Where(a => !string.IsNullOrEmpty(a)));
			infos.ColoredText = fi.Path;
			return infos;
		}

		public static SimpleTaskButtonInfos GenUploadHtml(BgJobs.UploadFile file, string name)
		{
			var infos = new SimpleTaskButtonInfos { BoldText = string.IsNullOrEmpty(name) ? file?.FileName : name };
			if (file == null)
				return infos;
			infos.Image = MainActions.IconWrapper.getSystemIconForExtension(Path.GetExtension(file.FileName));
			infos.NormalText = string.Join(", ", new[] { file.Modified?.ToString("g"), file.Size >= 0 ? UtilityFunctions.FormatSize((ulong)file.Size) : null }.Where(a => !string.IsNullOrEmpty(a)));
			infos.ColoredText = UtilityFunctions.TruncatePath(DetectSpecialPath(file.Path), 50);
			return infos;
		}

		/// <summary>The window hosting an element, as parent window for dialogs and message boxes.</summary>
		public static ParentWindow GetParentWindow(DependencyObject element)
		{
			Window w = element == null ? null : Window.GetWindow(element);
			return w == null ? null : new WpfParentWindow(w);
		}

		public static ImageSource GetResourceFileAsImageSource(string name, string sub = null)
		{
			using (Stream s = GetResourceFileAsStream(name, sub))
			{
				if (s == null)
					return null;
				var img = new BitmapImage();
				img.BeginInit();
				img.CacheOption = BitmapCacheOption.OnLoad;
				img.StreamSource = s;
				img.EndInit();
				img.Freeze();
				return img;
			}
		}
	}
}
