// Stand-in for DevExpress.Xpf.Editors (+ .Settings): editors on plain WPF TextBox/CheckBox with EditValue and its events.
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

	public class PasswordBoxEdit : TextEdit { }

	public class SpinEdit : TextEdit
	{
		public static readonly DependencyProperty IsFloatValueProperty = DependencyProperty.Register(nameof(IsFloatValue), typeof(bool), typeof(SpinEdit), new PropertyMetadata(true));
		public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(nameof(MinValue), typeof(decimal?), typeof(SpinEdit));
		public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(nameof(MaxValue), typeof(decimal?), typeof(SpinEdit));
		public bool IsFloatValue { get => (bool)GetValue(IsFloatValueProperty); set => SetValue(IsFloatValueProperty, value); }
		public decimal? MinValue { get => (decimal?)GetValue(MinValueProperty); set => SetValue(MinValueProperty, value); }
		public decimal? MaxValue { get => (decimal?)GetValue(MaxValueProperty); set => SetValue(MaxValueProperty, value); }
		public decimal Value { get => EditValue == null ? 0m : Convert.ToDecimal(EditValue); set => EditValue = value; }
	}

	public class DateEdit : TextEdit
	{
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

	public class ComboBoxEdit : TextEdit
	{
		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(ComboBoxEdit));
		public System.Collections.IEnumerable ItemsSource { get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
		public void RefreshData() => GetBindingExpression(ItemsSourceProperty)?.UpdateTarget();
	}

	public class CheckEdit : CheckBox, IBaseEdit
	{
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
