// Stand-in for MelnoTec.Scanning.ScanGui (the maker's scanner window, a device front end): plain WPF window and model, no scanner attached.
using System;
using System.Collections.Generic;
using System.Windows;
using MelnoTec.DMS.ClientPlugin.API;

namespace MelnoTec.Scanning.ScanGui
{
	public interface IScanDataDefinition
	{
	}

	public interface IScanDataProvider
	{
	}

	public interface IScanDataType
	{
		string AssignedName { get; set; }
		IScanDataDefinition AssignedType { get; }
		IList<System.Drawing.Image> Images { get; }
		bool DoOcr { get; }
		bool DoVersion { get; }
	}

	public class ScanWindow : Window
	{
	}
}

namespace MelnoTec.Scanning.ScanGui.Models
{
	public class ScanWindowModel : IDisposable
	{
		private static ScanWindowModel s_current;
		private ScanWindow m_window;

		private ScanWindowModel(ScanWindow window)
		{
			m_window = window;
			window.Closed += OnWindowClosed;
		}

		// Converts scanned pages to a PDF; none is supplied without a scanner back end.
		public static IPdfCreator PdfCreator { get; set; }

		public event EventHandler<EventArgs> WindowClosed;

		public static bool CanCreateModelPreview() => s_current == null;

		public static void ShowCurrentScanWindow() => s_current?.m_window?.Activate();

		public static ScanWindowModel Create(ScanWindow window, IScanDataProvider provider, IParentWindow owner, string configPath, string language, bool extendedLogging, bool modal)
		{
			if (window == null || provider == null || s_current != null)
				return null;
			return s_current = new ScanWindowModel(window);
		}

		private void OnWindowClosed(object sender, EventArgs e)
		{
			if (s_current == this)
				s_current = null;
			WindowClosed?.Invoke(this, EventArgs.Empty);
		}

		public void CloseAndDiscard(string message)
		{
			if (!string.IsNullOrEmpty(message))
				MessageBox.Show(message);
			m_window?.Close();
		}

		public void Dispose()
		{
			if (m_window != null)
				m_window.Closed -= OnWindowClosed;
			m_window = null;
			if (s_current == this)
				s_current = null;
		}
	}
}
