/*
 * Serves as the common base for preview items. It keeps the owning controller, a display name, a
 * per-instance GUID and a visibility flag as change-notifying properties, and leaves the control,
 * the info text and the preview logic to subclasses. SplitLink turns a preview link into a host
 * URI, an item segment and an optional version taken from the query. Dispose only records that it
 * ran; subclasses extend Dispose(bool) and call this base method.
 */
using System;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;
using DevExpress.Mvvm.UI.Interactivity;
using MelnoTec.Common;

namespace TorroNix.Preview
{
    internal abstract class PreviewItemBase : ViewModelBase, IPreviewItem, IDisposable
    {
        #region Member variables

        /// <summary>
        /// Set once in the constructor and exposed read-only through Controller.
        /// </summary>
        private PreviewController m_controller;
        #endregion Member variables

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="controller">Controller</param>
        /// <param name="itemName">Name of the item</param>
        public PreviewItemBase(PreviewController controller, string itemName)
        {            
            m_controller = controller;
            
            // A null name becomes an empty string, so ItemName is never null right after
            // construction.
            ItemName = itemName != null ? itemName : string.Empty;
            Visible = true;
            // A fresh GUID gives each instance a name distinct from ItemName, which may repeat or
            // be empty.
            InternalName = Guid.NewGuid().ToString();
        }

        #region IPreviewItem

        
        public abstract Task<bool> ShowPreview(IPreviewInfo info);

        public abstract UIElement Control { get; }

        public abstract string ItemInfoText { get; set; }
        #endregion IPreviewItem

        #region Public Properties

        public PreviewController Controller
        { 
            get { return m_controller; } 
        }

        /// <summary>
        /// Gets or sets the internal name.
        /// </summary>
        /// <value>
        /// The internal name.
        /// </value>
        public string InternalName
        { 
            get { return GetValue<string>(nameof(InternalName));} 
            set { SetValue(value, nameof(InternalName)); }
        }

        /// <summary>
        /// Gets or sets the name of the item.
        /// </summary>
        /// <value>
        /// The name of the item.
        /// </value>
        public string ItemName
        { 
            get { return GetValue<string>(nameof(ItemName));} 
            set { SetValue(value, nameof(ItemName)); }
        }

        /// <summary>
        /// SetValue raises PropertyChanged only when the value changes. The item collection listens
        /// for this property so it can recompute its selection and tab state.
        /// </summary>
        public bool Visible
        { 
            get { return GetValue<bool>(nameof(Visible)); }
            set { SetValue(value, nameof(Visible)); }
        }
        #endregion Public Properties


        protected void SplitLink(string link, out Uri host, out string item, out string version)
        {
            if (string.IsNullOrEmpty(link))
                throw new ArgumentException(C.PreviewLinkNotValid, nameof(link));

            // When the link starts with the preview prefix, only its first four characters are
            // removed; the rest must be a client-scheme URI.
            if (link.StartsWith(MelnoTec.DMS.ClientPlugin.API.Constants.PREVIEW_LINK_PREFIX,StringComparison.CurrentCultureIgnoreCase))
                link = link.Substring(4);

            if (!Uri.IsWellFormedUriString(link, UriKind.RelativeOrAbsolute))
                throw new ArgumentException(C.PreviewLinkNotFormattedCorrectly, nameof(link));

            Uri fClientUri = new Uri(link);
            if (!fClientUri.Scheme.Equals(MelnoTec.DMS.ClientPlugin.API.Constants.CLIENT_URI_SCHEME, StringComparison.InvariantCultureIgnoreCase))
                throw new Exception(string.Format(C.PreviewLinkWellFormedAndclientUriScheme, link));
            // Segment 0 is the root slash, so at least one more segment plus the item segment are
            // needed.
            if (fClientUri.Segments.Length < 3)
                throw new Exception(string.Format(C.PreviewLinkWellFormedAndclientUriScheme, link));

            string[] segments = fClientUri.Segments;
            bool isLocalhostLink = false;
            string sHost = string.Empty;

            if (fClientUri.Authority.Equals("localhost",StringComparison.CurrentCultureIgnoreCase)
                && new Regex(@"[\w]{1}[\d]$").IsMatch(segments[1].TrimEnd('/')))
            {
                //This is a localhost link to a new enterprise
                sHost = "http://127.0.0.1";
                for (int i = 1; i < (segments.Length - 1); i++)
                    sHost += "/" + segments[i].TrimEnd('/');

                isLocalhostLink = true;
            }

            if (!isLocalhostLink)
            {
                // Outside the localhost case, the first path segment is the scheme of the real
                // host, and every remaining segment except the last becomes its path.
                sHost = segments[1].TrimEnd('/') + "://" + fClientUri.Authority;
                for (int i = 2; i < (segments.Length - 1); i++)
                    sHost += "/" + segments[i].TrimEnd('/');
            }
            if (!Uri.IsWellFormedUriString(sHost, UriKind.Absolute))
                throw new Exception(string.Format(C.PreviewLinkWellFormedAndclientUriScheme, link));

            host = new Uri(sHost);
            // The last segment is the item and never becomes part of the host path.
            item = segments[segments.Length - 1];
            version = null;
            if (!string.IsNullOrEmpty(fClientUri.Query))
                version = fClientUri.Query.Substring(1);
        }
        /// <summary>
        /// Releases the resources of this item.
        /// </summary>
        /// <param name="disposing">Disposing flag</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        // Dieser Code wird hinzugefügt, um das Dispose-Muster richtig zu implementieren.
        public void Dispose()
        {
            // Ändern Sie diesen Code nicht. Fügen Sie Bereinigungscode in die Methode "Dispose(bool disposing)" weiter oben ein.
            Dispose(true);
        }

        private bool disposedValue = false; // Ermitteln, ob redundante Aufrufe vorliegen.
    }
}
