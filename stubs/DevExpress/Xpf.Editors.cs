// Stand-in for DevExpress.Xpf.Editors (+ .Settings): editors on plain WPF TextBox/PasswordBox/ComboBox/CheckBox with EditValue and its events.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DevExpress.Xpf.Editors
{
	public interface IBaseEdit
	{
		object EditValue { get; set; }
	}

	public class EditValueChangedEventArgs : RoutedEventArgs
	{
		public EditValueChangedEventArgs(RoutedEvent e, object source, object oldValue, object newValue) : base(e, source) { OldValue = oldValue; NewValue = newValue; }
		public object OldValue { get; }
		public object NewValue { get; }
	}
	public delegate void EditValueChangedEventHandler(object sender, EditValueChangedEventArgs e);

	public class EditValueChangingEventArgs : EditValueChangedEventArgs
	{
		public EditValueChangingEventArgs(RoutedEvent e, object source, object oldValue, object newValue) : base(e, source, oldValue, newValue) { }
		public bool IsCancel { get; set; }
	}
	public delegate void EditValueChangingEventHandler(object sender, EditValueChangingEventArgs e);

	public class ValidationEventArgs : RoutedEventArgs
	{
		public ValidationEventArgs(RoutedEvent e, object source, object value) : base(e, source) { Value = value; }
		public object Value { get; }
		public bool IsValid { get; set; } = true;
		public object ErrorContent { get; set; }
	}
	public delegate void ValidationEventHandler(object sender, ValidationEventArgs e);

	public class OpenPopupEventArgs : RoutedEventArgs { public bool Cancel { get; set; } }
	public class ClosingPopupEventArgs : RoutedEventArgs { public bool Cancel { get; set; } }
	public class ClosePopupEventArgs : RoutedEventArgs { }

	static class EditEvents
	{
		internal static readonly RoutedEvent EditValueChanged = EventManager.RegisterRoutedEvent("EditValueChanged", RoutingStrategy.Bubble, typeof(EditValueChangedEventHandler), typeof(EditEvents));
		internal static readonly RoutedEvent EditValueChanging = EventManager.RegisterRoutedEvent("EditValueChanging", RoutingStrategy.Bubble, typeof(EditValueChangingEventHandler), typeof(EditEvents));
		internal static readonly RoutedEvent Validate = EventManager.RegisterRoutedEvent("Validate", RoutingStrategy.Bubble, typeof(ValidationEventHandler), typeof(EditEvents));

		// Shared EditValue handling: Validate, EditValueChanging (may cancel), then EditValueChanged.
		internal static object Coerce(UIElement edit, object oldValue, object newValue)
		{
			// The IsValid and ErrorContent that Validate handlers set are never read. The new
			// value is still taken and no error is shown, unlike the library's editors. Validate
			// is also raised on every EditValue change, not only when the editor validates.
			var v = new ValidationEventArgs(Validate, edit, newValue);
			edit.RaiseEvent(v);
			var c = new EditValueChangingEventArgs(EditValueChanging, edit, oldValue, newValue);
			edit.RaiseEvent(c);
			return c.IsCancel ? oldValue : newValue;
		}
	}

	public class BaseEdit : Control, IBaseEdit
	{
		public static readonly DependencyProperty EditValueProperty = DependencyProperty.Register(nameof(EditValue), typeof(object), typeof(BaseEdit),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public object EditValue { get => GetValue(EditValueProperty); set => SetValue(EditValueProperty, value); }
	}

	public class TextEdit : TextBox, IBaseEdit
	{
		public static readonly DependencyProperty EditValueProperty = BaseEdit.EditValueProperty.AddOwner(typeof(TextEdit),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnEditValueChanged, (d, v) => EditEvents.Coerce((UIElement)d, ((TextEdit)d).EditValue, v)));
		/// <summary>
		/// Mask, MaskUseAsDisplayFormat and NullText are only stored. No mask limits or formats the
		/// input and no null text is shown, as the library's editors do.
		/// </summary>
		public static readonly DependencyProperty MaskProperty = DependencyProperty.Register(nameof(Mask), typeof(string), typeof(TextEdit));
		public static readonly DependencyProperty MaskUseAsDisplayFormatProperty = DependencyProperty.Register(nameof(MaskUseAsDisplayFormat), typeof(bool), typeof(TextEdit));
		public static readonly DependencyProperty EditValueTypeProperty = DependencyProperty.Register(nameof(EditValueType), typeof(Type), typeof(TextEdit));
		public static readonly DependencyProperty NullTextProperty = DependencyProperty.Register(nameof(NullText), typeof(string), typeof(TextEdit));

		bool m_syncing;
		public object EditValue { get => GetValue(EditValueProperty); set => SetValue(EditValueProperty, value); }
		public string Mask { get => (string)GetValue(MaskProperty); set => SetValue(MaskProperty, value); }
		public bool MaskUseAsDisplayFormat { get => (bool)GetValue(MaskUseAsDisplayFormatProperty); set => SetValue(MaskUseAsDisplayFormatProperty, value); }
		public Type EditValueType { get => (Type)GetValue(EditValueTypeProperty); set => SetValue(EditValueTypeProperty, value); }
		public string NullText { get => (string)GetValue(NullTextProperty); set => SetValue(NullTextProperty, value); }
		public string DisplayText => Text;

		public event EditValueChangedEventHandler EditValueChanged { add => AddHandler(EditEvents.EditValueChanged, value); remove => RemoveHandler(EditEvents.EditValueChanged, value); }
		public event EditValueChangingEventHandler EditValueChanging { add => AddHandler(EditEvents.EditValueChanging, value); remove => RemoveHandler(EditEvents.EditValueChanging, value); }
		public event ValidationEventHandler Validate { add => AddHandler(EditEvents.Validate, value); remove => RemoveHandler(EditEvents.Validate, value); }

		static void OnEditValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var t = (TextEdit)d;
			if (!t.m_syncing) { t.m_syncing = true; t.Text = Convert.ToString(e.NewValue); t.m_syncing = false; }
			t.RaiseEvent(new EditValueChangedEventArgs(EditEvents.EditValueChanged, t, e.OldValue, e.NewValue));
		}

		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			if (m_syncing) return;
			m_syncing = true;
			try { EditValue = EditValueType == null || EditValueType == typeof(string) || string.IsNullOrEmpty(Text) ? (object)Text : Convert.ChangeType(Text, Nullable.GetUnderlyingType(EditValueType) ?? EditValueType); }
			catch (FormatException) { }
			finally { m_syncing = false; }
		}
	}

	// A TextEdit typed into through a PasswordBox (input masked): the box's password is the Text (and so the EditValue), and follows them when set.
	public class PasswordBoxEdit : TextEdit
	{
		readonly PasswordBox m_box = new PasswordBox();
		bool m_fromBox;
		public PasswordBoxEdit()
		{
			Template = new ControlTemplate(typeof(PasswordBoxEdit)) { VisualTree = new FrameworkElementFactory(typeof(Border), "PART_Box") };
			IsTabStop = false;
			m_box.PasswordChanged += (s, e) => { m_fromBox = true; try { Text = m_box.Password; } finally { m_fromBox = false; } };
		}
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (GetTemplateChild("PART_Box") is Border b && b.Child != m_box) b.Child = m_box;
		}
		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			if (!m_fromBox && m_box.Password != Text) m_box.Password = Text;
		}
		// Focus given to the edit goes on to the box.
		protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			if (e.NewFocus == this) m_box.Focus();
		}
		public new void SelectAll() => m_box.SelectAll();
	}

	public class SpinEdit : TextEdit
	{
		public static readonly DependencyProperty IsFloatValueProperty = DependencyProperty.Register(nameof(IsFloatValue), typeof(bool), typeof(SpinEdit), new PropertyMetadata(true));
		/// <summary>
		/// MinValue, MaxValue and IsFloatValue are only stored. No spin buttons are drawn, and
		/// values outside the range or with fractions are not clamped or rounded as the library's
		/// SpinEdit does.
		/// </summary>
		public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(nameof(MinValue), typeof(decimal?), typeof(SpinEdit));
		public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(nameof(MaxValue), typeof(decimal?), typeof(SpinEdit));
		public bool IsFloatValue { get => (bool)GetValue(IsFloatValueProperty); set => SetValue(IsFloatValueProperty, value); }
		public decimal? MinValue { get => (decimal?)GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }
		public decimal? MaxValue { get => (decimal?)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
		public decimal Value { get => EditValue == null ? 0m : Convert.ToDecimal(EditValue); set => EditValue = value; }
	}

	public class DateEdit : TextEdit
	{
		/// <summary>
		/// AllowNullInput, MinValue, MaxValue and ShowWeekNumbers are only stored. No calendar
		/// drops down and dates out of range are not rejected; input is just converted to DateTime
		/// by TextEdit.
		/// </summary>
		public static readonly DependencyProperty AllowNullInputProperty = DependencyProperty.Register(nameof(AllowNullInput), typeof(bool), typeof(DateEdit));
		public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(nameof(MaxValue), typeof(DateTime?), typeof(DateEdit));
		public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(nameof(MinValue), typeof(DateTime?), typeof(DateEdit));
		public static readonly DependencyProperty ShowWeekNumbersProperty = DependencyProperty.Register(nameof(ShowWeekNumbers), typeof(bool), typeof(DateEdit));
		public bool AllowNullInput { get => (bool)GetValue(AllowNullInputProperty); set => SetValue(AllowNullInputProperty, value); }
		public DateTime? MaxValue { get => (DateTime?)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
		public DateTime? MinValue { get => (DateTime?)GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }
		public bool ShowWeekNumbers { get => (bool)GetValue(ShowWeekNumbersProperty); set => SetValue(ShowWeekNumbersProperty, value); }
		public DateEdit() { EditValueType = typeof(DateTime); }
	}

	// An editable ComboBox: EditValue is the picked item (its ValueMember value where set) or the typed text, both ways.
	public class ComboBoxEdit : ComboBox, IBaseEdit
	{
		public static readonly DependencyProperty EditValueProperty = BaseEdit.EditValueProperty.AddOwner(typeof(ComboBoxEdit),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ComboBoxEdit)d).OnEditValueChanged(e), (d, v) => EditEvents.Coerce((UIElement)d, ((ComboBoxEdit)d).EditValue, v)));
		public static readonly DependencyProperty DisplayMemberProperty = DependencyProperty.Register(nameof(DisplayMember), typeof(string), typeof(ComboBoxEdit),
			new PropertyMetadata(null, (d, e) => ((ComboBoxEdit)d).DisplayMemberPath = (string)e.NewValue));
		public static readonly DependencyProperty ValueMemberProperty = DependencyProperty.Register(nameof(ValueMember), typeof(string), typeof(ComboBoxEdit),
			new PropertyMetadata(null, (d, e) => ((ComboBoxEdit)d).SelectedValuePath = (string)e.NewValue));
		/// <summary>
		/// NullText is only stored; an empty combo box shows no null text.
		/// </summary>
		public static readonly DependencyProperty NullTextProperty = DependencyProperty.Register(nameof(NullText), typeof(string), typeof(ComboBoxEdit));

		bool m_syncing;
		static ComboBoxEdit() { TextProperty.OverrideMetadata(typeof(ComboBoxEdit), new FrameworkPropertyMetadata((d, e) => ((ComboBoxEdit)d).OnTextChanged())); }
		public ComboBoxEdit() { IsEditable = true; }

		public object EditValue { get => GetValue(EditValueProperty); set => SetValue(EditValueProperty, value); }
		public string DisplayMember { get => (string)GetValue(DisplayMemberProperty); set => SetValue(DisplayMemberProperty, value); }
		public string ValueMember { get => (string)GetValue(ValueMemberProperty); set => SetValue(ValueMemberProperty, value); }
		public string NullText { get => (string)GetValue(NullTextProperty); set => SetValue(NullTextProperty, value); }
		public string DisplayText => Text;
		public void RefreshData() => GetBindingExpression(ItemsSourceProperty)?.UpdateTarget();

		public event EditValueChangedEventHandler EditValueChanged { add => AddHandler(EditEvents.EditValueChanged, value); remove => RemoveHandler(EditEvents.EditValueChanged, value); }
		public event EditValueChangingEventHandler EditValueChanging { add => AddHandler(EditEvents.EditValueChanging, value); remove => RemoveHandler(EditEvents.EditValueChanging, value); }
		public event ValidationEventHandler Validate { add => AddHandler(EditEvents.Validate, value); remove => RemoveHandler(EditEvents.Validate, value); }

		void OnEditValueChanged(DependencyPropertyChangedEventArgs e)
		{
			ShowEditValue();
			RaiseEvent(new EditValueChangedEventArgs(EditEvents.EditValueChanged, this, e.OldValue, e.NewValue));
		}
		// The item (or text) for EditValue.
		void ShowEditValue()
		{
			if (m_syncing) return;
			m_syncing = true;
			try
			{
				if (!string.IsNullOrEmpty(ValueMember)) SelectedValue = EditValue;
				else SelectedItem = Items.Contains(EditValue) ? EditValue : null;
				if (SelectedItem == null) Text = Convert.ToString(EditValue);
			}
			finally { m_syncing = false; }
		}
		void Take(object value)
		{
			if (m_syncing) return;
			m_syncing = true;
			try { EditValue = value; }
			finally { m_syncing = false; }
		}
		protected override void OnSelectionChanged(SelectionChangedEventArgs e)
		{
			base.OnSelectionChanged(e);
			if (SelectedItem != null) Take(string.IsNullOrEmpty(ValueMember) ? SelectedItem : SelectedValue);
		}
		void OnTextChanged() { if (SelectedItem == null) Take(string.IsNullOrEmpty(Text) ? null : Text); }
		protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			base.OnItemsChanged(e);
			if (EditValue != null) ShowEditValue();
		}
	}

	public class CheckEdit : CheckBox, IBaseEdit
	{
		/// <summary>
		/// EditValue here is a plain property over IsChecked, not a dependency property, so it
		/// cannot be a binding target and it raises no EditValueChanged, unlike the library's
		/// CheckEdit. Any value that is not a bool sets IsChecked to null.
		/// </summary>
		public object EditValue { get => IsChecked; set => IsChecked = value as bool?; }
	}

	public class CustomComboBoxItem
	{
		public object DisplayValue { get; set; }
		public object EditValue { get; set; }
		public override string ToString() => Convert.ToString(DisplayValue);
	}

	public class ColorCollection : ReadOnlyCollection<Color>
	{
		public ColorCollection(IEnumerable<Color> colors) : base(new List<Color>(colors)) { }
	}

	public static class PredefinedColorCollections
	{
		public static ColorCollection Standard { get; } = new ColorCollection(new[] { Colors.DarkRed, Colors.Red, Colors.Orange, Colors.Yellow, Colors.LightGreen, Colors.Green, Colors.LightBlue, Colors.Blue, Colors.DarkBlue, Colors.Purple });
	}

	public abstract class ColorPalette
	{
		protected ColorPalette(string name, IEnumerable<Color> colors) { Name = name; Colors = new ColorCollection(colors); }
		public string Name { get; }
		public ColorCollection Colors { get; }
		/// <summary>
		/// No shades are generated; the palette holds just the given colors, where the library
		/// builds a gradient from them.
		/// </summary>
		public static ColorPalette CreateGradientPalette(string name, ColorCollection colors) => new CustomPalette(name, colors);
	}

	public class CustomPalette : ColorPalette
	{
		public CustomPalette(string name, IEnumerable<Color> colors) : base(name, colors) { }
	}

	public class PaletteCollection : ReadOnlyCollection<ColorPalette>
	{
		public PaletteCollection(string name, params ColorPalette[] palettes) : base(palettes) { Name = name; }
		public string Name { get; }
	}
}

namespace DevExpress.Xpf.Editors.Settings
{
	public class BaseEditSettings : DependencyObject
	{
		/// <summary>
		/// Empty here, so AssignToEdit copies no settings to the editor, unlike the library's
		/// editor settings.
		/// </summary>
		protected virtual void AssignToEditCore(IBaseEdit edit) { }
		public void AssignToEdit(IBaseEdit edit) => AssignToEditCore(edit);
	}
	public class TextEditSettings : BaseEditSettings { }
	public class SpinEditSettings : TextEditSettings
	{
		public SpinEditSettings() { }
	}
}

namespace DevExpress.Xpf.Editors.Internal
{
	internal static class NamespaceMarker { }
}
