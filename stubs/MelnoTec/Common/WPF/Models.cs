// Stand-in for MelnoTec.Common.WPF.Models (maker's task-dialog models): data of SimpleTaskDialog and the wait window.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace MelnoTec.Common.WPF.Models
{
	/// <summary>Choice made in a SimpleTaskDialog.</summary>
	public enum SimpleTaskResult
	{
		None, Ok, OK, Cancel, Cancel2, Yes, No, Retry, Abort, Skip, Continue, Accept, Overwrite, CreateVersion, DeleteFolder,
		StopCheckout, Properties, Internal, Custom, Custom_0, Custom_1, Action1, Action2, Action3, Action4,
	}

	public abstract class NotifyBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void Set<T>(ref T field, T value, string name)
		{
			if (Equals(field, value)) return;
			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}

	/// <summary>An entry of a SimpleTaskDialog: a heading and a description.</summary>
	public class SimpleTaskControl : NotifyBase
	{
		private string m_text, m_description;
		public string Text { get => m_text; set => Set(ref m_text, value, nameof(Text)); }
		public string Description { get => m_description; set => Set(ref m_description, value, nameof(Description)); }

		/// <summary>Template that shows the entry; null = the dialog's own presentation.</summary>
		public virtual DataTemplate GetTemplate() => null;
	}

	/// <summary>Information text.</summary>
	public class SimpleTaskLabel : SimpleTaskControl { }

	/// <summary>Information text with a warning icon.</summary>
	public class SimpleTaskIconLabel : SimpleTaskLabel { }

	/// <summary>A choice: clicking it closes the dialog with <see cref="Result"/>.</summary>
	public class SimpleTaskButton : SimpleTaskControl
	{
		private SimpleTaskResult m_result;
		public SimpleTaskResult Result { get => m_result; set => Set(ref m_result, value, nameof(Result)); }
	}

	/// <summary>Content and outcome of a SimpleTaskDialog.</summary>
	public class SimpleTaskDialogModel : NotifyBase
	{
		private bool m_cbVisible, m_cbChecked;
		private string m_cbText, m_buttonText;
		private SimpleTaskResult m_result = SimpleTaskResult.None;

		public SimpleTaskDialogModel(string title) { Title = title; }

		public string Title { get; set; }
		public ObservableCollection<SimpleTaskControl> Controls { get; } = new ObservableCollection<SimpleTaskControl>();

		public void AddControl(SimpleTaskControl control) => Controls.Add(control);

		public bool CheckBoxVisible { get => m_cbVisible; set => Set(ref m_cbVisible, value, nameof(CheckBoxVisible)); }
		public bool CheckBoxChecked { get => m_cbChecked; set => Set(ref m_cbChecked, value, nameof(CheckBoxChecked)); }
		public string CheckBoxText { get => m_cbText; set => Set(ref m_cbText, value, nameof(CheckBoxText)); }
		/// <summary>Text of the closing button (closes with <see cref="SimpleTaskResult.None"/>).</summary>
		public string ButtonText { get => m_buttonText; set => Set(ref m_buttonText, value, nameof(ButtonText)); }
		public SimpleTaskResult Result { get => m_result; set => Set(ref m_result, value, nameof(Result)); }

		/// <summary>Takes the button's result (what clicking it in the dialog does).</summary>
		public void Choose(SimpleTaskButton button) => Result = button?.Result ?? SimpleTaskResult.None;
	}

	/// <summary>Text of a wait indicator.</summary>
	public class WaitWindowStatus : NotifyBase
	{
		private string m_msg;
		public string WaitMessage { get => m_msg; set => Set(ref m_msg, value, nameof(WaitMessage)); }
	}
}
