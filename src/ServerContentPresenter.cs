namespace TorroNix
{
    using System;
    using System.Collections.Specialized;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Navigation;

    using MelnoTec.Common;
    using MelnoTec.Common.Expression;
    using MelnoTec.Common.GUI;
    using MelnoTec.DMS.ClientPlugin.API;
    using MelnoTec.DMS.Connection;
    using MelnoTec.DMS.Connection.Cloud;

    using DevExpress.Mvvm;

    using Newtonsoft.Json;

    /// <summary>
    /// Presenter für den Serverinhalt
    /// </summary>
    internal class ServerContentPresenter
    {
        #region Fields

        private readonly IParentWindow parentWindow;
        private readonly object syncRoot = new object();
        private bool requestAccepted;
        private string requestMessage = tr._("");
        private ObservableDictionary<string, object> model;
        private string detailXaml;
        private string[] constraints;
        private string[] validations;
        private Action backAction;
        private Action requestDoneAction;
        private UserControl content;
        private bool requestSent;
        private bool isEvaluating;
        private SystemConnection connection;
        private bool hideBanner = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerContentPresenter"/> class.
        /// </summary>
        /// <param name="pwin">The pwin.</param>
        /// <param name="backAction"></param>
        /// <param name="requestDoneAction"></param>
        private ServerContentPresenter(IParentWindow pwin, Action backAction, Action requestDoneAction)
        {
            this.parentWindow = pwin;
            this.backAction = backAction;
            this.requestDoneAction = requestDoneAction;
            this.model = new ObservableDictionary<string, object>();
            this.model.CollectionChanged += this.OnModelChanged;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the parent window
        /// </summary>
        public IParentWindow ParentWindow
        {
            get
            {
                return this.parentWindow;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to hie the banner (header and footer) or not
        /// </summary>
        public bool HideBanner
        {
            set
            {
                this.hideBanner = value;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Finds the control which has the lowest tabindex
        /// </summary>
        /// <param name="parent"></param>
        /// <returns></returns>
        public static Control FindLowestTabElement(DependencyObject parent)
        {
            if (parent == null)
            {
                return null;
            }

            Control item = null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject obj = VisualTreeHelper.GetChild(parent, i);

                if (obj is Control)
                {
                    var tc = (Control)obj;
                    if (!tc.IsVisible)
                    {
                        continue;
                    }

                    if (item == null || item.TabIndex > tc.TabIndex)
                    {
                        item = (Control)obj;
                    }
                }

                var result = FindLowestTabElement(obj);
                if (result != null)
                {
                    if (item == null || item.TabIndex > result.TabIndex)
                    {
                        item = result;
                    }
                }
            }

            return item;
        }

        /// <summary>
        /// Lädt alle für die Anzeige nötigen Informationen
        /// </summary>
        /// <param name="pwin"></param>
        /// <param name="backAction"></param>
        /// <param name="requestDoneAction"></param>
        /// <returns></returns>
        public static ServerContentPresenter Load(IParentWindow pwin, Action backAction, Action requestDoneAction)
        {
            var result = new ServerContentPresenter(pwin, backAction, requestDoneAction);
            if (!result.LoadContent())
            {
                // Fehlermeldung bereist in LoadContent() ausgegeben
                return null;
            }

            return result;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Generates a Stream from a string
        /// </summary>
        /// <param name="s">The string</param>
        /// <returns>The resulting stream</returns>
        public Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Lädt die Inhaltsdatenmaske
        /// </summary>
        /// <returns>Gibt true zurück, wenn das erfolgreich war. Fehlermeldungen werden ausgegeben.</returns>
        private bool LoadContent()
        {
            try
            {
                bool success = false;
                try
                {
                    success = (bool)JobProgress.RunJob(tr._("Kommunikation mit dem Server"), new Func<bool>(this.LoadDetailView));
                }
                catch (ContainerException ex)
                    when (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }

                if (!success)
                {
                    throw new Exception("Konfiguration konnte nicht geladen werden");
                }

                UserControl userControl = null;

                XamlReader reader = new XamlReader();
                reader.LoadCompleted += this.OnLoadCompleted;
                using (Stream stream = this.GenerateStreamFromString(this.detailXaml))
                {
                    userControl = (UserControl)reader.LoadAsync(stream);
                }

                userControl.Visibility = Visibility.Collapsed;
                userControl.DataContext = this.model;

                Button bttn = userControl.FindName("BtnOk") as Button;
                if (bttn != null)
                {
                    bttn.Click += this.OnOkClick;
                }

                bttn = userControl.FindName("BtnBack") as Button;
                if (bttn != null)
                {
                    if (this.backAction == null)
                    {
                        bttn.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        bttn.Click += this.OnBackClick;
                    }
                }

                userControl.AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(this.OnRequestNavigate));

                this.Content = userControl;
                return true;
            }
            catch (DMSException ex)
                when (ex.Type == MelnoTec.DMS.Connection.Types.RequestResultType.NoConnectionToCloudServer)
            {
                Logging.WriteException(ex);
                Message.ErrorBox(this.ParentWindow, tr._("Es konnte keine Internetverbindung zum Cloud-Server hergestellt werden.\n{0}", ex.SubMessage));
                return false;
            }
            catch (DMSException ex)
            {
                Logging.WriteException(ex);
                Message.ErrorBox(this.ParentWindow, ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                Message.ErrorBox(this.ParentWindow, tr._("Ein interner Fehler ist beim Herunterladen der Server-Konfiguration aufgetreten."));
                return false;
            }
        }

        /// <summary>
        /// Gibt an, ob das Banner ausgeblendet wird
        /// </summary>
        /// <returns>true, wenn das Banner ausgeblendet wird</returns>
        private bool IsBannerHidden()
        {
            return this.hideBanner;
        }

        /// <summary>
        /// Lädt die Inhaltsdatenmaske
        /// </summary>
        /// <returns>Gibt true zurück, wenn das erfolgreich war. Fehlermeldungen werden ausgegeben.</returns>
        private bool LoadDetailView()
        {
            if (!HostingRequest.GetDetailView(Helper.UpdateId, UtilityFunctions.ApplicationVersion, out this.detailXaml, out this.validations, out this.constraints))
            {
                return false;
            }

            try
            {
                return this.EvaluateConstraints(true);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sendet den aktuellen Status an den Server
        /// </summary>
        private bool SendModel()
        {
            lock (this.syncRoot)
            {
                if (this.requestSent)
                {
                    return false;
                }

                if (!this.ValidateModel())
                {
                    return false;
                }

                var payload = JsonConvert.SerializeObject(this.model);

                lock (this)
                {
                    JobProgress.RunJob(tr._("Anfrage wird an den Server gesendet"), new Action<string>(this.SendPayload), payload);
                    if (this.requestAccepted)
                    {
                        Message.Info(this.ParentWindow, tr._("Die Anfrage wurde erfolgreich an den Server gesendet."));
                        this.requestSent = true;
                        return true;
                    }

                    Message.ErrorBox(this.ParentWindow, tr._("Die Anfrage wurde vom Server nicht erfolgreich angenommen.\n{0}", this.requestMessage));
                }
            }

            return false;
        }

        /// <summary>
        /// Überprüft, ob die Datenmaske vollständig ist
        /// </summary>
        /// <returns></returns>
        private bool ValidateModel()
        {
            try
            {
                EvaluationVars ev = new EvaluationVars
                {
                    { "Model", this.model }
                };

                ExpressionProcessing.Process(this.validations, ev);
                return true;
            }
            catch (Exception ex)
            {
                Message.ErrorBox(this.ParentWindow, ex.Unwrap().Message);
                return false;
            }
        }

        /// <summary>
        /// Evaluiert die Bedingungen zum Abhaengigkeitsverhalten
        /// </summary>
        /// <param name="showError">Schwerwiegende Fehler melden</param>
        /// <returns></returns>
        private bool EvaluateConstraints(bool showError)
        {
            if (this.isEvaluating)
            {
                return true;
            }

            try
            {
                this.isEvaluating = true;

                // Info wird gelöscht, wenn es keine Vorbedingungen/Constraints gibt
                if (this.constraints == null)
                {
                    this.model.Clear();
                    return true;
                }

                EvaluationVars ev = new EvaluationVars
                {
                    { "Model", this.model }
                };
                ExpressionProcessing.Process(this.constraints, ev);
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);

                if (showError)
                {
                    Message.ErrorBox(this.ParentWindow, ex.Unwrap().Message);
                }

                return false;
            }
            finally
            {
                this.isEvaluating = false;
            }

            return true;
        }

        /// <summary>
        /// Sendet den eingegebenen Payload an den Server
        /// </summary>
        /// <param name="payload">Der Payload</param>
        private void SendPayload(string payload)
        {
            this.requestAccepted = false;
            this.requestMessage = tr._("");
            try
            {
                this.requestAccepted = HostingRequest.SendRequest(Helper.UpdateId, UtilityFunctions.ApplicationVersion, payload, out this.requestMessage);
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        /// <summary>
        /// Öffnet den Link in einem Browser
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Schickt die Anforderung an den Server
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            if (this.SendModel())
            {
                this.requestDoneAction?.Invoke();

                // ObservabelDictionary wird recycled
                this.model.CollectionChanged -= this.OnModelChanged;
                this.model = new ObservableDictionary<string, object>();
                this.model.CollectionChanged += this.OnModelChanged;
                this.Content.DataContext = this.model;
                this.requestSent = false;
            }
        }

        /// <summary>
        /// Behandelt das CollectionChanged events
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnModelChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Without constraints there is nothing to re-evaluate; evaluating would clear the
            // user's input, as it does once when the mask is loaded.
            if (this.constraints != null)
            {
                this.EvaluateConstraints(false);
            }
        }

        /// <summary>
        /// Gibt in die Back-Action zurück.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">RoutedEventArgs</param>
        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            if (this.backAction != null)
            {
                this.backAction();
            }
        }

        /// <summary>
        /// Wird aufgerufen, wenn laden des XAMLs fertig ist
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnLoadCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs args)
        {
            Control last = ServerContentPresenter.FindLowestTabElement(this.Content);
            last?.Focus();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the Content
        /// </summary>
        public UserControl Content
        {
            get
            {
                return this.content;
            }

            private set
            {
                this.content = value;
            }
        }

        /// <summary>
        /// Gets the default font for everything related to the details dialog
        /// </summary>
        public FontFamily DefaultFont
        {
            get
            {
                return new FontFamily(System.Drawing.SystemFonts.DefaultFont.FontFamily.Name);
            }
        }

        /// <summary>
        /// Gets the connection (may be null)
        /// </summary>
        public SystemConnection Connection
        {
            get
            {
                return this.connection;
            }

            private set
            {
                this.connection = value;
            }
        }

        #endregion
    }
}
