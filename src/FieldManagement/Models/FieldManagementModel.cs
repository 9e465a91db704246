using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using TorroNix.Collections;
using TorroNix.FileView.Models;
using TorroNix.FileView.Views;
using TorroNix.FieldManagement.Views;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.Toolbar;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Collections;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Grid.TreeList;

namespace TorroNix.FieldManagement.Models
{
	/// <summary>
	/// Modell für die Feldverwaltung im PAC.
	/// </summary>
	internal class FieldManagementModel : ViewModelBase, IFSModel
	{
		/// <summary>
		/// Legt den Anzeigemodus der Dialogs fest.
		/// </summary>
		public enum ManagementViewMode
		{
			/// <summary>
			/// Dialog zur Feldverwaltung.
			/// </summary>
			FieldManagement,

			/// <summary>
			/// Dialog zur Auswahl eines Feldes.
			/// </summary>
			SingleSelection,

			/// <summary>
			/// Dialog zur Mehrfachauswahl von Feldern.
			/// </summary>
			MultiSelection,
		}

		private ManagementViewMode m_ViewMode = ManagementViewMode.FieldManagement;
		private SystemConnection m_connection;
		private bool m_IgnoreChanges;

		/// <summary>
		/// Titel des Dialogs.
		/// </summary>
		public string Title { get; private set; }

		/// <summary>
		/// Enthält die Werkzeugleisten der Feldverwaltung.
		/// </summary>
		public ObservableCollection<IToolbarItem> MainToolbarItems { get; private set; }

		/// <summary>
		/// Getter für die Helferdienst-Schnittstelle.
		/// </summary>
		public IHelperService HelperService => GetService<IHelperService>();

		/// <summary>
		/// Liefert die Schnittstelle zu den Feldverwaltungsdiensten.
		/// </summary>
		public IFieldMgmtService FieldMgmt => GetService<IFieldMgmtService>();

		/// <summary>
		/// Erzeugt das ViewModel für die Feldverwaltung
		/// </summary>
		internal FieldManagementModel(IParentWindow parentWindow, SystemConnection connection, ManagementViewMode viewMode = ManagementViewMode.FieldManagement)
		{
			m_ViewMode = viewMode;
			m_connection = connection;
			Window = parentWindow;
			RootItem = connection.FieldRootItem;
			// Without the ManageFields permission all editing commands are disabled, but selecting
			// fields still works.
			ReadOnly = !Helper.HasPermission(connection.Configuration, DMSPermissions.ManageFields);
			ShowCheckBoxes = m_ViewMode == ManagementViewMode.MultiSelection;

			if (viewMode == ManagementViewMode.FieldManagement)
			{
				IsManagement = true;
				Title = tr._("Feldverwaltung");
			}
			else
			{
				IsManagement = false;
				Title = tr._("Feld wählen");
			}

			InitMenuItems();
		}

		/// <summary>
		/// Erzeugt das Konfigurationsmodell für den angegebenen Servertyp.
		/// </summary>
		internal static IConfigModel CreateConfigModel(IParentWindow parent, bool readOnly, string serverType, string config = null)
		{
			// Null or empty server types yield null, as do types that match none of the cases.
			if (string.IsNullOrEmpty(serverType))
				return null;

			if (serverType == "line")
				return new MetaDataLineConfiguration(parent, readOnly, config);
			if (serverType == "selection")
				return new MetaDataSelectionConfiguration(parent, readOnly, config);
			if (serverType == "multiselection")
				return new MetaDataMultiSelectionConfiguration(parent, readOnly, config);
			if (serverType == "table")
				return new MetaDataTableConfiguration(parent, readOnly, config);
			if (serverType == "boolean")
				return new MetaDataYesNoConfiguration(parent, readOnly, config);

			return null;
		}

		/// <summary>
		/// Füllt eine Liste mit den Menüpunkten.
		/// </summary>
		private void InitMenuItems()
		{
			MainToolbarItems = new ObservableCollection<IToolbarItem>();
			var add                        = new BaseToolbarItem{ Name = tr._("Neues Feld erstellen"), IconName = Images.DocAdd16 };
			add.Mode                       = MelnoTec.Common.WPF.Toolbar.DisplayMode.IconWithText;
			add.Command                    = new DelegateCommand(AddField, CanAddField);
			MainToolbarItems.Add(add);

			var addGroup                   = new BaseToolbarItem{ Name = tr._("Neue Feldgruppe erstellen"), IconName = Images.FolderAdd16 };
			addGroup.Mode                  = MelnoTec.Common.WPF.Toolbar.DisplayMode.IconWithText;
			addGroup.Command               = new DelegateCommand(AddGroup, CanAddGroup);
			MainToolbarItems.Add(addGroup);

			var delete                     = new BaseToolbarItem{ Name = tr._("Löschen"), IconName = Images.Delete16 };
			delete.Mode                    = MelnoTec.Common.WPF.Toolbar.DisplayMode.IconWithText;
			delete.Command                 = new DelegateCommand(Delete, CanDelete);
			MainToolbarItems.Add(delete);

			MainToolbarItems.Add(new BaseToolbarItem{ IsSeparator = true });

			var save                       = new BaseToolbarItem{ Name = tr._("Speichern"), IconName = Images.Save16 };
			save.Mode                      = MelnoTec.Common.WPF.Toolbar.DisplayMode.IconWithText;
			save.Command                   = new DelegateCommand(Save, CanSave);
			MainToolbarItems.Add(save);

			var revert                     = new BaseToolbarItem{ Name = tr._("Änderungen verwerfen"), IconName = Images.DocUndo16 };
			revert.Mode                    = MelnoTec.Common.WPF.Toolbar.DisplayMode.IconWithText;
			revert.Command                 = new DelegateCommand(Revert, CanRevert);
			MainToolbarItems.Add(revert);

			var close                      = new BaseToolbarItem{ Name = tr._("Dialog schließen"), IconName = Images.Close16 };
			close.Mode                     = MelnoTec.Common.WPF.Toolbar.DisplayMode.IconWithText;
			// The close button only shows in management mode. The selection modes close through
			// Select, Cancel or Escape.
			close.IsVisible                = IsManagement;
			close.AlignRight               = true;
			close.Command                  = new DelegateCommand(Close, CanClose);
			MainToolbarItems.Add(close);
		}

		#region Feldverwaltung

		/// <summary>
		/// Das zugrundeliegende UI-Element.
		/// </summary>
		public IParentWindow Window { get; private set; }

		/// <summary>
		/// Das Wurzelelement des Feldbaums.
		/// </summary>
		public BaseItem RootItem { get; private set; }

		/// <summary>
		/// Erstellt ein neues Feld am ausgewählten Platz.
		/// </summary>
		private void AddField()
		{
			var item    = SelectedItem;
			if (item == null)
				return;
			// A field cannot hold children, so a new field goes into the field's parent group.
			if (item is FieldItem)
				item    = item.Parent;

			AddNewField dialog = new AddNewField();
			AddNewFieldModel vm = new AddNewFieldModel(new WpfParentWindow(dialog), m_connection);
			dialog.DataContext = vm;
			Window?.HostDialog(dialog);

			if (vm.Result)
			{
				string id = null;
				try
				{
					id = ProgressWrapper.RunJob(Window, tr._("Neues Feld wird erstellt..."), _ => m_connection.CreateField(item, vm.Field), ProgressWindow.Options.CanCancel)?.ToString();
				}
				catch (Exception e) when (e is DMSSessionLostException || e is ContainerException && e.InnerException is DMSSessionLostException)
				{
					// Controlled stop
				}
				catch (Exception e)
				{
					Message.Error(Window, Errors.OperationFailed, e, details: tr._("Das neue Feld '{0}' konnte nicht erstellt werden.\n{1}", vm.Field.Name, e.Unwrap().Message));
				}

				// A null or empty id means cancellation or failure, and then the selection is left
				// unchanged.
				if (!string.IsNullOrEmpty(id))
					FieldMgmt?.TrySelectItem(item, id);
			}
		}

		/// <summary>
		/// Fragt ab, ob der aktuelle Knoten ein Feld hinzufügen kann.
		/// </summary>
		private bool CanAddField()
		{
			// Unlike AddGroup there is no fallback to the root, so a field needs a selected node.
			return !ReadOnly && SelectedItem != null;
		}

		/// <summary>
		/// Erstellt eine neue Feldgruppe am ausgewählten Platz.
		/// </summary>
		private void AddGroup()
		{
			BaseItem item;
			// With nothing selected the new group is created directly under the root.
			if (SelectedItem == null)
				item = RootItem;
			else
				item = SelectedItem;

			if (item == null)
				return;
			if (item is FieldItem)
				item = item.Parent;

			AddNewFieldGroup dialog = new AddNewFieldGroup();
			AddNewFieldGroupModel vm = new AddNewFieldGroupModel(new WpfParentWindow(dialog));
			dialog.DataContext = vm;
			Window?.HostDialog(dialog);

			if (vm.Result)
			{
				string id = null;
				try
				{
					id = ProgressWrapper.RunJob(Window, tr._("Neue Feldgruppe wird erstellt..."), _ => m_connection.CreateFieldGroup(item, vm.GroupName), ProgressWindow.Options.CanCancel)?.ToString();
				}
				catch (Exception e) when (e is DMSSessionLostException || e is ContainerException && e.InnerException is DMSSessionLostException)
				{
					// Controlled stop
				}
				catch (Exception e)
				{
					Message.Error(Window, Errors.OperationFailed, e, details: tr._("Die neue Feldgruppe '{0}' konnte nicht erstellt werden.\n{1}", vm.GroupName, e.Unwrap().Message));
				}

				if (!string.IsNullOrEmpty(id))
					FieldMgmt?.TrySelectItem(item, id);
			}
		}

		/// <summary>
		/// Fragt ab, ob der aktuelle Knoten eine Feldgruppe hinzufügen kann.
		/// </summary>
		private bool CanAddGroup()
		{
			return !ReadOnly;
		}

		/// <summary>
		/// Löscht das gewählte Feld oder die gewählte Feldgruppe.
		/// </summary>
		private void Delete()
		{
			var item = SelectedItem;
			if (item == null)
				return;

			try
			{
				// The flag stops Current_PropertyChanged and RemovingItem from asking about
				// unsaved edits while the item is removed. The finally block resets it on every
				// path, including the early returns below.
				m_IgnoreChanges = true;
				// After a successful delete the selection moves to the parent. On failure next is
				// cleared so the selection stays where it is.
				BaseItem next = item.Parent;
				if (item is FieldItem fi)
				{
					// Read-only fields are skipped silently, as a second guard next to CanDelete.
					if (fi.ReadOnly)
						return;

					Action<IParentWindow, FieldItem> action = (pw, i) =>
					{
						// The server lock on the field is held while usage is checked and the
						// field is removed. Clear is only reached after a successful removal, and
						// a declined question returns without it.
						using (var _ = i.Connection.AcquireLock(i.Id))
						{
							FolderInfo[] usage = i.Connection.FoldersWithField(i.Id);
							// A field still used by folders is only removed after the user agrees.
							// Declining leaves both the field and its edits untouched.
							if (usage.Length > 1)
							{ 
								if (Message.Question(pw, tr._("Dieses Feld wird in mehreren Ordnern benutzt und kann nicht gelöscht werden.\nWollen Sie die Verwendung dieses Feldes in diesen Ordnern entfernen?")) != MessageBoxResult.Yes)
									return;
							}
							else if (usage.Length == 1)
							{
								if (Message.Question(pw, tr._("Dieses Feld wird im Ordner '{0}' verwendet und kann nicht gelöscht werden.\nWollen Sie die Verwendung dieses Feldes in diesem Ordner entfernen?", usage[0].Name)) != MessageBoxResult.Yes)
									return;
							}

							// Pending edits are dropped before removal so they are not offered for
							// saving against an item that no longer exists.
							CurrentEditObject.RevertChanges();
							i.Connection.RemoveField(i);
							_.Clear();
						}
					};

					try
					{
						ProgressWrapper.RunJob(Window, tr._("Feld wird gelöscht..."), progressWindow => action((IParentWindow)progressWindow, fi), ProgressWindow.Options.CanCancel);
					}
					catch (Exception e) when (e is DMSSessionLostException || e is ContainerException && e.InnerException is DMSSessionLostException)
					{
						// Controlled stop
					}
					catch (Exception e)
					{
						Message.Error(Window, Errors.OperationFailed, e, details: tr._("Das Feld konnte nicht gelöscht werden.\n{0}", e.Unwrap().Message));
						next = null;
					}
				}
				else if (item is FieldGroupItem fgi)
				{
					// Groups with sub-items or containers are never deleted. This mirrors the
					// check in CanDelete.
					if (fgi.NumChildren > 0 || fgi.NumContainers > 0)
						return;

					Action<FieldGroupItem> action = i => { CurrentEditObject.RevertChanges(); using (var _ = i.Connection.AcquireLock(i.Id)) { i.Connection.RemoveFieldGroup(i); _.Clear(); } };
					try
					{
						ProgressWrapper.RunJob(Window, tr._("Feldgruppe wird gelöscht..."), _ => action(fgi), ProgressWindow.Options.CanCancel);
					}
					catch (Exception e) when (e is DMSSessionLostException || e is ContainerException && e.InnerException is DMSSessionLostException)
					{
						// Controlled stop
					}
					catch (Exception e)
					{
						Message.Error(Window, Errors.DeleteFailed, e, details: tr._("Die Feldgruppe konnte nicht gelöscht werden.\n{0}", e.Unwrap().Message));
						next = null;
					}
				}

				if (next != null)
					FieldMgmt?.TrySelectItem(next.Parent, next.Id);
			}
			finally
			{
				m_IgnoreChanges = false;
			}
		}

		/// <summary>
		/// Fragt ab, ob das aktuelle Element gelöscht werden kann.
		/// </summary>
		private bool CanDelete()
		{
			if (ReadOnly)
				return false;

			if (SelectedItem is FieldItem fi)
				return fi.Field?.ServerField?.ConfigReadOnly == false && (!fi.Locked || fi.OwnLock);
			if (SelectedItem is FieldGroupItem fgi)
				return fgi.NumChildren == 0 && fgi.NumContainers == 0 && (!fgi.Locked || fgi.OwnLock);

			return false;
		}
		#endregion Feldverwaltung

		#region Selektion

		/// <summary>
		/// Liefert die Kindelemente des angegebenen Elements.
		/// </summary>
		public async Task<IBaseItemCollection> GetChildren(BaseItem parent)
		{
			var item = parent;

			// A null parent or the root loads the top level. Nodes without children return the
			// shared empty list instead of querying.
			return item == null || RootItem == item ? await RootItem.GetChildItems(ViewMode.TreeViewStructure) : item.HasChildren(ViewMode.TreeViewStructure) ? await item.GetChildItems(ViewMode.TreeViewStructure) : BaseItem.EmptyList;
		}

		/// <summary>
		/// Fragt ab, ob der Knoten Unterknoten enthalten kann.
		/// </summary>
		public bool HasChildren(BaseItem item)
		{
			return item != null && item.HasChildren(ViewMode.TreeViewStructure);
		}

		/// <summary>
		/// Fragt ab, ob das gegebene Element möglicherweise angezeigt wird.
		/// </summary>
		public bool IsItemVisible(BaseItem parent, BaseItem item)
		{
			// Visibility of top-level items is decided by the root.
			if (parent == null || parent == RootItem)
				return RootItem.VisibleChild(ViewMode.TreeViewStructure, item);

			return parent.VisibleChild(ViewMode.TreeViewStructure, item);
		}

		/// <summary>
		/// Das gegenwärtig ausgewählte Element.
		/// </summary>
		public BaseItem SelectedItem
		{
			get { return GetValue<BaseItem>(); }
			set
			{
				// Changing the selection first asks CheckChanges. If the user cancels or saving
				// fails, the tree is pointed back at the old item and the assignment is dropped,
				// so the edit object keeps its unsaved state.
				object item = SelectedItem;
				if (item != value)
				{
					if (item != null && !CheckChanges())
					{
						FieldMgmt?.TrySelectItem((item as BaseItem).Parent, (item as BaseItem).Id);
						return;
					}

					// The handler is detached from the old item before the new one is stored, so
					// the old item cannot later prompt about edits that belong to another item.
					if (item is SystemItems.BaseItem bi)
						bi.PropertyChanged -= Current_PropertyChanged;
				}

				// SetValue is false when the value is unchanged. A fresh edit object is built only
				// on a real change, so reselecting the same item keeps pending edits.
				if (SetValue(value))
				{
					CurrentEditObject = CreateEditObject(value);
					if (value != null)
						value.PropertyChanged += Current_PropertyChanged;

					// In single selection the checked list always mirrors the current item. It
					// holds one id for a field and stays empty for a group or for null.
					if (m_ViewMode == ManagementViewMode.SingleSelection)
					{
						SelectedItems.Clear();
						if (value is FieldItem)
							SelectedItems.Add(value.Id);
					}
				}
			}
		}

		/// <summary>
		/// Reagiert auf Änderungen am ausgewählten Element.
		/// </summary>
		private void Current_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (!m_IgnoreChanges)
			{
				// This reacts only to changes on the item being edited while edits are pending,
				// for example ones made by another session. Answering yes replaces the edit
				// object, which drops the local edits.
				if (CurrentEditObject?.HasChanges == true && SelectedItem != null && SelectedItem == sender)
				{
					if (Message.Question(Window, tr._("Die letzten Änderungen am vorherigen Element wurden nicht gespeichert. Möchten Sie die Änderungen am vorherigen Element verwerfen?")) == MessageBoxResult.Yes)
						CurrentEditObject = CreateEditObject(SelectedItem);
				}
			}
		}

		/// <summary>
		/// Modell für die Felddetailbearbeitung
		/// </summary>
		public IEditObject CurrentEditObject
		{
			get { return GetValue<IEditObject>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Gibt an, ob die Felder nur gelesen werden dürfen.
		/// </summary>
		public bool ReadOnly
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Gibt an, ob der Anzeigemodus für die Verwaltung ist und nicht für die Auswahl eines Feldes aufgerufen wurde.
		/// </summary>
		public bool IsManagement
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Gibt an, ob die Checkboxen im Feldbaum sichtbar sind.
		/// </summary>
		public bool ShowCheckBoxes
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
		#endregion Selektion

		#region Anwendungsverwaltung
		/// <summary>
		/// Fügt einen Listener hinzu
		/// </summary>
		internal void AddListeners()
		{
			// AddListeners and RemoveListeners must be called in pairs, otherwise the connection
			// keeps this model alive and still closes it when the session is lost.
			m_connection.SessionLost += m_connection_SessionLost;
		}

		/// <summary>
		/// Entfernt den Listener
		/// </summary>
		internal void RemoveListeners()
		{
			m_connection.SessionLost -= m_connection_SessionLost;
		}

		private void m_connection_SessionLost(object sender, SessionLostEventArgs e)
		{
			CloseWindow(true);
		}

		/// <summary>
		/// Schließt den Dialog.
		/// </summary>
		private void CloseWindow(bool forced)
		{
			// A forced close skips the save prompt, so unsaved edits are lost when the session
			// ends.
			if (!forced)
			{
				if (!CheckChanges())
					return;
			}

			// The handler is detached so the closed dialog no longer reacts to item changes.
			if (SelectedItem != null)
				SelectedItem.PropertyChanged -= Current_PropertyChanged;
			HelperService?.CloseWindow();
		}

		/// <summary>
		/// Erzeugt ein passendes editierbaren Objekt.
		/// </summary>
		private IEditObject CreateEditObject(BaseItem item)
		{
			if (item is FieldGroupItem fgi)
				return new FieldGroupEditModel(Window, fgi);

			if (item is FieldItem fi)
				return new FieldEditModel(Window, fi);

			return null;
		}
		#endregion Anwendungsverwaltung

		#region IFSModel Implementierung
		/// <summary>
		/// Prüft ob Änderungen gespeichert werden müssen (wegen Selektionsänderung innerhalb des Baumes oder Fensterschließung)
		/// </summary>
		private bool CheckChanges()
		{
			// The return value means "go on with the pending action". No pending changes gives
			// true, Cancel gives false, and invalid data gives true only if the user agrees to
			// discard it.
			bool saveChanges = false;
			bool doContinue = true;
			if (CurrentEditObject?.HasChanges == true)
			{
				if (CurrentEditObject.IsValid)
				{
					MessageBoxResult answer = Message.QuestionCancel(Window, MessageBoxImage.Question, tr._("Möchten Sie Ihre Änderungen speichern?"));
					if (answer == MessageBoxResult.Yes)
						saveChanges = true;
					else if (answer == MessageBoxResult.Cancel)
						doContinue = false;
				}
				else
				{
					saveChanges = false;
					doContinue = Message.OkCancel(Window, tr._("Es sind ungültige Daten vorhanden, daher kann der Datensatz nicht gespeichert werden. Sind Sie damit einverstanden, dass die aktuellen Änderungen verworfen werden?")) == MessageBoxResult.OK;
				}
			}

			// Saving sets m_IgnoreChanges so property changes caused by the save do not trigger
			// the discard prompt. A failed save or an exception blocks the pending action.
			if (saveChanges)
			{
				try
				{
					m_IgnoreChanges = true;
					return CurrentEditObject.SaveChanges();
				}
				catch (Exception e)
				{
					Message.ErrorBox(Window, e.Unwrap().Message);
					return false;
				}
				finally
				{
					m_IgnoreChanges = false;
				}
			}

			return doContinue;
		}

		/// <inheritdoc />
		public bool IsKeyFocussed
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
		#endregion IFSModel Implementierung

		#region Toolbar-Aktionen

		/// <summary>
		/// Speichert die Änderungen am Element.
		/// </summary>
		private void Save()
		{
			try
			{
				// This suppresses prompts from item updates caused by the save itself.
				// RaisePropertiesChanged refreshes the bindings only when the save reports
				// success.
				m_IgnoreChanges = true;
				if (CurrentEditObject != null && CurrentEditObject.SaveChanges())
					RaisePropertiesChanged();
			}
			finally
			{
				m_IgnoreChanges = false;
			}
		}

		/// <summary>
		/// Fragt ab, ob die Änderungen am Element gespeichert werden können.
		/// </summary>
		private bool CanSave()
		{
			// Invalid edits can only be reverted, not saved.
			return CurrentEditObject?.HasChanges == true && CurrentEditObject?.IsValid == true;
		}

		/// <summary>
		/// Verwirft die Änderungen am Element.
		/// </summary>
		private void Revert()
		{
			if (CurrentEditObject != null)
				CurrentEditObject.RevertChanges();

			RaisePropertiesChanged();
		}

		/// <summary>
		/// Fragt ab, ob die Änderungen am Element verworfen und auf die gespeicherten Daten zurückgegriffen werden kann.
		/// </summary>
		private bool CanRevert()
		{
			return CurrentEditObject?.HasChanges == true;
		}

		/// <summary>
		/// Schließt das Fenster.
		/// </summary>
		private void Close()
		{
			CloseWindow(false);
		}

		/// <summary>
		/// Fragt ab, ob das Fenster geschlossen werden kann.
		/// </summary>
		private bool CanClose()
		{
			return true;
		}
		#endregion Toolbar-Aktionen

		#region Feldauswahl

		/// <summary>
		/// Enthält die IDs der ausgewählten Felder im Auswahlfenster.
		/// </summary>
		public IList<string> SelectedItems { get; private set; } = new ObservableCollection<string>();

		/// <summary>
		/// Enthält die IDs der blockierten Felder.
		/// </summary>
		public string[] BlockedForSelection { get; set; }

		/// <summary>
		/// Enthält das Ergebnis des Dlg. (true bei Übernehmen, false bei Abbrechen).
		/// </summary>
		public bool SelectedResult { get; set; }

		/// <summary>
		/// Übernimmt das ausgewählte Element.
		/// </summary>
		[Command]
		public void Select()
		{
			SelectedResult = true;
			CloseWindow(false);
		}

		/// <summary>
		/// Fragt ab, ob das ausgewählte Element übernommen werden soll.
		/// </summary>
		public bool CanSelect()
		{
			// Select is never available in management mode, because that mode has no selection
			// result.
			if (IsManagement)
				return false;

			switch (m_ViewMode)
			{
				case ManagementViewMode.SingleSelection:
					// A blocked field can be highlighted but not taken over in single selection.
					// Multi selection does not check BlockedForSelection.
					return SelectedItems.Count == 1 && !IsBlockedForSelection(SelectedItems.First());
				case ManagementViewMode.MultiSelection:
					return SelectedItems.Count > 0;
				default:
					return false;
			}
		}

		/// <summary>
		/// Bricht den Dialog ab.
		/// </summary>
		[Command]
		public void Cancel()
		{
			SelectedResult = false;
			CloseWindow(false);
		}

		/// <summary>
		/// Fragt ab, ob der Dlg. abgebrochen werden darf.
		/// </summary>
		public bool CanCancel()
		{
			return !IsManagement;
		}

		/// <summary>
		/// Schließt den Dlg. über die Escape-Taste.
		/// </summary>
		[Command]
		public void CloseOnEsc()
		{
			CloseWindow(false);
		}

		/// <summary>
		/// Fragt ab, ob das angegebene Feld blockiert ist.
		/// </summary>
		/// <param name="id">Die ID des zu überprüfenden Feldes.</param>
		/// <returns>True, falls das Feld blockiert ist.</returns>
		internal bool IsBlockedForSelection(string id)
		{
			// Null, empty or whitespace ids are never blocked. A null block list blocks nothing.
			if (string.IsNullOrWhiteSpace(id))
				return false;

			return BlockedForSelection?.Contains(id) == true;
		}

		/// <summary>
		/// Setzt eine Selektion.
		/// </summary>
		internal void SetSelection(string id, bool asSelected)
		{
			// Adding an id already present or removing one not present does nothing, so the list
			// has no duplicates.
			if (asSelected && !SelectedItems.Contains(id))
				SelectedItems.Add(id);
			else if (!asSelected && SelectedItems.Contains(id))
				SelectedItems.Remove(id);
		}

		#endregion Feldauswahl

		#region Event-Handler

		/// <summary>
		/// Reagiert auf das Entfernen eines Knotens im Feldbaum.
		/// </summary>
		[Command]
		public void RemovingItem(TreeListNodeEventArgs args)
		{
			if (CurrentEditObject?.HasChanges == true)
			{
				// When the node being edited disappears from the tree for a reason other than this
				// dialog's own Delete, its edit object is dropped and the user is told that the
				// edits are lost.
				if (args.Node is FSNode node && !m_IgnoreChanges && SelectedItem != null && node.Item == SelectedItem)
				{
					CurrentEditObject = null;
					Message.ErrorBox(Window, tr._("Das aktuell ausgewählte Element wird gelöscht. Die ungespeicherten Änderungen am Element sind verloren."));
				}
			}
		}
		#endregion Event-Handler
	}
}
