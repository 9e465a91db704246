// Window size helpers of the dialogs: SetSize before showing, GetSize after closing to store the size the user left.
using System.Windows;

namespace TorroNix
{
	internal static class WindowSizeExtensions
	{
		public static void SetSize(this Window window, Size size)
		{
			if (size.Width > 0 && !double.IsInfinity(size.Width))
				window.Width = size.Width;
			if (size.Height > 0 && !double.IsInfinity(size.Height))
				window.Height = size.Height;
		}

		public static Size GetSize(this Window window)
		{
			if (window.WindowState != WindowState.Normal && !window.RestoreBounds.IsEmpty)
				return window.RestoreBounds.Size;
			return new Size(window.ActualWidth > 0 ? window.ActualWidth : window.Width, window.ActualHeight > 0 ? window.ActualHeight : window.Height);
		}
	}
}
