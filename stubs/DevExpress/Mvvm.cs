// Stand-in for DevExpress.Mvvm (DevExpress MVVM framework): working property storage, commands and services, free of WPF types.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DevExpress.Mvvm
{
	public abstract class BindableBase : INotifyPropertyChanged
	{
		readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
		public event PropertyChangedEventHandler PropertyChanged;

		protected static string GetPropertyName<T>(Expression<Func<T>> expression)
		{
			var body = expression.Body is UnaryExpression u ? u.Operand : expression.Body;
			return (body as MemberExpression)?.Member.Name ?? throw new ArgumentException("Not a property expression", nameof(expression));
		}

		protected T GetValue<T>([CallerMemberName] string propertyName = null)
		{
			lock (m_values)
				return m_values.TryGetValue(propertyName, out var v) && v is T t ? t : default;
		}
		protected T GetValue<T>(Expression<Func<T>> expression) => GetValue<T>(GetPropertyName(expression));

		protected bool SetValue<T>(T value, [CallerMemberName] string propertyName = null) => SetValue(value, (Action)null, propertyName);
		protected bool SetValue<T>(T value, Action changedCallback, [CallerMemberName] string propertyName = null)
		{
			lock (m_values)
			{
				if (m_values.TryGetValue(propertyName, out var old) ? EqualityComparer<T>.Default.Equals((T)old, value) : EqualityComparer<T>.Default.Equals(default, value))
					return false;
				m_values[propertyName] = value;
			}
			RaisePropertyChanged(propertyName);
			changedCallback?.Invoke();
			return true;
		}
		protected bool SetValue<T>(T value, Expression<Func<T>> expression) => SetValue(value, (Action)null, GetPropertyName(expression));
		protected bool SetValue<T>(T value, Action changedCallback, Expression<Func<T>> expression) => SetValue(value, changedCallback, GetPropertyName(expression));

		protected T GetProperty<T>(Expression<Func<T>> expression) => GetValue<T>(GetPropertyName(expression));
		protected bool SetProperty<T>(Expression<Func<T>> expression, T value) => SetValue(value, (Action)null, GetPropertyName(expression));
		protected bool SetProperty<T>(Expression<Func<T>> expression, T value, Action changedCallback) => SetValue(value, changedCallback, GetPropertyName(expression));
		protected bool SetProperty<T>(ref T storage, T value, Expression<Func<T>> expression)
		{
			if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
			storage = value;
			RaisePropertyChanged(GetPropertyName(expression));
			return true;
		}

		protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		protected void RaisePropertyChanged<T>(Expression<Func<T>> expression) => RaisePropertyChanged(GetPropertyName(expression));
		protected void RaisePropertiesChanged<T>(Expression<Func<T>> expression) => RaisePropertyChanged(GetPropertyName(expression));
		protected void RaisePropertiesChanged(params string[] propertyNames)
		{
			if (propertyNames == null || propertyNames.Length == 0)
				RaisePropertyChanged(string.Empty);
			else
				foreach (var n in propertyNames)
					RaisePropertyChanged(n);
		}
	}

	public interface IServiceContainer
	{
		void RegisterService(object service, bool yieldToParent = false);
		void UnregisterService(object service);
		T GetService<T>() where T : class;
		void Clear();
	}

	public interface ISupportServices
	{
		IServiceContainer ServiceContainer { get; }
	}

	public class ServiceContainer : IServiceContainer
	{
		readonly List<object> m_services = new List<object>();
		/// <summary>
		/// yieldToParent is ignored here because this stub has no parent containers; in DevExpress
		/// the flag lets a service of the same type registered in a parent view model's container
		/// be found ahead of this one.
		/// </summary>
		public void RegisterService(object service, bool yieldToParent = false) { lock (m_services) { m_services.Remove(service); m_services.Add(service); } }
		public void UnregisterService(object service) { lock (m_services) m_services.Remove(service); }
		public T GetService<T>() where T : class { lock (m_services) return m_services.OfType<T>().LastOrDefault(); }
		public void Clear() { lock (m_services) m_services.Clear(); }
	}

	// Also exposes "<Method>Command" properties for [Command] methods to bindings, as the original does.
	public abstract class ViewModelBase : BindableBase, ISupportServices, ICustomTypeDescriptor
	{
		IServiceContainer m_serviceContainer;
		readonly Dictionary<string, ICommand> m_commands = new Dictionary<string, ICommand>();

		protected ViewModelBase() { }

		public IServiceContainer ServiceContainer => m_serviceContainer ??= new ServiceContainer();
		protected virtual T GetService<T>() where T : class => ServiceContainer.GetService<T>();

		internal ICommand GetCommand(MethodInfo m, DataAnnotations.CommandAttribute attr)
		{
			lock (m_commands)
			{
				if (m_commands.TryGetValue(m.Name, out var c)) return c;
				var canName = attr.CanExecuteMethodName ?? "Can" + m.Name;
				var can = GetType().GetMethod(canName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				Func<MethodInfo, object, object[]> args = (mi, p) => mi.GetParameters() is var ps && ps.Length == 1 ? new[] { DelegateCommand<object>.ConvertParameter(p, ps[0].ParameterType) } : new object[0];
				// Each [Command] method becomes a plain DelegateCommand that is invoked
				// synchronously, so a Task the method returns is not awaited; DevExpress builds an
				// AsyncCommand for Task-returning methods instead.
				c = new DelegateCommand<object>(p => m.Invoke(this, args(m, p)), can == null ? (Func<object, bool>)null : p => (bool)can.Invoke(this, args(can, p)));
				m_commands[m.Name] = c;
				return c;
			}
		}

		PropertyDescriptorCollection GetProps(Attribute[] attributes)
		{
			var props = TypeDescriptor.GetProperties(this, attributes, true).Cast<PropertyDescriptor>().ToList();
			foreach (var m in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
			{
				var attr = m.GetCustomAttribute<DataAnnotations.CommandAttribute>();
				if (attr == null || m.GetParameters().Length > 1) continue;
				var name = (m.Name.EndsWith("Async") ? m.Name.Substring(0, m.Name.Length - 5) : m.Name) + "Command";
				if (props.All(p => p.Name != name))
					props.Add(new CommandPropertyDescriptor(name, m, attr));
			}
			return new PropertyDescriptorCollection(props.ToArray());
		}

		sealed class CommandPropertyDescriptor : PropertyDescriptor
		{
			readonly MethodInfo m_method; readonly DataAnnotations.CommandAttribute m_attr;
			public CommandPropertyDescriptor(string name, MethodInfo method, DataAnnotations.CommandAttribute attr) : base(name, null) { m_method = method; m_attr = attr; }
			public override Type ComponentType => m_method.DeclaringType;
			public override bool IsReadOnly => true;
			public override Type PropertyType => typeof(ICommand);
			public override bool CanResetValue(object component) => false;
			public override object GetValue(object component) => ((ViewModelBase)component).GetCommand(m_method, m_attr);
			public override void ResetValue(object component) { }
			public override void SetValue(object component, object value) { }
			public override bool ShouldSerializeValue(object component) => false;
		}

		AttributeCollection ICustomTypeDescriptor.GetAttributes() => TypeDescriptor.GetAttributes(this, true);
		string ICustomTypeDescriptor.GetClassName() => TypeDescriptor.GetClassName(this, true);
		string ICustomTypeDescriptor.GetComponentName() => TypeDescriptor.GetComponentName(this, true);
		TypeConverter ICustomTypeDescriptor.GetConverter() => TypeDescriptor.GetConverter(this, true);
		EventDescriptor ICustomTypeDescriptor.GetDefaultEvent() => TypeDescriptor.GetDefaultEvent(this, true);
		PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty() => TypeDescriptor.GetDefaultProperty(this, true);
		object ICustomTypeDescriptor.GetEditor(Type editorBaseType) => TypeDescriptor.GetEditor(this, editorBaseType, true);
		EventDescriptorCollection ICustomTypeDescriptor.GetEvents() => TypeDescriptor.GetEvents(this, true);
		EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes) => TypeDescriptor.GetEvents(this, attributes, true);
		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties() => GetProps(null);
		PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes) => GetProps(attributes);
		object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd) => this;
	}

	public interface IDelegateCommand : ICommand
	{
		void RaiseCanExecuteChanged();
	}

	public interface ICommand<T> : ICommand
	{
		void Execute(T param);
		bool CanExecute(T param);
	}

	public class DelegateCommand<T> : IDelegateCommand, ICommand<T>
	{
		// Like the original, CanExecute is re-queried on WPF's CommandManager.RequerySuggested when WPF is loaded (looked up at run time).
		static readonly EventInfo s_requerySuggested = Type.GetType("System.Windows.Input.CommandManager, PresentationCore, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35", false)?.GetEvent("RequerySuggested");
		readonly Action<T> m_execute;
		readonly Func<T, bool> m_canExecute;
		readonly List<EventHandler> m_handlers = new List<EventHandler>();
		public event EventHandler CanExecuteChanged
		{
			add { lock (m_handlers) m_handlers.Add(value); s_requerySuggested?.AddEventHandler(null, value); }
			remove { lock (m_handlers) m_handlers.Remove(value); s_requerySuggested?.RemoveEventHandler(null, value); }
		}

		public DelegateCommand(Action<T> executeMethod) : this(executeMethod, null) { }
		public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
		{
			m_execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
			m_canExecute = canExecuteMethod;
		}

		public bool CanExecute(T param) => m_canExecute == null || m_canExecute(param);
		public void Execute(T param)
		{
			if (CanExecute(param))
				m_execute(param);
		}
		public void RaiseCanExecuteChanged()
		{
			EventHandler[] handlers;
			lock (m_handlers) handlers = m_handlers.ToArray();
			foreach (var h in handlers) h(this, EventArgs.Empty);
		}

		internal static object ConvertParameter(object parameter, Type type)
		{
			if (parameter == null || type.IsInstanceOfType(parameter)) return parameter;
			var t = Nullable.GetUnderlyingType(type) ?? type;
			return t.IsEnum ? Enum.Parse(t, parameter.ToString()) : System.Convert.ChangeType(parameter, t, System.Globalization.CultureInfo.InvariantCulture);
		}
		static T Convert(object parameter) => parameter == null ? default : (T)ConvertParameter(parameter, typeof(T));
		bool ICommand.CanExecute(object parameter) => CanExecute(Convert(parameter));
		void ICommand.Execute(object parameter) => Execute(Convert(parameter));
	}

	public class DelegateCommand : DelegateCommand<object>
	{
		public DelegateCommand(Action executeMethod) : this(executeMethod, null) { }
		/// <summary>
		/// useCommandManager is ignored, so CanExecuteChanged still follows
		/// CommandManager.RequerySuggested whenever WPF is loaded; in DevExpress, passing false
		/// keeps the command off the CommandManager.
		/// </summary>
		public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod, bool? useCommandManager) : this(executeMethod, canExecuteMethod) { }
		public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
			: base(p => executeMethod(), canExecuteMethod == null ? (Func<object, bool>)null : p => canExecuteMethod())
		{
			if (executeMethod == null) throw new ArgumentNullException(nameof(executeMethod));
		}
	}

	public enum MessageResult { None, OK, Cancel, Yes, No }
	public enum MessageButton { OK, OKCancel, YesNoCancel, YesNo }
	public enum MessageIcon { None, Error, Question, Warning, Information }
	public enum NotificationResult { Activated, UserCanceled, TimedOut, ApplicationHidden, Dropped }
	public enum NotificationPosition { BottomRight, TopRight }

	public interface INotification
	{
		Task<NotificationResult> ShowAsync();
		void Hide();
	}
}

namespace DevExpress.Mvvm.DataAnnotations
{
	[AttributeUsage(AttributeTargets.Method)]
	public class CommandAttribute : Attribute
	{
		public string CanExecuteMethodName { get; set; }
	}
}

namespace DevExpress.Mvvm.POCO
{
	internal static class NamespaceMarker { }
}

namespace DevExpress.Mvvm.Native
{
	internal static class NamespaceMarker { }
}
