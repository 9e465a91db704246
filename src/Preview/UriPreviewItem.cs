/*
 * Previews a URI through a lazily created UriPreviewControlModel, which supplies the control and
 * the info text. ShowPreview stores the URI from the preview info and passes it to the model
 * through PreviewController.InvokeAsyncIfNeeded.
 */
using TorroNix.Preview.Models;
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace TorroNix.Preview
{
    internal class UriPreviewItem : PreviewItemBase
    {
        private UriPreviewControlModel m_model;
        private Uri m_uri;
        private bool m_disposed;

        public UriPreviewItem(PreviewController c, string itemName) : base(c, itemName) { }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                ((IDisposable)m_model)?.Dispose();
                m_disposed = true;
            }
        }

        /// <summary>
        /// Created on first access and seeded with the last URI stored by ShowPreview, or with null
        /// if none has been stored yet.
        /// </summary>
        private UriPreviewControlModel Model
        { 
            get
            {
                if (m_model == null)
                {
                    m_model = new UriPreviewControlModel();
                    m_model.UriChanged(m_uri);
                }
                return m_model;
            }
        }

        public override UIElement Control => Model.Control;
        public override string ItemInfoText
        {
            get => Model.InfoText;
            set => Model.InfoText = value;
        }
        public async override Task<bool> ShowPreview(IPreviewInfo info)
        {
            var uri = info.Uri;
            // Stored before the disposal check and before Model is read, so a model created by
            // that read already starts with this URI.
            m_uri = uri;

            // After disposal, no preview is shown and false is returned.
            if (m_disposed)
                return false;

            // Reading Model.Control here creates the model if needed, so m_model is set by the
            // time the delegate uses it.
            var retValue = await PreviewController.InvokeAsyncIfNeeded(Model.Control, delegate
            {
                // A null URI clears the model's content and reports false; otherwise the model
                // receives the new URI and true is returned.
                if (uri == null)
                {
                    m_model.UriChanged(null);
                    return false;
                }

                m_model.UriChanged(m_uri);
                return true;
            });

            return retValue;
        }
    }
}
