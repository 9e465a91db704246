// Stand-in for the preview contracts of MelnoTec.DMS.ClientPlugin.API (preview controller, items and preview plug-ins).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using TorroNix.Preview;

namespace MelnoTec.DMS.ClientPlugin.API
{
	public interface IPreviewController
	{
		UIElement Control { get; }
		string InfoText { get; set; }
		bool AlwaysShowDocumentTabHeader { get; set; }
		IList<IPreviewItemCollection> PreviewItems { get; }
		IPreviewItemCollection SelectedItem { get; set; }
		IPreviewItemCollection GetPreviewCollection(string itemName);
		IPreviewItem CreateFilePreview(string itemName);
		IFolderPreviewItem CreateFolderPreview(string itemName);
		IPreviewItem CreateUriPreview(string itemName);
		Task ClearPreviews();
	}

	public interface IPreviewItemCollection : IDisposable
	{
		string Name { get; set; }
		bool Visible { get; set; }
		IList<IPreviewItem> Items { get; }
	}

	public interface IPreviewItem
	{
		bool Visible { get; set; }
		Task<bool> ShowPreview(IPreviewInfo info);
	}

	public interface IFolderPreviewItem : IPreviewItem
	{
	}

	public interface IPreviewInfo
	{
		string FileName { get; }
		Uri Uri { get; }
		IEnumerable<IPreviewAction> Commands { get; }
		IEnumerable<IPreviewSelection> Selection { get; }
		IHighlighting Highlighting { get; }
		void UpdateCommands(IEnumerable<IPreviewAction> updateContent);
		void UpdateHighlighting(IHighlighting updateContent);
	}

	public class PreviewInformation : IPreviewInfo
	{
		private IEnumerable<IPreviewAction> m_commands;
		private IHighlighting m_highlighting;

		// target is the preview address: a Uri or a link string.
		public PreviewInformation(object target, IEnumerable<IPreviewAction> commands, IEnumerable<IPreviewSelection> selection, IHighlighting highlighting)
		{
			Uri = target as Uri ?? (target is string s && s.Length > 0 ? new Uri(s, UriKind.RelativeOrAbsolute) : null);
			m_commands = commands;
			Selection = selection;
			m_highlighting = highlighting;
		}

		public string FileName => null;
		public Uri Uri { get; }
		public IEnumerable<IPreviewAction> Commands => m_commands;
		public IEnumerable<IPreviewSelection> Selection { get; }
		public IHighlighting Highlighting => m_highlighting;
		public void UpdateCommands(IEnumerable<IPreviewAction> updateContent) { m_commands = updateContent; }
		public void UpdateHighlighting(IHighlighting updateContent) { m_highlighting = updateContent; }
	}

	public interface IPreviewAction
	{
	}

	public interface IFolderPreviewActionParameter
	{
	}

	public interface IFolderPreviewAction
	{
		string Name { get; }
		bool IsSeparator { get; }
		IEnumerable<IFolderPreviewAction> ChildActions { get; }
		Func<IFolderPreviewActionParameter, bool> IsVisible { get; }
		bool IsEnabled(IFolderPreviewActionParameter parameter);
		void PerformAction(IFolderPreviewActionParameter parameter);
	}

	public interface IHighlighting
	{
	}

	public interface IHighlightWord
	{
		string Content { get; }
	}

	public interface IPreview : IDisposable
	{
		UIElement Control { get; }
	}

	public interface IPreviewPlugin
	{
		bool SupportsPreview(Uri uri);
		Task Preload();
		string SaveState();
		void RestoreState(string state);
		Task<object> PreloadPreview(IPreviewInfo info);
		IPreview CreatePreview(UIElement parent, object preloaded);
	}
}
