// Stand-in for the HTML renderer controls (TheArtOfDev.HtmlRenderer.WPF): plain WPF control that holds the HTML text and renders nothing.
using System.Windows;
using System.Windows.Controls;

namespace TheArtOfDev.HtmlRenderer.Core.Entities
{
	/// <summary>
	/// Stores Text as a dependency property and registers StylesheetLoad and ImageLoad as bubbling
	/// routed events, but unlike the HTML renderer's WPF HtmlPanel it draws no HTML and raises
	/// neither event.
	/// </summary>
	public class HtmlStylesheetLoadEventArgs : System.EventArgs
	{
		public HtmlStylesheetLoadEventArgs(string src) { Src = src; }
		public string Src { get; }
		public string SetStyleSheet { get; set; }
	}

	public class HtmlImageLoadEventArgs : System.EventArgs
	{
		public HtmlImageLoadEventArgs(string src) { Src = src; }
		public string Src { get; }
		public object Image { get; private set; }
		public void Callback(object image) { Image = image; }
	}
}

namespace TheArtOfDev.HtmlRenderer.WPF
{
	using TheArtOfDev.HtmlRenderer.Core.Entities;

	public delegate void RoutedEventHandler<T>(object sender, RoutedEvenArgs<T> args) where T : class;

	public class RoutedEvenArgs<T> : RoutedEventArgs where T : class
	{
		public RoutedEvenArgs(RoutedEvent routedEvent, T data) : base(routedEvent) { Data = data; }
		public T Data { get; }
	}

	public class HtmlPanel : Control
	{
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(HtmlPanel));
		public static readonly RoutedEvent StylesheetLoadEvent = EventManager.RegisterRoutedEvent(nameof(StylesheetLoad), RoutingStrategy.Bubble, typeof(RoutedEventHandler<HtmlStylesheetLoadEventArgs>), typeof(HtmlPanel));
		public static readonly RoutedEvent ImageLoadEvent = EventManager.RegisterRoutedEvent(nameof(ImageLoad), RoutingStrategy.Bubble, typeof(RoutedEventHandler<HtmlImageLoadEventArgs>), typeof(HtmlPanel));

		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public event RoutedEventHandler<HtmlStylesheetLoadEventArgs> StylesheetLoad { add => AddHandler(StylesheetLoadEvent, value); remove => RemoveHandler(StylesheetLoadEvent, value); }
		public event RoutedEventHandler<HtmlImageLoadEventArgs> ImageLoad { add => AddHandler(ImageLoadEvent, value); remove => RemoveHandler(ImageLoadEvent, value); }
	}
}
