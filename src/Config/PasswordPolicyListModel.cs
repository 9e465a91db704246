/*
 * View model for a grid of password policies, loaded from the server connection owned by a parent
 * item and edited one entry at a time. Each entry is a PasswordPolicyModel holding editable copies
 * of one server policy, and this list supplies the connection, window and read-only state those
 * entries use. ReloadData rebuilds the collection, DeletePolicy and SaveChanges call the server
 * inside a progress job, and AskForSave prompts before the grid moves its selection away from an
 * edited entry. The m_updateInProgress flag is raised while code rewrites the collection or
 * selection, so AskForSave ignores those selection changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Grid;

namespace TorroNix.Config
{ 
    internal class PasswordPolicyListModel : ViewModelBase, IDisposable
    {
        private PasswordPolicyItem m_parent;
        /// <summary>
        /// Set while ReloadData or DeletePolicy rewrite Policies and SelectedPolicy, so selection
        /// events caused by those writes return early in AskForSave instead of prompting to save.
        /// </summary>
        private bool m_updateInProgress = false;

        private bool disposedValue;

        public PasswordPolicyListModel( PasswordPolicyItem parent )
        {
            m_parent = parent;
            // Loading here means Policies exists once construction ends, because ReloadDataInt
            // creates the collection before its permission checks, even when they fail and nothing
            // is added.
            ReloadData();
        }

        public event EventHandler PoliciesChanged;

        private void OnPoliciesChanged()
        {
            // Listeners get null event args, so they must not rely on the second argument.
            PoliciesChanged?.Invoke( this, null );
        }


        public SystemConnection Connection => m_parent.Connection;

        internal IParentWindow Window => m_parent.Window;


        protected IGridExtensionService GridExtensionService => GetService<IGridExtensionService>();



        /// <summary>
        /// Editing is allowed only while the parent holds its lock; every Can method below and
        /// HasChanges depend on this.
        /// </summary>
        public bool IsReadOnly => !m_parent.HasLock;

        /// <summary>
        /// False when there is no connection or configuration; when true, ReloadDataInt skips the
        /// server call and leaves the list empty.
        /// </summary>
        public bool IsExternAuth => Connection?.Configuration?.HasPermission( at.Get( "-1783936039" ) ) ?? false;


        public ObservableCollection<PasswordPolicyModel> Policies
        {
            get { return GetValue<ObservableCollection<PasswordPolicyModel>>( at.Get( "-1783944888" ) ); }
            set { SetValue( value, at.Get( "-1783944888" ) ); }
        }

        public PasswordPolicyModel SelectedPolicy
        {
            get { return GetValue<PasswordPolicyModel>( at.Get( "-1783944871" ) ); }
            set { SetValue( value, at.Get( "-1783944871" ) ); }
        }

        /// <summary>
        /// A read-only list reports no changes even if entries were edited.
        /// </summary>
        public bool HasChanges => !IsReadOnly && ( Policies?.Any( a => a.HasChanges ) ?? false );

        [Command]
        public void CreatePolicy()
        {
            SelectedPolicy = null;
            // A model built without a server policy loads its new-entry defaults and stays marked
            // as new until a save succeeds.
            PasswordPolicyModel model = new PasswordPolicyModel( this );
            Policies.Add( model );
            SelectedPolicy = model;

            GridExtensionService.Refresh();
        }

        public bool CanCreatePolicy()
        {
            return !IsReadOnly;
        }

        [Command]
        public void DeletePolicy()
        {
            PasswordPolicyModel policyModel = SelectedPolicy;

            // A new policy exists only in this list, so it is removed below without confirmation
            // or a server call.
            if( !policyModel.IsNewPolicy )
            {
                if( Message.Question( m_parent.Window, MessageBoxImage.Exclamation, tr._( "passwordpolicies.message.question_delete", SelectedPolicy.Name ) ) != MessageBoxResult.Yes )
                {
                    return;
                }

                try
                {
                    // Exceptions that reach the catch below come from the server delete; the entry
                    // then stays in the list.
                    ProgressWrapper.RunJob( m_parent.Window, tr._( "passwordpolicies.message.deletepolicy" ),
                        delegate ( IProgressParentWindow a )
                        {
                            Connection.DeletePasswordPolicy( policyModel.Name );
                        },
                        ProgressWindow.Options.ShowCancel );

                    RaisePropertyChanged( at.Get( "-1783944888" ) );
                }
                catch( Exception ex )
                {
                    // One level of ContainerException is unwrapped so the inner server error
                    // supplies the message text.
                    if( ex is ContainerException )
                    {
                        ex = ex.InnerException;
                    }

                    string message = ex.Message;
                    if( ex is DMSException )
                    {
                        DMSException dmsEx = ex as DMSException;
                        // For these two result types the more specific SubMessage is shown in
                        // place of the exception message.
                        if( dmsEx.Type == RequestResultType.ConstraintConflict || dmsEx.Type == RequestResultType.InconsistentDataSet )
                        {
                            message = dmsEx.SubMessage;
                        }
                    }

                    Message.ErrorBox( m_parent.Window, tr._( "passwordpolicies.message.error_delete_policy", policyModel.Name, message ) );
                    return;
                }
            }

            try
            {
                // The flag keeps the selection changes made here from triggering the save prompt
                // in AskForSave.
                m_updateInProgress = true;
                SelectedPolicy = null;
                Policies.Remove( policyModel );
                // Selects the first remaining policy, or null when the list is now empty.
                SelectedPolicy = Policies.FirstOrDefault();
                OnPoliciesChanged();
            }
            finally
            {
                m_updateInProgress = false;
            }
        }

        public bool CanDeletePolicy()
        {
            // The default policy can never be deleted, whatever its state.
            return !IsReadOnly && SelectedPolicy != null && !SelectedPolicy.IsDefaultPolicy;
        }

        [Command]
        public void AskForSave( SelectedItemChangedEventArgs e )
        {
            if( m_updateInProgress )
            {
                return;
            }

            if( !IsReadOnly )
            {
                // The prompt appears only when the entry being left has changes and a non-empty
                // name.
                if( e.OldItem is PasswordPolicyModel oldPolicyModel && oldPolicyModel.CanSaveChanges() )
                {
                    MessageBoxResult result = Message.QuestionCancel( m_parent.Window, MessageBoxImage.Exclamation, tr._( "passwordpolicies.message.question_save" ) );
                    if( result == MessageBoxResult.Yes )
                    {
                        // if new item gets selected because of error, we have to skip new selection
                        string newName = ( e.NewItem as PasswordPolicyModel )?.Name;

                        try
                        {
                            // The model's SaveChanges returns without an exception when its name
                            // checks fail, after showing its own warning, so the steps below still
                            // run in that case.
                            oldPolicyModel.SaveChanges();
                            OnPoliciesChanged();
                            GridExtensionService.Refresh();
                        }
                        catch( Exception ex )
                        {
                            Message.ErrorBox( m_parent.Window, tr._( "passwordpolicies.message.error_save_policy", ex.Unwrap().Message ) );
                            // Moving the selection back keeps the user on the entry whose save
                            // failed.
                            SelectedPolicy = oldPolicyModel;

                            return;
                        }

                        if( !string.IsNullOrEmpty( newName ) )
                        {
                            // The new entry is looked up by the name captured before saving; when
                            // no entry matches, the selection becomes null.
                            SelectedPolicy = Policies.FirstOrDefault( a => string.Equals( a.Name, newName ) );
                        }
                    }
                    else if( result == MessageBoxResult.No )
                    {
                        // Discarding edits removes a new entry entirely and resets an existing one
                        // from its stored policy.
                        if( oldPolicyModel.IsNewPolicy )
                        {
                            Policies.Remove( oldPolicyModel );
                        }
                        else
                        {
                            oldPolicyModel.Reload();
                        }
                    }
                    else
                    {
                        // Cancel moves the selection back to the edited entry.
                        SelectedPolicy = oldPolicyModel;
                    }
                }
            }
        }

        /// <summary>
        /// With allowEx true, failures are rethrown to the caller instead of being shown here.
        /// </summary>
        public void SaveChanges( bool allowEx )
        {
            try
            {
                ProgressWrapper.RunJob( m_parent.Window, tr._( "passwordpolicies.message.savepolicy" ),
                        delegate ( IProgressParentWindow _ )
                        {
                            // Works on SelectedPolicy, so a policy must be selected;
                            // CanSaveChanges checks this.
                            SelectedPolicy.SaveChanges();
                        },
                        ProgressWindow.Options.ShowCancel );

                OnPoliciesChanged();
            }
            catch( Exception ex )
            {
                if( allowEx )
                {
                    throw;
                }

                if( ex is ContainerException )
                {
                    ex = ex.InnerException;
                }

                string message = ex.Message;
                if( ex is DMSException dmsEx )
                {
                    if( dmsEx.Type == RequestResultType.ConstraintConflict || dmsEx.Type == RequestResultType.InconsistentDataSet )
                    {
                        message = dmsEx.SubMessage;
                    }
                }

                // A failed create leaves IsNewPolicy true, because the model assigns its stored
                // policy only after a successful server call; this picks the create or update
                // message.
                if( SelectedPolicy.IsNewPolicy )
                {
                    Message.ErrorBox( m_parent.Window, tr._( "passwordpolicies.message.error_create_policy", SelectedPolicy.Name, message ) );
                }
                else
                {
                    Message.ErrorBox( m_parent.Window, tr._( "passwordpolicies.message.error_update_policy", SelectedPolicy.Name, message ) );
                }
            }
        }

        public bool CanSaveChanges()
        {
            return !IsReadOnly && SelectedPolicy?.CanSaveChanges() == true;
        }

        /// <summary>
        /// With doReload false only change notifications are raised and the collection is left as
        /// it is.
        /// </summary>
        internal void RefreshValues( bool doReload )
        {
            if( doReload )
            {
                ReloadData();
            }
            RaisePropertiesChanged();
        }

        internal void ReloadData()
        {
            // The finally block clears the flag and notifies listeners even when loading throws or
            // returns early.
            m_updateInProgress = true;
            try
            {
                ReloadDataInt();
            }
            finally
            {
                m_updateInProgress = false;
                OnPoliciesChanged();
                RaisePropertiesChanged();
            }
        }

        private void ReloadDataInt()
        {
            // The name is kept so the same policy can be reselected after the collection is
            // refilled with new model objects.
            string lastSelectedName = SelectedPolicy?.Name;

            SelectedPolicy = null;

            if( Policies == null )
            {
                Policies = new ObservableCollection<PasswordPolicyModel>();
            }
            else
            {
                Policies.Clear();
            }

            // Both permissions are required; otherwise the list stays empty and nothing is
            // selected.
            if( Connection?.Configuration?.HasPermission( at.Get( "-1783949541" ) ) == true
                && Connection?.Configuration?.HasPermission( at.Get( "-1783949464" ) ) == true )
            {
                // Starting from an empty array leaves the list empty when external authentication
                // skips the server call.
                UserManagementPasswordPolicy[] policies = new UserManagementPasswordPolicy[0];

                try
                {
                    if( !IsExternAuth )
                    {
                        policies = Connection.GetAllPasswordPolicies();
                    }
                }
                catch( Exception ex )
                {
                    // A lost session, direct or wrapped, returns silently with an empty list; any
                    // other error is logged and shown.
                    if( ex is DMSSessionLostException || ( ex is ContainerException && ex.InnerException is DMSSessionLostException ) )
                    {
                        return;
                    }
                    Logging.WriteException( ex );
                    Message.Error( m_parent.Window, HelpTopic.AuthConfig, ex, null, tr._( "passwordpolicies.message.error_load_policies", ex.Unwrap().Message ) );

                    return;

                }

                foreach( var policy in policies )
                {
                    Policies.Add( new PasswordPolicyModel( this, policy ) );
                }

                // If "A" was selected and still exists after reload it is selected again; if it
                // was removed on the server, the first policy is selected instead, or null when
                // none remain.
                PasswordPolicyModel newSelectedPolicy = !string.IsNullOrEmpty( lastSelectedName ) ? Policies.FirstOrDefault( a => string.Equals( a.Name, lastSelectedName ) ) : null;
                SelectedPolicy = newSelectedPolicy ?? Policies.FirstOrDefault();
            }
        }

        /// <summary>
        /// Disposing only sets the flag; no resources are released.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            if( !disposedValue )
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose( disposing: true );
            GC.SuppressFinalize( this );
        }
    }
}
