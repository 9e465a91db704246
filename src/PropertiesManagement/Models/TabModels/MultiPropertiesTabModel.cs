/*
 * Abstract base for property tabs that can show one or several objects. It holds the parent window
 * and bindable fields for identity, import, creation and modification details. Each value is
 * stored through the base class's GetValue and SetValue, so subclasses fill it while loading and
 * the view binds to it.
 */
using TorroNix.PropertiesManagement.Models.ObjectModels;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.PropertiesManagement.Models.TabModels
{
    /// <summary>
    /// Basismodell für Tabs, die für mehrere Objekte angezeigt werden können.
    /// </summary>
    internal abstract class MultiPropertiesTabModel : PropertiesTabModelBase
    {
        /// <summary>
        /// Set once by the constructor and exposed read-only through ParentWindow.
        /// </summary>
        private readonly IParentWindow m_ParentWindow;

        /// <summary>Erstellt eine neue Instanz der <see cref="MultiPropertiesTabModel"/>-Klasse.</summary>
        internal MultiPropertiesTabModel(IParentWindow parentWindow) 
        {
            m_ParentWindow = parentWindow;
        }

        #region public Properties
        public IParentWindow ParentWindow
        {
            get
            {
                return m_ParentWindow;
            }
        }

        /// <summary>
        /// Set by subclasses when exactly one object is shown; MultiFoldersPropertiesTabModel uses
        /// it to choose between the single display and the summary display.
        /// </summary>
        public bool HasOneElement
        {
            get => this.GetValue<bool>();
            set => this.SetValue(value);
        }

        public System.Windows.Media.ImageSource ItemImage
        {
            get => this.GetValue<System.Windows.Media.ImageSource>();
            set => this.SetValue(value);
        }

        public string GUID
        {
            get => this.GetValue<string>();
            set => this.SetValue(value);
        }

        public bool HasImportDate
        {
            get => this.GetValue<bool>();
            set => this.SetValue(value);
        }
        public string Imported
        {
            get => this.GetValue<string>();
            set => this.SetValue(value);
        }
        public string ImportedBy
        {
            get => this.GetValue<string>();
            set => this.SetValue(value);
        }

        public string ImportedOnBehalfOf
        {
            get => this.GetValue<string>();
            set => this.SetValue(value);
        }

        public string Created
        {
            get => this.GetValue<string>();
            set => this.SetValue(value);
        }

        public string CreatedBy
        {
            get => this.GetValue<string>();
            set => this.SetValue(value);
        }

        public string CreatedOnBehalfOf
        {
            get => this.GetValue<string>();
            set => this.SetValue(value);
        }
        /// <summary>
        /// MultiFoldersPropertiesTabModel sets this false when no folder has a modification date,
        /// and then leaves the Modified fields as they were.
        /// </summary>
        public bool HasModificationDate
        {
            get => this.GetValue<bool>();
            set => this.SetValue(value);
        }
        public string Modified
        {
            get => this.GetValue<string>();
            set => this.SetValue(value);
        }
        /// <summary>
        /// Holds a shared user, or a placeholder text set by the subclass when the objects differ.
        /// </summary>
        public string ModifiedBy
        {
            get => this.GetValue<string>();
            set => this.SetValue(value);
        }

        public string ModifiedOnBehalfOf
        {
            get => this.GetValue<string>();
            set => this.SetValue(value);
        }
        #endregion

    }
}
