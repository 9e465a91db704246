using MelnoTec.Common;
using MelnoTec.Common.WPF.TreeView;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.SME.GUI;
using DevExpress.Mvvm;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Config
{
    /// <summary>
    /// Base class for tree item model.
    /// </summary>
    abstract class ConfigTreeItemBase : ViewModelBase, IDynTreeItem, IDisposable
    {
        private bool disposedValue = false;

        private readonly string DefaultCaption = tr.@_("MelveVo™ Manager");

        /// <summary>
        /// Constructor of the item.
        /// </summary>
        /// <param name="model">The configuration model</param>
        /// <param name="id">The item id</param>
        /// <param name="name">The item name</param>
        public ConfigTreeItemBase(ConfigModel model, string id, string name)
        {
            // Set the item id
            this.Id = id;

            // Set the item name
            this.Name = name;

            // No parent
            this.Parent = null;

            // Store the model
            this.Model = model;

            // Reset the lock id
            this.LockId = string.Empty;

            // Configured commands
            this.SaveCommand = new DelegateCommand(() => PerformSave(), () => this.CanSave);
            // Each command's CanExecute reads the virtual Can* property, so a subclass changes
            // when a button is enabled by overriding that property, not by replacing the command.
            this.RevertCommand = new DelegateCommand(() => PerformRollback(), () => this.CanRollback);
            this.RevertToDefaultCommand = new DelegateCommand(() => PerformRevertToDefault(), () => this.CanRevertToDefault);
            // Lock acquisition is offered only when the item has a non-empty LockId; items that
            // leave LockId empty never show it as available.
            this.AcquireLockCommand = new DelegateCommand(() => PerformAquireLock(), () => this.CanAcquireLock);
        }

        /// <summary>
        /// Constructor of the item.
        /// </summary>
        /// <param name="parent">The parent item</param>
        /// <param name="id">The item id</param>
        /// <param name="name">The item name</param>
        public ConfigTreeItemBase(ConfigTreeItemBase parent, string id, string name) : this(parent.Model, id, name)
        {
            // Store the parent item
            this.Parent = parent;
        }

        /// <summary>
        /// Unique id of the item.
        /// </summary>
        public string Id 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Id of the lock node that is used for this item.
        /// </summary>
        public string LockId 
        { 
            get; 
            protected set; 
        }

        /// <summary>
        /// Should the toolbar show the default items?
        /// </summary>
        public virtual bool ShowDefaultToolbarItems
        {
            get { return true; }
        }

        /// <summary>
        /// Additional toolbar items.
        /// </summary>
        public virtual ObservableCollection<IToolbarItemModel> AdditionalToolbarItems
        {
            get { return null; }
        }

        /// <summary>
        /// Additional context menu items.
        /// </summary>
        public virtual ObservableCollection<IContextMenuItemModel> ContextMenuItems
        {
            get { return null; }
        }

        /// <summary>
        /// The item's name.
        /// </summary>
        public virtual string Name
        {
            get { return GetProperty(() => Name); }
            set { SetProperty(() => Name, value); }
        }

        /// <summary>
        /// Configuration model.
        /// </summary>
        public ConfigModel Model 
        { 
            get { return GetProperty(() => Model); } 
            private set { SetProperty(() => Model, value); }
        }

        /// <summary>
        /// The parent item.
        /// </summary>
        public IDynTreeItem Parent 
        { 
            get { return GetProperty(() => Parent); } 
            private set { SetProperty(() => Parent, value);} 
        }

        /// <summary>
        /// Id of the gui icon used for this item.
        /// </summary>
        public string IconName
        {
            get { return GetProperty(() => IconName); }
            set { SetProperty(() => IconName, value); }
        }

        /// <summary>
        /// Is the item loading?
        /// </summary>
        public bool IsLoading
        {
            get { return GetProperty(() => IsLoading); }
            set { SetProperty(() => IsLoading, value); }
        }

        /// <summary>
        /// Is the item expanded in the tree?
        /// </summary>
        public bool IsExpanded
        {
            get { return GetProperty(() => IsExpanded); }
            set
            {
                if (SetProperty(() => IsExpanded, value))
                    IsExpandedChanged();
            }
        }

        /// <summary>
        /// On change of expanded state.
        /// </summary>
        protected virtual void IsExpandedChanged() { }

        /// <summary>
        /// Child items of the item.
        /// </summary>
        public virtual ObservableCollection<IDynTreeItem> ChildItems 
        { 
            get { return null; } 
        }

        /// <summary>
        /// Has the item children?
        /// Used to show the expand item in tree.
        /// </summary>
        public virtual bool HasChildren 
        { 
            get 
            {
                var items = this.ChildItems;
                if (items == null)
                    return false;
                
                // ChildItems is read again on every call, so overrides that build a new collection
                // each time pay that cost for every expand check.
                return items.Any();
            } 
        }

        /// <summary>
        /// Sorting index of the item.
        /// </summary>
        public virtual int SortIndex 
        { 
            get { return 100; } 
        }

        /// <summary>
        /// Has the item changed?
        /// </summary>
        public virtual bool HasChanged
        {
            get { return false; }
        }


        /// <summary>
        /// Can the item be saved?
        /// </summary>
        public virtual bool CanSave
        {
            get { return HasChanged; }
        }

        /// <summary>
        /// Can the item rollback it's changes?
        /// </summary>
        public virtual bool CanRollback
        {
            get { return HasChanged; }
        }

        /// <summary>
        /// Can the item revert to the default value?
        /// </summary>
        public virtual bool CanRevertToDefault
        {
            get { return false; }
        }

        /// <summary>
        /// Can the current user aquire the lock?
        /// </summary>
        public virtual bool CanAcquireLock
        {
            // True as soon as a lock id is set, whether or not this item already holds the lock;
            // PerformAquireLock then leaves the model's lock unchanged.
            get { return false == String.IsNullOrEmpty(this.LockId); }
        }

        /// <summary>
        /// Text shown in the UI as info, if the lock has been released.
        /// </summary>
        public virtual string UnlockedInfoText
        {
            get { return null; }
        }

        /// <summary>
        /// Save button pressed.
        /// </summary>
        private void PerformSave()
        {
            this.PerformSave(false);
        }

        /// <summary>
        /// Perform save operation..
        /// </summary>
        /// <param name="allowException"></param>
        public virtual void PerformSave(bool allowException)
        {
        }

        /// <summary>
        /// Perform rollback operation.
        /// </summary>
        public virtual void PerformRollback()
        {
        }

        /// <summary>
        /// Perform revert to default operation.
        /// </summary>
        public virtual void PerformRevertToDefault()
        {
        }

        /// <summary>
        /// Perform aquire lock operation.
        /// </summary>
        public virtual void PerformAquireLock()
        {
            // The model holds a single current lock, so taking it for this item replaces any lock
            // held for another item.
            if(!this.HasLock)
                this.Model.CurrentLock = this.LockId;

            // Raised even when nothing changed so that bound views re-read HasLock after the
            // command runs.
            this.RaisePropertyChanged("HasLock");
        }

        /// <summary>
        /// Perform the lock release operation.
        /// </summary>
        /// <returns>TRue on success.</returns>
        public virtual bool PerformReleaseLock()
        {
            // Clears the model's lock only when this item holds it, so releasing from another item
            // never drops a foreign lock.
            if (this.HasLock)
                this.Model.CurrentLock = string.Empty;

            this.RaisePropertyChanged("HasLock");

            // The base release cannot fail; overrides may return false to signal that the lock was
            // kept.
            return true;
        }

        /// <summary>
        /// Does the current user have the lock for this item?
        /// </summary>
        public virtual bool HasLock
        {
            get 
            {
                // An empty model lock means no item holds it; without this check an item with an
                // empty LockId would match an empty lock.
                if (String.IsNullOrEmpty(this.Model.CurrentLock))
                    return false;

                // Ordinal, case-sensitive comparison: "A1" and "a1" are different lock ids.
                return String.Compare(this.Model.CurrentLock, this.LockId) == 0; 
            }
        }

        /// <summary>
        /// Edit control of the item.
        /// </summary>
        public virtual FrameworkElement EditControl
        {
            get { return null; }
        }

        /// <summary>
        /// Dispose configuration control.
        /// </summary>
        public virtual void DisposeEditControl()
        {
        }

        /// <summary>
        /// Save button command.
        /// </summary>
        public virtual DelegateCommand SaveCommand
        {
            get { return GetProperty(() => SaveCommand); }
            set { SetProperty(() => SaveCommand, value); }
        }

        /// <summary>
        /// Revert button command.
        /// </summary>
        public virtual DelegateCommand RevertCommand
        {
            get { return GetProperty(() => RevertCommand); }
            set { SetProperty(() => RevertCommand, value); }
        }

        /// <summary>
        /// Revert to default button command.
        /// </summary>
        public virtual DelegateCommand RevertToDefaultCommand
        {
            get { return GetProperty(() => RevertToDefaultCommand); }
            set { SetProperty(() => RevertToDefaultCommand, value); }
        }

        /// <summary>
        /// Aquire the lock button command.
        /// </summary>
        public virtual DelegateCommand AcquireLockCommand
        {
            get { return GetProperty(() => AcquireLockCommand); }
            set { SetProperty(() => AcquireLockCommand, value); }
        }

        /// <summary>
        /// Compare the config item.
        /// </summary>
        /// <param name="obj">other object.</param>
        /// <returns>true if the item are equal.</returns>
        public override bool Equals(object obj)
        {
            if (false == obj is ConfigTreeItemBase)
                return false;

            ConfigTreeItemBase other = obj as ConfigTreeItemBase;
            // Equality needs both the same concrete type and the same Id, so two item kinds that
            // share an Id stay distinct.
            return other.GetType() == this.GetType() && other.Id == this.Id;
        }

        public override int GetHashCode()
        {
            // Keeps the hash consistent with Equals by mixing the type and the Id; Id must not be
            // null here or this throws.
            return this.GetType().GetHashCode() + this.Id.GetHashCode();
        }

        /// <summary>
        /// Shortcut to SME Helper service.
        /// </summary>
        protected ISMEHelperService HelperService
        {
            get { return this.Model.HelperService; }
        }

        /// <summary>
        /// Show a message with more text.
        /// </summary>
        /// <param name="message">The message.</param>
        protected void ShowMessage(string message)
        {
            Message.Info(this.HelperService, message);
        }

        /// <summary>
        /// Show a message with more text.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="caption">Caption.</param>
        protected void ShowMessage(string message, string caption)
        {
            // With no helper service this call does nothing, so the message is silently dropped;
            // an empty caption falls back to the default caption.
            this.HelperService?.ShowMessage(message, string.IsNullOrEmpty(caption) ? this.DefaultCaption : caption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None);
        }

        /// <summary>
        /// Show error.
        /// </summary>
        /// <param name="message">Error message to show.</param>
        protected void ShowError(string message)
        {
            Message.ErrorBox(this.HelperService, message);
        }

        /// <summary>
        /// Show error.
        /// </summary>
        /// <param name="message">Error message to show.</param>
        /// <param name="caption">Caption.</param>
        protected void ShowError(string message, string caption)
        {
            this.HelperService?.ShowMessage(message, string.IsNullOrEmpty(caption) ? this.DefaultCaption : caption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, System.Windows.MessageBoxResult.None); 
        }

        /// <summary>
        /// Show saving error.
        /// </summary>
        /// <param name="error">Error message to show.</param>
        protected void ShowSaveError(string error)
        {
            ShowError(tr.@_("An error was detected while saving of the configuration: {0}", error));
        }

        /// <summary>
        /// Is the given item is an ancestor of this item?
        /// I.e. the given item is equal to this item or the candidate
        /// is found in the tree.
        /// </summary>
        /// <param name="candidate">The candidate</param>
        /// <returns>true / false</returns>
        internal bool IsCandidateOrCandidateIsChild(IDynTreeItem candidate)
        {
            // Walks the subtree depth-first; only children that are ConfigTreeItemBase are
            // searched further, other IDynTreeItem children are skipped.
            if (candidate == null)
                return false;

            // Reference comparison, not Equals, so an equal item from another tree instance does
            // not match.
            if (candidate == this)
                return true;

            if (this.ChildItems != null)
            {
                foreach (IDynTreeItem child in this.ChildItems)
                {
                    ConfigTreeItemBase t = child as ConfigTreeItemBase;
                    if (t != null && t.IsCandidateOrCandidateIsChild(candidate))
                        return true;
                }
            }
            return false;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Services are cleared only on an explicit Dispose; the flag still makes a second
                // call do nothing.
                if (disposing)
                {
                    // Common functionality for services.
                    this.ServiceContainer?.Clear();
                }

                disposedValue = true;
            }
        }

        // Dieser Code wird hinzugefügt, um das Dispose-Muster richtig zu implementieren.
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
