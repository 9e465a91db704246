/*
 * Wraps a set of authentication entities for a picker dialog and reports which of them the user
 * chose. The constructor wraps each entity once into AuthObjects and sets a title, falling back to
 * a translated "Select Group" when none is passed; callers such as AddParent can still set
 * DialogTitle afterwards. The dialog confirms through CloseOk, which sets DialogResult on the
 * window supplied by the helper service, and the caller then reads the choice through
 * GetSelectedEntities.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using MelnoTec.SME.GUI;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using DevExpress.Mvvm.DataAnnotations;

namespace TorroNix.Config
{
    internal class AuthEntityPickerModel : DevExpress.Mvvm.ViewModelBase
    {
        public AuthEntityPickerModel(IEnumerable<AuthEntityModelBase> entities, string title = null)
        {
            AuthObjects = new ObservableCollection<AuthEntityWrapper>();
            // A null or empty sequence leaves AuthObjects empty instead of throwing.
            if (entities?.Any() == true)
            {
                foreach (AuthEntityModelBase fsm in entities)
                {
                    AuthObjects.Add(new AuthEntityWrapper(fsm));
                }
            }

            if (!string.IsNullOrEmpty(title))
            {
                DialogTitle = title;
            }
            else
            {
                DialogTitle = tr._("Select Group");
            }
        }

        #region Properties

        public ISMEHelperService HelperService => GetService<ISMEHelperService>();

        public string DialogTitle
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public ObservableCollection<AuthEntityWrapper> AuthObjects
        {
            get => GetValue<ObservableCollection<AuthEntityWrapper>>();
            set => SetValue(value);
        }

        public AuthEntityWrapper SelectedObject
        {
            get => GetValue<AuthEntityWrapper>();
            set => SetValue(value);
        }

        public List<AuthEntityWrapper> SelectedObjects { get; } = [];

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// The single selection comes first, then SelectedObjects, and Distinct drops repeats: with
        /// A selected and SelectedObjects holding A and B, the result is A, B.
        /// </summary>
        public IEnumerable<AuthEntityModelBase> GetSelectedEntities()
        {
            List<AuthEntityModelBase> result = [];

            if (SelectedObject != null)
            {
                result.Add(SelectedObject.AuthEntity);
            }

            result.AddRange(
                SelectedObjects?.Select(a => a.AuthEntity));

            return result.Distinct();
        }

        [Command]
        public void CloseOk()
        {
            HelperService.CurrentWindow.DialogResult = true;
        }

        /// <summary>
        /// Only SelectedObject enables OK, so entries in SelectedObjects alone do not.
        /// </summary>
        public bool CanCloseOk()
        {
            return HelperService?.CurrentWindow != null && SelectedObject != null;
        }

        #endregion Public Methods
    }
}
