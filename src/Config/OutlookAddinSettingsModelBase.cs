/*
 * A shared view-model base for editing a list of action links in the add-in settings. Derived
 * classes supply the connection, whether server settings are configured, and conversion between
 * the link list and the two JSON config strings. This base handles selection, the add and delete
 * commands with their enabled state, and change tracking. Change tracking compares the current
 * config against a snapshot taken by SaveState and also asks each registered model value whether
 * it changed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MelnoTec.DMS;
using MelnoTec.SME.GUI;
using TorroNix.Views;
using System.Windows;
using MelnoTec.Common;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm;
using TorroNix.Config;

namespace TorroNix.Config
{
    internal abstract class OutlookAddinSettingsModelBase : ViewModelBase
    {
        /// <summary>
        /// Invoked each time it is needed; the add commands and each selected link use it to find
        /// the current window as dialog owner.
        /// </summary>
        protected Func<ISMEHelperService> m_HelperService;

        #region public properties
        public ObservableCollection<IDMSActionLinkModel> Links { get; set; } = new ObservableCollection<IDMSActionLinkModel>();

        public OutlookAddinSettingsModelBase(Func<ISMEHelperService> helperService)
        {
            m_HelperService = helperService;
        }
        public ModelValue<bool> SaveAsMsg { get; protected set; }
        #endregion
        /// <summary>
        /// Each selected link gets the helper service so its own dialogs can find the owning
        /// window; the delete command, OutlookLink and OfficeLink are refreshed because they
        /// depend on the selection.
        /// </summary>
        public IDMSActionLinkModel SelectedLink
        {
            get
            {
                return GetProperty(() => SelectedLink);
            }
            set
            {
                SetProperty(() => SelectedLink, value);

                if (value != null)
                {
                    value.HelperService = m_HelperService;
                }

                RaisePropertiesChanged("DeleteActionCommand", nameof(OutlookLink), nameof(OfficeLink));
            }
        }

        public DMSOutlookActionLinkModel OutlookLink
        {
            get
            {
                // Null when nothing is selected or when the selection is of the other link type.
                return SelectedLink as DMSOutlookActionLinkModel;
            }
        }
        public DMSOfficeActionLinkModel OfficeLink
        {
            get
            {
                return SelectedLink as DMSOfficeActionLinkModel;
            }
        }

        public bool IsEditable
        {
            get { return GetProperty(() => IsEditable); }
            set { SetProperty(() => IsEditable, value); }
        }

        public virtual bool HasChanges
        {
            get
            {
                // Counts as changed if any registered model value changed or if the links, built
                // without data checks, no longer equal the SaveState snapshot.
                return m_ModelValues.Any(a => a.HasChanged) || !OfficeConfiguration.Equals(m_StateString, GetActionsConfigString(checkData: false));
            }
        }

        internal virtual void SaveState()
        {
            // Built with the same checkData value as in HasChanges, so both sides of that
            // comparison are produced alike.
            m_StateString = GetActionsConfigString(checkData: false);
        }
        protected void SelectFirstAndSaveState()
        {
            // Selecting first and taking the snapshot afterwards means freshly loaded links report
            // no change; an empty list clears the selection.
            if (Links.Count > 0)
            {
                SelectedLink = Links[0];
            }
            else
            {
                SelectedLink = null;
            }
            SaveState();
        }

        [Command]
        public void DeleteAction()
        {
            // No new selection is made here; CanDeleteAction keeps this from running without a
            // selection or while the list is not editable.
            Links.Remove(SelectedLink);
        }

        public bool CanDeleteAction()
        {
            return IsEditable && SelectedLink != null;
        }

        [Command]
        public void AddOutlookAction()
        {
            var dlg = new FileDialog(DmsResources.Template_ChooseAction);
            // The dialog model allows a single selection and is disposed on leaving the block,
            // whether or not a link was added.
            using (var openFileDialogModel = new TorroNix.Models.OpenFileDialogModel(dlg.Window, Connection, true, false) { MultiSelection = false })
            {
                // The owner window comes through the helper service; the null-conditional chain
                // passes a null window when no service or window is available.
                if (FileDialog.Show(new WpfParentWindow(m_HelperService?.Invoke()?.CurrentWindow), dlg, openFileDialogModel) == true)
                {
                    try
                    {
                        var selItems = openFileDialogModel.SelItems?.ToArray();
                        // Only exactly one selected item produces a link; cancelling the dialog or
                        // selecting nothing leaves the list unchanged.
                        if (selItems != null && selItems.Length == 1)
                        {
                            var newLink = new DMSOutlookActionLinkModel
                            {
                                Connection = selItems[0].Connection,
                                ItemId = selItems[0].Id,
                                Name = tr._(DmsResources.OutlookAction_Quickaccess, selItems[0].Name)
                            };
                            // Runs after the object initializer, so it sees the connection just
                            // copied from the chosen item.
                            newLink.InitFields(newLink.Connection);
                            Links.Add(newLink);
                            // Selecting the new link also hands it the helper service through the
                            // SelectedLink setter.
                            SelectedLink = newLink;
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors while building or adding the link are only logged, and the dialog
                        // model is still disposed.
                        Logging.WriteException(e);
                    }
                }
            }
        }

        public bool CanAddOutlookAction()
        {
            return IsEditable;
        }

        [Command]
        public void AddOfficeAction()
        {
            var dlg = new FileDialog(DmsResources.Template_ChooseAction);
            // Follows the same flow as AddOutlookAction, except that the new link is an Office
            // link.
            using (var openFileDialogModel = new TorroNix.Models.OpenFileDialogModel(dlg.Window, Connection, true, false) { MultiSelection = false })
            {
                if (FileDialog.Show(new WpfParentWindow(m_HelperService?.Invoke()?.CurrentWindow), dlg, openFileDialogModel) == true)
                {
                    try
                    {
                        var selItems = openFileDialogModel.SelItems?.ToArray();
                        if (selItems != null && selItems.Length == 1)
                        {
                            var newLink = new DMSOfficeActionLinkModel
                            {
                                Connection = selItems[0].Connection,
                                ItemId = selItems[0].Id,
                                Name = tr._(DmsResources.OutlookAction_Quickaccess, selItems[0].Name)
                            };
                            newLink.InitFields(newLink.Connection);
                            Links.Add(newLink);
                            SelectedLink = newLink;
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.WriteException(e);
                    }
                }
            }
        }

        public bool CanAddOfficeAction()
        {
            return IsEditable;
        }

        #region Interface
        protected abstract SystemConnection Connection { get; }

        internal void ApplyModelValues()
        {
            // Apply, Revert and RevertToDefault each act on every registered model value; with
            // none registered they do nothing.
            m_ModelValues.ForEach(a => a.Apply());
        }
        internal void RollBackModelValues()
        {
            m_ModelValues.ForEach(a => a.Revert());
        }

        internal bool CanRevertModelValuesToDefault
        {
            get
            {
                return m_ModelValues.Any(a => a.CanRevertToDefault);
            }
        }

        internal void RevertModelValuesToDefault()
        {
            m_ModelValues.ForEach(a => a.RevertToDefault());
        }

        public abstract bool ConfigureServerSettings { get; }
        #endregion
        /// <summary>
        /// Starts empty; only values added here are applied, reverted and counted by HasChanges.
        /// </summary>
        protected List<ModelValue> m_ModelValues = new List<ModelValue>();

        public abstract void UpdateActions(string outlookActionsConfigString, string officeActionsConfigString);

        // return both config strings as OfficeConfiguration object
        public abstract OfficeConfiguration GetActionsConfigString(bool checkData);

        /// <summary>
        /// Null until SaveState runs, directly or through SelectFirstAndSaveState.
        /// </summary>
        protected OfficeConfiguration m_StateString;
    }
}
