// Stand-in for DevExpress.Mvvm.UI (+ .Interactivity, .Native, DevExpress.Mvvm.Xpf): behaviors and services on plain WPF.
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DevExpress.Mvvm.UI.Interactivity
{
	public abstract class Behavior : Freezable
	{
		public DependencyObject AssociatedObject { get; private set; }
		public void Attach(DependencyObject obj)
		{
			if (AssociatedObject == obj) return;
			AssociatedObject = obj;
			OnAttached();
		}
		public void Detach()
		{
			OnDetaching();
			AssociatedObject = null;
		}
		protected virtual void OnAttached() { }
		protected virtual void OnDetaching() { }
		protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
	}

	public abstract class Behavior<T> : Behavior where T : DependencyObject
	{
		public new T AssociatedObject => (T)base.AssociatedObject;
	}

	// A freezable collection, as in the original, so behaviors bind against the associated element's DataContext.
	public class BehaviorCollection : FreezableCollection<Behavior>
	{
		protected override Freezable CreateInstanceCore() => new BehaviorCollection();
	}

	public static class Interaction
	{
		public static readonly DependencyProperty BehaviorsProperty =
			DependencyProperty.RegisterAttached("BehaviorsInternal", typeof(BehaviorCollection), typeof(Interaction), new PropertyMetadata(null));

		public static BehaviorCollection GetBehaviors(DependencyObject d)
		{
			if (d.GetValue(BehaviorsProperty) is BehaviorCollection c) return c;
			c = new BehaviorCollection();
			((INotifyCollectionChanged)c).CollectionChanged += (s, e) =>
			{
				if (e.OldItems != null) foreach (Behavior b in e.OldItems) b.Detach();
				if (e.NewItems != null) foreach (Behavior b in e.NewItems) b.Attach(d);
			};
			d.SetValue(BehaviorsProperty, c);
			return c;
		}
	}
}

namespace DevExpress.Mvvm.UI
{
	using DevExpress.Mvvm.UI.Interactivity;

	// Registers itself in the ServiceContainer of the associated element's view model, like the original.
	public abstract class ServiceBase : Behavior<FrameworkElement>
	{
		protected override void OnAttached()
		{
			base.OnAttached();
			AssociatedObject.DataContextChanged += OnDataContextChanged;
			Register(AssociatedObject.DataContext);
		}
		protected override void OnDetaching()
		{
			AssociatedObject.DataContextChanged -= OnDataContextChanged;
			(AssociatedObject.DataContext as ISupportServices)?.ServiceContainer.UnregisterService(this);
			base.OnDetaching();
		}
		void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			(e.OldValue as ISupportServices)?.ServiceContainer.UnregisterService(this);
			Register(e.NewValue);
		}
		void Register(object dataContext) => (dataContext as ISupportServices)?.ServiceContainer.RegisterService(this);
	}

	// Runs Command each time the associated object raises EventName, with the event's args when PassEventArgsToCommand, else with CommandParameter.
	public class EventToCommand : Behavior
	{
		public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(EventToCommand));
		public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(EventToCommand));
		public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
		public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
		public string EventName { get; set; } = "Loaded";
		public bool PassEventArgsToCommand { get; set; }

		EventInfo m_event;
		Delegate m_handler;
		protected override void OnAttached()
		{
			base.OnAttached();
			m_event = AssociatedObject.GetType().GetEvent(EventName);
			m_handler = Delegate.CreateDelegate(m_event.EventHandlerType, this, typeof(EventToCommand).GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic));
			m_event.AddEventHandler(AssociatedObject, m_handler);
		}
		protected override void OnDetaching()
		{
			m_event.RemoveEventHandler(AssociatedObject, m_handler);
			base.OnDetaching();
		}
		void OnEvent(object sender, EventArgs e)
		{
			var parameter = PassEventArgsToCommand ? e : CommandParameter;
			if (Command?.CanExecute(parameter) == true) Command.Execute(parameter);
		}
	}

	// A custom notification is a small topmost window in a corner of the work area showing the view model with CustomNotificationTemplate
	// (in a ToastContentControl styled with CustomNotificationStyle); it closes when hidden or when its duration runs out.
	public class NotificationService : ServiceBase
	{
		/// <summary>
		/// This stub never reads the flag and always shows its own window. DevExpress uses Windows
		/// native toast notifications when the flag is set and they are available.
		/// </summary>
		public bool UseWin8NotificationsIfAvailable { get; set; }
		public NotificationPosition CustomNotificationPosition { get; set; }
		public DataTemplate CustomNotificationTemplate { get; set; }
		public Style CustomNotificationStyle { get; set; }
		/// <summary>
		/// This stub does not apply the limit: every notification opens its own window, however
		/// many are already visible. DevExpress shows no more than this many at a time.
		/// </summary>
		public int CustomNotificationVisibleMaxCount { get; set; } = 3;
		public TimeSpan CustomNotificationDuration { get; set; } = TimeSpan.FromSeconds(6);

		public INotification CreateCustomNotification(object viewModel) => new CustomNotification(this, viewModel);

		sealed class CustomNotification : INotification
		{
			readonly NotificationService m_owner;
			readonly TaskCompletionSource<NotificationResult> m_result = new TaskCompletionSource<NotificationResult>();
			DispatcherTimer m_timer;
			Window m_window;
			public object ViewModel { get; }
			public CustomNotification(NotificationService owner, object viewModel) { m_owner = owner; ViewModel = viewModel; }
			public Task<NotificationResult> ShowAsync()
			{
				var content = new Native.ToastContentControl { Content = ViewModel, ContentTemplate = m_owner.CustomNotificationTemplate };
				if (m_owner.CustomNotificationStyle != null) content.Style = m_owner.CustomNotificationStyle;
				m_window = new Window
				{
					Content = content, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight,
					Topmost = true, ShowInTaskbar = false, ShowActivated = false, Left = SystemParameters.WorkArea.Right, Top = SystemParameters.WorkArea.Bottom,
				};
				m_window.Loaded += (s, e) =>
				{
					var area = SystemParameters.WorkArea;
					m_window.Left = area.Right - m_window.ActualWidth;
					m_window.Top = m_owner.CustomNotificationPosition == NotificationPosition.TopRight ? area.Top : area.Bottom - m_window.ActualHeight;
				};
				m_window.Closed += (s, e) => { m_window = null; Finish(NotificationResult.UserCanceled); };
				m_timer = new DispatcherTimer(m_owner.CustomNotificationDuration, DispatcherPriority.Normal, (s, e) => Finish(NotificationResult.TimedOut), m_owner.Dispatcher);
				m_timer.Start();
				m_window.Show();
				return m_result.Task;
			}
			public void Hide() => Finish(NotificationResult.ApplicationHidden);
			void Finish(NotificationResult result)
			{
				m_timer?.Stop();
				if (!m_result.TrySetResult(result)) return;
				m_window?.Close();
			}
		}
	}
}

namespace DevExpress.Mvvm.UI.Native
{
	public class ToastContentControl : ContentControl { }
}

namespace DevExpress.Mvvm.Xpf
{
	public class RowClickArgs
	{
		public RowClickArgs(object item) { Item = item; }
		public object Item { get; }
	}
}
