namespace TorroNix
{
    using System;
    using System.Linq.Expressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Threading;

    using MelnoTec.Common;
    using MelnoTec.DMS.ClientPlugin.API;

    using DevExpress.Mvvm;

    /// <summary>
    /// Zeigt einen SplashScreen während des Ladevorgangs
    /// </summary>
    class SplashScreen
    {
        #region Fields

        private static object syncRoot = new object();

        private static bool isActive = false;

        private static TelneTecSplash splashWindow = null;

        private static SplashStatus status = null;

        private static IParentWindow parentWindow = null;
        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether the splashscreen is shown
        /// </summary>
        public static bool IsActive
        {
            get
            {
                return isActive;
            }
        }

        /// <summary>
        /// Gets the parent window of the splashscreen
        /// </summary>
        public static IParentWindow Window
        {
            get
            {
                return parentWindow;
            }
        }

        /// <summary>
        /// Gets the status shown in the splashscreen
        /// </summary>
        public static IProgressStatus Status
        {
            get
            {
                if (status == null)
                {
                    status = new SplashStatus();
                }

                return status;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Versteckt den Splashscreen
        /// </summary>
        public static void Hide()
        {
            lock (syncRoot)
            {
                if (!isActive)
                {
                    return;
                }

                splashWindow.Dispatcher.BeginInvoke(
                    new Action(
                        () =>
                        {
                            splashWindow.Close();
                        }));
            }
        }

        /// <summary>
        /// Zeigt den Splashscreen
        /// </summary>
        public static void Show()
        {
            lock (syncRoot)
            {
                if (isActive)
                {
                    return;
                }

                var waitHandle = new TaskCompletionSource<bool>();

                var thread = new Thread(x =>
                {
                    var dispatcher = Dispatcher.CurrentDispatcher;

                    // Splashscreen
                    splashWindow = new TelneTecSplash();

                    parentWindow = new WpfParentWindow(splashWindow);

                    isActive = true;
                    waitHandle.SetResult(true);
                    splashWindow.DataContext = Status;
                    status.Reset();
                    splashWindow.Closed += (o, e) =>
                    {
                        lock (syncRoot)
                        {
                            isActive = false;
                            splashWindow = null;
                        }

                        dispatcher.InvokeShutdown();
                    };
                    splashWindow.Show();

                    try
                    {
                        Dispatcher.Run();
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteException(ex);
                        Message.Error(null, Message.Errors.GeneralError, ex, null, tr._("Die Anwendung wird mit einer Fehlermeldung beendet. Fehler: {0}", ex.Unwrap().Message));
                    }
                });
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                waitHandle.Task.Wait();
            }
        }

        /// <summary>
        /// Implementiert ein IProgress-Interface, um den Status im Splashscreen anzeigen zu können
        /// </summary>
        public class SplashStatus : ViewModelBase, IProgressStatus, IWindow
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="SplashStatus"/> class.
            /// </summary>
            public SplashStatus()
            {
                this.BackgroundImage = BackgroundImageManager.DefaultBackgroundImage;
                this.Reset();
            }

            /// <summary>
            /// Resets the status
            /// </summary>
            public void Reset()
            {
                this.Progress = 0;
                this.State = tr._("Daten werden geladen");
                this.IsIndeterminate = true;
            }

            #region Properties

            /// <summary>
            /// The current State
            /// </summary>
            public string State
            {
                get
                {
                    return this.GetProperty(() => State);
                }

                set
                {
                    this.SetProperty(() => State, value);
                }
            }

            /// <summary>
            /// The name of the background image.
            /// </summary>
            public string BackgroundImage
            {
                get
                {
                    return this.GetProperty(() => this.BackgroundImage);
                }

                set
                {
                    this.SetProperty(() => this.BackgroundImage, value);
                }
            }

            /// <summary>
            /// The current progress
            /// </summary>
            public double Progress
            {
                get
                {
                    return this.GetProperty(() => Progress);
                }

                set
                {
                    this.SetProperty(() => Progress, value);
                }
            }

            /// <summary>
            /// Is the progress continous or intermediate
            /// </summary>
            public bool IsIndeterminate
            {
                get
                {
                    return this.GetProperty(() => IsIndeterminate);
                }

                set
                {
                    this.SetProperty(() => IsIndeterminate, value);
                }
            }

            /// <summary>
            /// Gibt den Copyright-Text sofern vorhanden aus (Das einleitende "Copyright" wird entfernt).
            /// </summary>
            public string Copyright
            {
                get
                {
                    string c = UtilityFunctions.ApplicationCopyright;
                    if (c.StartsWith("Copyright"))
                    {
                        c = c.Substring(10);
                    }

                    return c;
                }
            }

            /// <summary>
            /// Gets a value indicating whether the user pressed escape to cancel the process
            /// </summary>
            public bool Cancel => false;

            /// <summary>
            /// The window handle for dependency
            /// </summary>
            public IntPtr Handle
            {
                get
                {
                    lock (syncRoot)
                    {
                        if (!isActive)
                        {
                            return IntPtr.Zero;
                        }

                        return new WindowInteropHelper(splashWindow).Handle;
                    }
                }
            }
            #endregion

            #region Methods

            /// <summary>
            /// Gets a value indicating whether calling Invoke is required
            /// </summary>
            public bool InvokeRequired
            {
                get
                {
                    lock (syncRoot)
                    {
                        if (!isActive)
                        {
                            return false;
                        }

                        return !splashWindow.Dispatcher.CheckAccess();
                    }
                }
            }

            /// <summary>
            /// Calls the action synchronously
            /// </summary>
            /// <param name="action">the action to call</param>
            public void Invoke(Action action)
            {
                this.InvokeAsync(action).Wait();
            }

            /// <summary>
            /// Calls the function synchronously
            /// </summary>
            /// <param name="action">the function to call</param>
            /// <typeparam name="T">the return type</typeparam>
            /// <returns>the result</returns>
            public T Invoke<T>(Func<T> action)
            {
                return this.InvokeAsync(action).Result;
            }

            /// <summary>
            /// Calls the action asynchronously
            /// </summary>
            /// <param name="action">the action to call</param>
            /// <returns>a task</returns>
            public Task InvokeAsync(Action action)
            {
                lock (syncRoot)
                {
                    if (!isActive)
                    {
                        return Task.Run(action);
                    }

                    return splashWindow.Dispatcher.InvokeAsync(action).Task;
                }
            }

            /// <summary>
            /// Calls the function asynchronously
            /// </summary>
            /// <typeparam name="T">the return type</typeparam>
            /// <param name="action">the function to call</param>
            /// <returns>a task with the result</returns>
            public Task<T> InvokeAsync<T>(Func<T> action)
            {
                lock (syncRoot)
                {
                    if (!isActive)
                    {
                        return Task.Run(action);
                    }

                    return splashWindow.Dispatcher.InvokeAsync(action).Task;
                }
            }

            /// <summary>
            /// Updates the progress
            /// </summary>
            /// <param name="val">The value as percentage</param>
            /// <param name="line1">The status line 1</param>
            /// <param name="line2">The status line 2</param>
            /// <param name="force">if set a status will always be sent, otherwhise only at a set interval</param>
            public void Status(double val, string line1, string line2, bool force)
            {
                this.State = line1 ?? string.Empty;

                if (val >= 0)
                {
                    this.Progress = Math.Min(100, val);
                    this.IsIndeterminate = false;
                }
                else
                {
                    this.IsIndeterminate = true;
                    this.Progress = 0;
                }
            }
            #endregion
        }
        #endregion
    }
}
