namespace TorroNix.DatevExport.Config
{
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    using MelnoTec.Common;
    using MelnoTec.DMS.ClientPlugin.Base;

    using System.Windows.Navigation;
    using System.Diagnostics;
    using TorroNix.Config;

    public class DatevControl : UserControl, IComponentConnector
    {
        internal Button ConnectButton;
        internal Button CloseButton;
        private bool _contentLoaded;

        public DatevControl()
        {
            InitializeComponent();
        }

        public void NavigateToLink(object sender, RequestNavigateEventArgs e)
        {
            var url =  new ProcessStartInfo(e.Uri.AbsoluteUri);
            Process.Start(url);
            e.Handled = true;
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "11.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }

            _contentLoaded = true;

            Uri resourceLocator = new Uri(al.atn(-1783902132), UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        /// <summary>
        /// AttachEvents
        /// </summary>
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "11.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    ConnectButton = (Button)target;
                    break;
                case 2:
                    CloseButton = (Button)target;
                    break;
                case 3:
                    ((System.Windows.Documents.Hyperlink)target).RequestNavigate += new System.Windows.Navigation.RequestNavigateEventHandler(NavigateToLink);
                    break;
                default:
                    this._contentLoaded = true;
                    break;
            }
        }
    }
}
