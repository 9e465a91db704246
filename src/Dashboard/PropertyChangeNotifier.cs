/*
 * Watches one dependency property of another object and raises ValueChanged when its value
 * changes. The constructor binds this object's own Value property one way to the watched property,
 * so WPF copies each new value in, and OnValuePropertyChanged forwards that change to
 * OnValueChanged, which raises the event. The source is also held weakly for PropertySource, and
 * Dispose detaches handlers and the binding.
 */
namespace TorroNix.Dashboard
{
    using System;
    using System.Threading;
    using System.Windows;
    using System.Windows.Data;
    using MelnoTec.Common;

    public class PropertyChangeNotifier : DependencyObject
    {
        /// <summary>
        /// Value has a null default, so the callback fires once the binding first delivers a
        /// non-null source value.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(al.atn(-1783939449), typeof(object), typeof(PropertyChangeNotifier), new FrameworkPropertyMetadata((object)null, new PropertyChangedCallback(OnValuePropertyChanged)));
        private WeakReference _propertySource;
        private EventHandler _valueChanged;

        public PropertyChangeNotifier(DependencyObject propertySource, DependencyProperty property)
        {
            if (propertySource == null)
            {
                throw new ArgumentNullException(al.atn(-1783902157));
            }

            if (property == null)
            {
                throw new ArgumentNullException(al.atn(-1783902204));
            }

            _propertySource = new WeakReference(propertySource);
            Binding binding = new Binding();
            binding.Path = new PropertyPath(property);
            binding.Mode = BindingMode.OneWay;
            binding.Source = propertySource;
            // Applying the binding here can already fire the callback before any handler is
            // attached, so the initial value is not reported through ValueChanged.
            BindingOperations.SetBinding(this, ValueProperty, binding);
        }

        public event EventHandler ValueChanged
        {
            add
            {
                // Lock-free add: the combined delegate is stored only if the field still holds the
                // delegate that was read; if another thread changed it meanwhile, the loop retries
                // with the newer value.
                EventHandler comparand = _valueChanged;
                EventHandler handler2;
                do
                {
                    handler2 = comparand;
                    EventHandler handler3 = (EventHandler)Delegate.Combine(handler2, value);
                    comparand = Interlocked.CompareExchange<EventHandler>(ref _valueChanged, handler3, handler2);
                }
                while ((object)comparand != handler2);
            }

            remove
            {
                EventHandler comparand = _valueChanged;
                EventHandler handler2;
                do
                {
                    handler2 = comparand;
                    EventHandler handler3 = (EventHandler)Delegate.Remove(handler2, value);
                    comparand = Interlocked.CompareExchange<EventHandler>(ref _valueChanged, handler3, handler2);
                }
                while ((object)comparand != handler2);
            }
        }

        public object Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public DependencyObject PropertySource
        {
            get
            {
                // Returns null once the source has been garbage collected.
                if (_propertySource == null || !_propertySource.IsAlive)
                {
                    return null;
                }

                return (DependencyObject)_propertySource.Target;
            }
        }

        private static void OnValuePropertyChanged(DependencyObject a, DependencyPropertyChangedEventArgs b)
        {
            ((PropertyChangeNotifier)a).OnValueChanged(b);
        }

        protected virtual void OnValueChanged(DependencyPropertyChangedEventArgs e)
        {
            if (_valueChanged != null)
            {
                _valueChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The class does not implement IDisposable, so callers must call this directly; it drops
        /// every handler and stops the binding from updating Value.
        /// </summary>
        public void Dispose()
        {
            _valueChanged = null;
            BindingOperations.ClearBinding(this, ValueProperty);
        }
    }
}
