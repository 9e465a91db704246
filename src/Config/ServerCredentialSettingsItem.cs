/*
 * Shows credential rules from several providers on one editable settings page. The providers are
 * one backed by the system connection plus every plugin add-on that implements
 * ICredentialProvider; they are collected at construction and again once plugin loading finishes.
 * All known providers feed a shared CredEditModel for display. Taking the page lock asks each
 * provider for its own lock and keeps only those that agree in a second list, and that list drives
 * reloading, rollback, saving and release. Editing is switched on and off through the model's
 * CurrentLock notification.
 */
using TorroNix.Config.Views;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API.Credentials;
using MelnoTec.DMS.Connection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Config
{
    class ServerCredentialSettingsItem : ModelValuesItem
    {
        #region instance fields
        SystemConnection m_Connection;
        CredEditModel m_CredEditModel;
        Control m_EditControl = null;

        /// <summary>
        /// Holds every provider seen so far and is used for the read-only display;
        /// m_ActiveCredentailProviders below holds only providers whose AcquireLock returned true,
        /// and only those are reloaded on rollback, written on save and released.
        /// </summary>
        List<ICredentialProvider> m_CredentailProviders = new List<ICredentialProvider>();
        List<ICredentialProvider> m_ActiveCredentailProviders = new List<ICredentialProvider>();
        #endregion
        #region tors
        public ServerCredentialSettingsItem(ServerConfigItem parent)
          : base(parent, parent.Id + "-credentials", tr._("Accounts/Groups"))
        {
            m_Connection = parent.Connection;
            m_CredEditModel = new CredEditModel(false);
            // Stays read-only until the page's lock is held. Model_PropertyChanged switches this
            // when the model's CurrentLock changes.
            m_CredEditModel.IsEditable = false;
            m_CredEditModel.Title = Name;
            m_CredEditModel.WithInheritance = false;

            this.IconName = "user_Accounts_icon";
            this.LockId = "{91510BD3-AE66-4921-A2B6-E89AF10A2BDF}";
            // Subscribed through the weak event manager for all property names and removed again
            // in Dispose(true).
            PropertyChangedEventManager.AddHandler(Model, Model_PropertyChanged, string.Empty);

            InitModelValues();

            InitProviders();
            // load default credentials
            LoadProviders(m_CredentailProviders);
            // when plugins are still loading then update provider list
            m_Connection.PluginLoadingTask.ContinueWith(t=> 
            { 
                // Rescans plugins only when the loading task reports true. The continuation runs
                // on the synchronization context current in the constructor, so the provider list
                // and model are only touched on that thread.
                if (t.Result) 
                    UpdateProviders(); 
            }, TaskScheduler.FromCurrentSynchronizationContext());

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                PropertyChangedEventManager.RemoveHandler(Model, Model_PropertyChanged, string.Empty);
            }
            base.Dispose(disposing);
        }
        private void InitProviders()
        {
            // The connection-backed provider is added first, so it always precedes plugin
            // providers in the model.
            m_CredentailProviders.Add(new SystemConnectionCredentialProvider(m_Connection));
            foreach (var plugin in m_Connection.Plugins)
            {
                var p = plugin.Addon as ICredentialProvider;
                if (p != null)
                    m_CredentailProviders.Add(p);
            }
        }
        private void UpdateProviders()
        {
            var newPlugins = false;
            foreach (var plugin in m_Connection.Plugins)
            {
                var p = plugin.Addon as ICredentialProvider;
                // Skips providers already in the list, so only real additions trigger a reload;
                // the reload uses the full list, not just the locked providers.
                if (p != null && !m_CredentailProviders.Contains(p))
                {
                    m_CredentailProviders.Add(p);
                    newPlugins = true;
                }
            }
            if (newPlugins)
                LoadProviders(m_CredentailProviders);
        }
        #endregion
        #region ConfigTreeItemBase implementation;

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts only to CurrentLock changes; every other model property is ignored.
            if (m_CredEditModel != null && e.PropertyName.Equals(nameof(ConfigModel.CurrentLock)))
            {
                m_CredEditModel.IsEditable = HasLock;
            }
        }

        public override int SortIndex
        {
            get { return 20; }
        }

        public override FrameworkElement EditControl
        {
            get
            {
                if (m_EditControl == null)
                {
                    m_EditControl = new ServerCredentialSettings() { DataContext = m_CredEditModel };
                }
                return m_EditControl;
            }
        }
        public override bool CanRevertToDefault => false;

        /// <summary>
        /// Reports no changes when the edit model is null.
        /// </summary>
        public override bool HasChanged => m_CredEditModel != null && m_CredEditModel.HasChanges;


        public override void PerformSave(bool allowException)
        {
            try
            {
                // When RemoveUnknownUsers returns false the save stops quietly: nothing is
                // written, SaveState is not called and HasChanged keeps its value.
                if (!m_CredEditModel.RemoveUnknownUsers())
                    return;
                m_CredEditModel.WarnIfUnusedCredObject();
                SaveProviders();
            }
            catch (Exception ex)
            {
                // With allowException the caller gets the original exception; otherwise only its
                // message is shown.
                if (allowException)
                    throw;
                ShowSaveError(ex.Message);
            }
        }

        public override void PerformRollback()
        {
            // Reloads from the locked providers only; if called while no lock is held that list is
            // empty, so the model is left empty.
            LoadProviders(m_ActiveCredentailProviders);
        }
        #region locking

        public override void PerformAquireLock()
        {
            if (!HasLock)
            {
                try
                {
                    // A provider whose AcquireLock returns false is skipped without error; an
                    // exception from any provider jumps to the catch, which releases the locks
                    // already taken.
                    foreach (var provider in m_CredentailProviders)
                    {
                        LockProvider(provider);
                    }

                    base.PerformAquireLock();
                    // After locking, the model is rebuilt from the locked providers only, so the
                    // editable view contains just the rules that can be saved.
                    LoadProviders(m_ActiveCredentailProviders);
                }
                catch (Exception ex)
                {
                    PerformReleaseLock();
                    var dex = ex as DMSException;
                    if (dex != null && dex.Type == MelnoTec.DMS.Connection.Types.RequestResultType.NotAuthorized)
                    {
                        ShowError(tr._("You don't have permission to change the authorization database.\n\n({0})", dex.SubMessage));
                    }
                    else
                    {
                        ShowError(tr._("Client could not lock configuration :\n\n{0}", ex.Message));
                    }
                    return;
                }
            }
            else
            {
                // With the lock already held this call acts as unlock. A false answer from
                // AskForSave cancels and keeps the lock; the second HasChanged check rolls back
                // edits the user chose not to save before releasing.
                if (HasChanged)
                {
                    if (!Model.AskForSave(this))
                    {
                        return;
                    }
                    if (HasChanged)
                    {
                        PerformRollback();
                    }
                }
                PerformReleaseLock();
            }
        }
        public override bool PerformReleaseLock()
        {
            // A failing release is logged and skipped so the remaining providers still get
            // released; the list is cleared either way.
            foreach (var provider in m_ActiveCredentailProviders)
            {
                try
                {
                    provider.ReleaseLock();
                }
                catch (Exception exc)
                {
                    Logging.WriteException(exc);
                    continue;
                }
            }
            m_ActiveCredentailProviders.Clear();

            return base.PerformReleaseLock();
        }

        private void LockProvider(ICredentialProvider credentialProvider)
        {
            if (credentialProvider != null && credentialProvider.AcquireLock())
            {
                m_ActiveCredentailProviders.Add(credentialProvider);
            }
        }
        #endregion
        private void LoadProviders(IEnumerable<ICredentialProvider> providers)
        {
            // All providers are registered before LoadEntities runs, so entities are loaded once
            // for the complete set.
            m_CredEditModel.Clear();
            foreach (var provider in providers)
            {
                m_CredEditModel.Add(provider);
            }
            m_CredEditModel.LoadEntities();
        }

        private void SaveProviders()
        {
            foreach (var provider in m_ActiveCredentailProviders)
            {
                // Only locked providers receive their rules back; providers shown but not locked
                // are never written.
                provider.SetCredentialRules(m_CredEditModel.GetCredentials(provider));
            }
            // Marks the current contents as the saved baseline, so HasChanges turns false.
            m_CredEditModel.SaveState();
        }
        #endregion
    }
}
