/*
 * View models for a tab that hosts an application window, and for toolbar buttons. Assigning
 * AppWindowTabModel.Window works out the window's connection from the first segment of its AddonId
 * and may track the window as favorite-capable. It then puts the window's control into an
 * AdornerDecorator loaded from a data template and notifies bindings. Favorite state and highlight
 * color are read on demand from WindowManager and BackgroundImageManager. Weak subscriptions to
 * highlight changes and to the favorite window's PropertyChanged trigger refreshes. ButtonModel
 * holds bindable button state and can wrap actions in a command that logs exceptions instead of
 * throwing them.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace TorroNix.HomeView.Models
{
    //---------------------------------------------------------------------------------------------

    internal class AppWindowTabModel : DevExpress.Mvvm.ViewModelBase, ITabModel
    {
        private IAppWindow m_window;
        /// <summary>
        /// Non-null only after InitFavoriteWindow accepted the current window; it is also the
        /// source of the weak PropertyChanged subscription.
        /// </summary>
        private IFavoriteAppWindow m_favWnd;
        /// <summary>
        /// Connection named by the first AddonId segment; null when the window has no AddonId or
        /// uses NoConnectionPlugin.
        /// </summary>
        private SystemConnection m_connection;
        /// <summary>
        /// Plugin name found on m_connection by full AddonId; stays null for NoConnectionPlugin or
        /// single-segment ids.
        /// </summary>
        private string m_favPluginName;
        private List<Task> m_initTasks = new List<Task>();
        /// <summary>
        /// Element captured by SaveFocus and cleared again by RestoreFocus.
        /// </summary>
        private IInputElement m_focusedWpfControl;

        //-----------------------------------------------------------------------------------------

        public AppWindowTabModel() : base()
        {
            // A null source subscribes to the static HighlightChanged event, and the weak manager
            // does not keep this tab alive through it.
            System.Windows.WeakEventManager<BackgroundImageManager, DataEventArgs<SystemConnection>>
                .AddHandler(null, nameof(BackgroundImageManager.HighlightChanged), HighlightChanged);

            var t = new Views.TabTemplates();
            // The as cast yields null if the template root is not an AdornerDecorator, which is
            // why the Window setter checks Template.
            this.Template = ((DataTemplate)t["AppWindowTabTemplate"]).LoadContent() as AdornerDecorator;
            this.TabParentWindow = new TabParentWindow(this);
        }

        //-----------------------------------------------------------------------------------------

        public TabParentWindow TabParentWindow { get; }

        //-----------------------------------------------------------------------------------------

        public string Title
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        //-----------------------------------------------------------------------------------------

        public string IconName
        {
            // An unset icon falls back to DefaultIconName, so it follows the window's Type.
            get => GetValue<string>() ?? DefaultIconName;
            set => SetValue(value);
        }

        //-----------------------------------------------------------------------------------------

        public string DefaultIconName
        {
            // Maps the window type to a tab icon name, e.g. Type "IndexView" gives "IndexViewTab";
            // any other type, including null when no window is set, gives "FileViewTab".
            get => Type switch
            {
                nameof(HomeViewType.HomeView) => nameof(HomeViewTab.HomeViewTab),
                nameof(HomeViewType.IndexView) => nameof(HomeViewTab.IndexViewTab),
                nameof(HomeViewType.AnnotationView) => nameof(HomeViewTab.AnnotationViewTab),
                _ => nameof(HomeViewTab.FileViewTab)
            };
        }

        //-----------------------------------------------------------------------------------------

        public bool IsFixed
        {
            get { return false; }
        }

        //-----------------------------------------------------------------------------------------

        public AdornerDecorator Template { get; }

        //-----------------------------------------------------------------------------------------

        public IAppWindow Window
        {
            get { return m_window; }
            set
            {
                // Assigning the same window again is a no-op, so handlers are not re-added and no
                // notifications are raised.
                if (m_window != value)
                {
                    if (m_favWnd != null)
                    {
                        // Detaches from the previous favorite window before the fields are
                        // replaced; otherwise its changes would keep refreshing this tab.
                        System.Windows.WeakEventManager<System.ComponentModel.INotifyPropertyChanged, System.ComponentModel.PropertyChangedEventArgs>
                               .RemoveHandler(m_favWnd, nameof(System.ComponentModel.INotifyPropertyChanged.PropertyChanged), FavWndPropertyChanged);
                    }

                    m_window = value;

                    // Order matters: InitFavoriteWindow looks up the plugin name through the
                    // m_connection set by InitConnectionWindow.
                    InitConnectionWindow(value as IConnectionAppWindow);
                    InitFavoriteWindow(value as IFavoriteAppWindow);

                    if (Template != null)
                    {
                        // Placing the window's control in the decorator makes it the visible
                        // content of the tab.
                        Template.Child = value.Control;
                    }
                    else
                    {
                        Logging.WriteError("Template is null - ExecuteInitTasksAndSetWindow requires valid template");
                    }

                    // Derived values such as Id, Type, IconName, CanBeFavorite and IsFavorite all
                    // depend on the new window, so every property is announced.
                    RaisePropertiesChanged();
                }
            }
        }

        //-----------------------------------------------------------------------------------------

        private void InitConnectionWindow(IConnectionAppWindow fw)
        {
            // Reset first, so a window that is not a connection window, or has no AddonId, leaves
            // no stale connection behind.
            m_connection = null;

            if (fw == null)
                return;

            // AddonId is split on '/'; for "conn1/pluginX" the connection id is s[0] = "conn1". A
            // null AddonId gives s = null and no connection.
            string[] s = fw.AddonId?.Split('/');

            if (s == null || s.Length < 1)
                return;

            // NoConnectionPlugin as the first segment marks a window with no connection, so
            // m_connection stays null.
            if (s[0] != nameof(NoConnectionPlugin))
            {
                m_connection = ConnectionManager.ConnectionForId(s[0]);
            }
        }

        //-----------------------------------------------------------------------------------------

        private void InitFavoriteWindow(IFavoriteAppWindow fw)
        {
            // Cleared up front, so any early return leaves the tab not favorite-capable.
            m_favPluginName = null;
            m_favWnd = null;

            if (fw == null)
                return;

            string[] s = fw.AddonId?.Split('/');

            if (s == null || s.Length < 1)
                return;

            // With a connection id and a plugin segment, the window is accepted only if the
            // connection has a plugin whose Id equals the whole AddonId. If the connection is null
            // or no plugin matches, the method returns here. Single-segment ids and
            // NoConnectionPlugin ids skip this lookup and are accepted with a null plugin name.
            if (s[0] != nameof(NoConnectionPlugin) && s.Length > 1)
            {
                m_favPluginName = m_connection?.Plugins.FirstOrDefault(a => a.Id == fw.AddonId)?.Name;
                if (m_favPluginName == null)
                    return;
            }

            m_favWnd = fw;
            // A weak subscription lets the favorite window's property changes refresh this tab
            // without the window keeping the tab alive.
            System.Windows.WeakEventManager<System.ComponentModel.INotifyPropertyChanged, System.ComponentModel.PropertyChangedEventArgs>
                .AddHandler(m_favWnd, nameof(System.ComponentModel.INotifyPropertyChanged.PropertyChanged), FavWndPropertyChanged);
        }

        //-----------------------------------------------------------------------------------------

        private void FavWndPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any change on the favorite window, such as its RestoreId, re-raises all properties
            // so CanBeFavorite and IsFavorite are evaluated again.
            RaisePropertiesChanged();
        }

        //-----------------------------------------------------------------------------------------

        public string Id
        {
            // Null while no window is assigned; the same holds for Type.
            get { return Window?.Id; }
        }

        //-----------------------------------------------------------------------------------------

        public string Type
        {
            get { return Window?.Type; }
        }

        //-----------------------------------------------------------------------------------------

        public Task<bool> Close()
        {
            // CloseInt decides whether the tab may close; false leaves the control attached.
            bool b = TabParentWindow.CloseInt();

            if (b)
            {
                // The control is detached on the Template's dispatcher thread. Invoke is
                // synchronous, so it is gone before the result is returned.
                if (Template?.Child != null)
                    Template.Dispatcher.Invoke(() => Template.Child = null);
            }

            // Closing completes synchronously, so an already finished task is returned.
            return Task.FromResult(b);
        }

        //-----------------------------------------------------------------------------------------

        public void RegisterTask(Task t)
        {
            m_initTasks.Add(t);
        }

        //-----------------------------------------------------------------------------------------

        public bool CanBeFavorite
        {
            get
            {
                // True only for a tracked favorite window that has a RestoreId, when there is
                // either no connection or a connection with AutoConnect set.
                return
                    m_favWnd != null
                    && !string.IsNullOrEmpty(m_favWnd.RestoreId)
                    && (m_connection == null || m_connection.AutoConnect);
            }
        }

        //-----------------------------------------------------------------------------------------

        public bool IsFavorite
        {
            get
            {
                // Asked of WindowManager on every read, keyed by connection, plugin name and
                // RestoreId; nothing is cached here.
                return m_favWnd == null ? false : WindowManager.Instance.IsFavorite(m_connection, m_favPluginName, m_favWnd.RestoreId);
            }
            set
            {
                if (m_favWnd == null)
                    return;

                // Stores the current Title and RestoreParameters together with the flag, then
                // notifies so bindings read the state back from WindowManager.
                WindowManager.Instance.SetFavorite(m_connection, m_favPluginName, Title, m_favWnd.RestoreId, m_favWnd.RestoreParameters, value);
                RaisePropertyChanged(() => IsFavorite);
            }
        }

        public bool HasHighlight
        {
            get
            {
                if (m_connection != null)
                {
                    // A tab is highlighted when the manager returns a non-null color for its
                    // connection; tabs without a connection never are.
                    return (BackgroundImageManager.GetConnectionHighlight(m_connection) != null);
                }
                return false;
            }
        }

        public Color HighlightColor
        {
            get
            {
                if (HasHighlight)
                {
                    // Looked up a second time; Value is read only after HasHighlight saw a
                    // non-null result. Without a highlight the color is white.
                    return BackgroundImageManager.GetConnectionHighlight(m_connection).Value;
                }
                else
                    return Colors.White;
            }
        }

        //-----------------------------------------------------------------------------------------
        public void SaveFocus()
        {
            // May store null if nothing has keyboard focus, in which case RestoreFocus does
            // nothing.
            m_focusedWpfControl = Keyboard.FocusedElement;
        }

        public void RestoreFocus()
        {
            if (m_focusedWpfControl != null)
            {
                m_focusedWpfControl.Focus();
                // Cleared after one restore, so a later RestoreFocus without a new SaveFocus does
                // nothing.
                m_focusedWpfControl = null;
            }
        }

        //-----------------------------------------------------------------------------------------

        private void HighlightChanged(object sender, DataEventArgs<SystemConnection> e)
        {
            // Raised for a highlight change on any connection, not only this tab's, so every tab
            // re-reads its own state.
            RaisePropertiesChanged(nameof(Window), nameof(HasHighlight));
        }

        public void OnWindowManagerClosing()
        {
        }

        public void OnActivated()
        {
            // Activation and deactivation are forwarded to the hosting TabParentWindow.
            TabParentWindow.OnActivated();
        }

        public void OnDeactivated()
        {
            TabParentWindow.OnDeactivated();
        }
    }
    //-----------------------------------------------------------------------------------------

    internal class BarButtonSeparator : DevExpress.Mvvm.ViewModelBase
    {
        public BarButtonSeparator()
        {
        }

    }

    //-----------------------------------------------------------------------------------------

    internal class ButtonModel : DevExpress.Mvvm.ViewModelBase
    {
        public ButtonModel() : base()
        {
            // New buttons start visible and enabled, with their menu placed below the button.
            IsVisible = true;
            IsEnabled = true;
            MenuPlacement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        }

        //-------------------------------------------------------------------------------------

        public string Text
        {
            get => GetProperty(() => Text);
            set
            {
                // ToolTip falls back to Text, so a change of Text must also notify ToolTip.
                if (SetProperty(() => Text, value))
                    RaisePropertiesChanged(nameof(ToolTip));
            }
        }

        //-------------------------------------------------------------------------------------

        public bool AlignRight
        {
            get => GetProperty(() => AlignRight);
            set => SetProperty(() => AlignRight, value);
        }

        //-------------------------------------------------------------------------------------

        public bool IsVisible
        {
            get => GetProperty(() => IsVisible);
            set => SetProperty(() => IsVisible, value);
        }

        //-------------------------------------------------------------------------------------

        public bool IsEnabled
        {
            get => GetProperty(() => IsEnabled);
            set => SetProperty(() => IsEnabled, value);
        }

        //-------------------------------------------------------------------------------------

        public string IconName
        {
            get => GetProperty(() => IconName);
            set => SetProperty(() => IconName, value);
        }

        //-------------------------------------------------------------------------------------

        public ImageSource Glyph
        {
            get => GetProperty(() => Glyph);
            set => SetProperty(() => Glyph, value);
        }

        //-------------------------------------------------------------------------------------

        public DevExpress.Mvvm.DelegateCommand Command
        {
            get => GetProperty(() => Command);
            set => SetProperty(() => Command, value);
        }
        public System.Windows.Controls.Primitives.PlacementMode MenuPlacement
        {
            get => GetProperty(() => MenuPlacement);
            set => SetProperty(() => MenuPlacement, value);
        }

        //-------------------------------------------------------------------------------------

        public System.Collections.ObjectModel.ObservableCollection<object> SubItems
        {
            get => GetProperty(() => SubItems);
            set => SetProperty(() => SubItems, value);
        }

        //-------------------------------------------------------------------------------------

        public string ToolTip
        {
            // An empty or unset tooltip shows Text; e.g. ToolTip "" with Text "Save" gives "Save".
            get => GetProperty(() => ToolTip) is string s && !string.IsNullOrEmpty(s) ? s : Text;
            set => SetProperty(() => ToolTip, value);
        }

        //-------------------------------------------------------------------------------------

        public void SetSafeCommand(IParentWindow parentWindow, Action execute, Func<bool> canExecute = null)
        {
            // Exceptions thrown by execute are logged and shown in an error box owned by
            // parentWindow. A null canExecute is passed as null, so the command counts as always
            // executable.
            Command = new DevExpress.Mvvm.DelegateCommand(
                () =>
                {
                    try
                    {
                        execute();
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteException(ex);
                        Message.ErrorBox(parentWindow, ex.Unwrap().Message);
                    }
                },
                canExecute == null
                    ? null
                    : () =>
                    {
                        try
                        {
                            return canExecute();
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                            // A canExecute that throws is logged and treated as disabled.
                            return false;
                        }
                    });
        }
    }
}
