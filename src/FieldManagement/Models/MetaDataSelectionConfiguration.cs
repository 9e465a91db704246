/*
 * View model for editing a selection field's list of options. Each option has text, an optional
 * image name and a position. The constructor deserialises a SelectionConfiguration XML string,
 * falling back to defaults on empty or unreadable input, and fills the observable Values list.
 * GetConfig serialises the current state back in position order. Position holds the user-defined
 * order. It follows list order while the custom sort is active, and re-sorting by text leaves it
 * untouched. Add, Remove and the help command are bound as commands, and their Can methods block
 * editing when the model is read-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using MelnoTec.SME.GUI.Models;
using MelnoTec.DMS.ClientPlugin.API;
using System.Windows;
using MelnoTec.SME.GUI.Views;
using TorroNix.Views;
using TorroNix.Models;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.IO;
using System.Collections.Specialized;

namespace TorroNix.FieldManagement.Models
{
    internal class MetaDataSelectionConfiguration : ViewModelBase, IConfigModel
    {
        //------------------------------------------------------------------------------------------------------------------------

        protected IParentWindow m_ParentWindow;
        /// <summary>
        /// This is the configuration as loaded. HasChanges compares the live properties against it,
        /// and it is assigned only in the constructor.
        /// </summary>
        protected SelectionConfiguration m_Config;

        /// <summary>
        /// While false, list changes do not renumber positions. It starts false, so loading keeps
        /// the stored indices. SortValues clears it while it moves items.
        /// </summary>
        private bool m_UpdatePositions;
        /// <summary>
        /// A static help window shared by all instances of this class. It is separate from the one
        /// in MetaDataLineConfiguration.
        /// </summary>
        private static ShowHtml s_HelpDialog;

        //------------------------------------------------------------------------------------------------------------------------

        public MetaDataSelectionConfiguration(IParentWindow parentWindow, bool isReadOnly, string config)
        {
            IsReadOnly = isReadOnly;

            m_ParentWindow = parentWindow;
            ShowDisplayMode = true;

            // config

            if (!string.IsNullOrEmpty(config))
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(SelectionConfiguration));
                    // A parse failure or a result of another type leaves m_Config null. A failure
                    // is logged, and an empty configuration is used below.
                    m_Config = serializer.Deserialize(new StringReader(config)) as SelectionConfiguration;
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
            }
            if (m_Config == null)
            {
                m_Config = new SelectionConfiguration();
            }

            Values = new ObservableCollection<SelectionEntry>();
            Values.CollectionChanged += Values_CollectionChanged;
            SelectedValues = new ObservableCollection<SelectionEntry>();

            if (m_Config.Values != null)
            {
                for (int i = 0; i < m_Config.Values.Length; i++)
                {
                    // Images are matched by index, so a missing or shorter image array gives null
                    // image names. Each position starts as its array index, which is the saved
                    // order because GetConfig writes entries sorted by position.
                    Values.Add(new SelectionEntry(m_Config.Values[i], m_Config.Images?.Length > i ? m_Config.Images[i] : null, false, i));
                }
            }

            DisplayMode = m_Config.DisplayMode;

            // The SortOrder setter sorts the loaded list at once and enables drag-drop only for
            // the custom order.
            SortOrder = m_Config.SortOrder;
            AllowCustom = m_Config.AllowCustom;
            // From here on, changes to the list renumber positions whenever the custom order is
            // active.
            m_UpdatePositions = true;
        }

        //------------------------------------------------------------------------------------------------------------------------



        public IHelperService HelperService
        {
            get
            {
                return this.GetService<IHelperService>();
            }
        }

        //------------------------------------------------------------------------------------------------------------------------

        private void Values_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // force update of positions if the user defined order is selected

            if (m_UpdatePositions)
            {
                // In custom order, list order is the position. After a drag-drop move, insertion
                // or removal, each entry gets its current index. For example, moving the third
                // entry to the top gives it position 0, and the former first two become 1 and 2.
                if (SortOrder == Models.ValueSortOrder.Custom)
                {
                    for (int i = 0; i < Values.Count; i++)
                    {
                        Values[i].Position = i;
                    }
                }
            }
        }

        //------------------------------------------------------------------------------------------------------------------------

        public bool IsValid
        {
            get
            {
                if (Values.Count > 0)
                {
                    // At least one option is required, and every option must have text.
                    return Values.All(a => !string.IsNullOrEmpty(a.Text));
                }
                else
                {
                    return false;
                }
            }
        }

        public bool HasChanges
        {
            get
            {
                if (AllowCustom != m_Config.AllowCustom)
                {
                    return true;
                }

                if (SortOrder != m_Config.SortOrder)
                {
                    return true;
                }

                if (DisplayMode != m_Config.DisplayMode)
                {
                    return true;
                }

                // When the loaded config had no values, the right side is null, and an int
                // compared with null is always unequal. In that case this line reports a change,
                // even for an empty list.
                if (Values.Count != m_Config?.Values?.Length)
                {
                    return true;
                }

                // If none of the settings or the count differ, each entry's own HasChanges
                // decides.
                if (Values.Any(a => a.HasChanges))
                {
                    return true;
                }

                return false;
            }
        }

        //------------------------------------------------------------------------------------------------------------------------

        public ObservableCollection<SelectionEntry> Values
        {
            get { return GetValue<ObservableCollection<SelectionEntry>>(); }
            set { SetValue<ObservableCollection<SelectionEntry>>(value); }
        }

        public ObservableCollection<SelectionEntry> SelectedValues
        {
            get { return GetValue<ObservableCollection<SelectionEntry>>(); }
            set { SetValue<ObservableCollection<SelectionEntry>>(value); }
        }

        public IEnumerable<AvailableSortOrder> SortOrders
        {
            get
            {
                // A new array is built on each read, listing the three orders in this sequence.
                return new AvailableSortOrder[]
                {
                    new AvailableSortOrder() { Name = tr._("User Defined"), SortOrder = ValueSortOrder.Custom },
                    new AvailableSortOrder() { Name = tr._("Numeric"), SortOrder = ValueSortOrder.Natural },
                    new AvailableSortOrder() { Name = tr._("Alphanumeric"), SortOrder = ValueSortOrder.Alphanumeric }
                };
            }
        }

        public IEnumerable<AvailableDisplayMode> DisplayModes
        {
            get
            {
                return new AvailableDisplayMode[]
                {
                    new AvailableDisplayMode() { Name = tr._("Text Only"), DisplayMode = DisplayMode.TextOnly },
                    new AvailableDisplayMode() { Name = tr._("Graphics Only"), DisplayMode = DisplayMode.ImageOnly },
                    new AvailableDisplayMode() { Name = tr._("Graphics and Text"), DisplayMode = DisplayMode.ImageAndText }
                };
            }
        }

        public bool AllowCustom
        {
            get { return GetValue<bool>(); }
            set { SetValue<bool>(value); }
        }

        public bool AllowDragDrop
        {
            get { return GetValue<bool>(); }
            set { SetValue<bool>(value); }
        }


        public ValueSortOrder SortOrder
        {
            get { return GetValue<ValueSortOrder>(); }
            set
            {
                // Changing the order re-sorts Values at once. Drag-drop reordering is enabled only
                // for the user-defined order.
                SetValue<ValueSortOrder>(value);
                if (value == ValueSortOrder.Custom)
                {
                    AllowDragDrop = true;
                }
                else
                {
                    AllowDragDrop = false;
                }
                SortValues();
            }
        } 

        public Models.DisplayMode DisplayMode
        {
            get { return GetValue<Models.DisplayMode>(); }
            set { SetValue<Models.DisplayMode>(value); }
        }

        public bool IsReadOnly
        {
            get { return GetValue<bool>(); }
            set { SetValue<bool>(value); }
        }

        public bool ShowDisplayMode
        {
            get { return GetValue<bool>(); }
            set { SetValue<bool>(value); }
        }

        public int DefaultHeight
        {
            get
            {
                return 420;
            }
        }


        //------------------------------------------------------------------------------------------------------------------------

        public string GetConfig()
        {
            // Any failure while serialising is logged, and an empty string is returned.
            try
            {
                // copy values

                List<SelectionEntry> copy = new List<SelectionEntry>(Values);
                // The list is written in position order rather than in the order currently shown.
                // So the saved list keeps the user-defined order even while an alphanumeric sort
                // is displayed.
                copy.Sort(ComparePositions);

                XmlSerializer serializer = new XmlSerializer(typeof(SelectionConfiguration));
                SelectionConfiguration config = new SelectionConfiguration()
                {
                    Images = copy.Select(a => a.ImageName).ToArray(),
                    Values = copy.Select(a => a.Text).ToArray(),
                    AllowCustom = AllowCustom,
                    SortOrder = SortOrder,
                    DisplayMode = DisplayMode
                };

                StringWriter writer = new StringWriter();
                serializer.Serialize(writer, config);
                return writer.ToString();
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
            return string.Empty;
        }

        //------------------------------------------------------------------------------------------------------------------------


        [Command]
        public void Add()
        {
            AddItem();
        }

        public bool CanAdd()
        {
            return !IsReadOnly;
        }

        [Command]
        public void Remove()
        {
            // A snapshot of the selection is taken before the selection is cleared, so the loop
            // still sees every entry to remove.
            SelectionEntry[] toItems = SelectedValues.ToArray();

            SelectedValues.Clear();
            foreach (var a in toItems)
            {
                Values.Remove(a);
            }

            // reset positions

            List<SelectionEntry> sorted = new List<SelectionEntry>(Values);
            // Renumbering in position order makes the remaining positions contiguous from 0. For
            // example, positions 0,1,2,3 with 1 removed become 0,1,2. This also covers the
            // non-custom orders, where the CollectionChanged handler does not renumber.
            sorted.Sort(ComparePositions);
            for (int i = 0; i < sorted.Count; i++)
            {
                sorted[i].Position = i;
            }
        }

        public bool CanRemove()
        {
            return !IsReadOnly && SelectedValues.Count > 0;
        }

        //------------------------------------------------------------------------------------------------------------------------

        /// <summary>
        /// called when user adds a new item
        /// </summary>
        protected virtual void AddItem()
        {
            // The icon-and-name dialog collects the new option. Its values are used only when
            // HostDialog returns true.
            IconNameSelection dlg = new IconNameSelection();
            IconNameSelectionModel model = new IconNameSelectionModel(string.Empty, dlg, true);
            model.WithNameEditor = true;
            model.Name = string.Empty;
            dlg.DataContext = model;
            if (m_ParentWindow.HostDialog(dlg) ?? false)
            {
                AddItem(model.Name, model.SelectedIconName);
            }
        }

        /// <summary>
        /// adds the supplied value to the list
        /// </summary>
        /// <param name="value"></param>
        protected void AddItem(string value, string imageName = null)
        {
            // get position of first selection

            int position = -1;
            // The new entry goes right after the selected item that is lowest in the list. For
            // example, with items selected at indices 1 and 4, position is 5. With no selection,
            // the entry is appended.
            if (SelectedValues.Count > 0)
            {
                position = SelectedValues.Max(a => Values.IndexOf(a) + 1);
            }

            // When there is no selection, the entry's position is set to Values.Count instead of
            // -1.
            SelectionEntry newEntry = new SelectionEntry(value, imageName ?? string.Empty, true, position == -1 ? Values.Count : position);

            // move all positions after this point

            foreach (var a in Values.Where(a => a.Position >= position))
            {
                // Entries at or after the insertion point move down by one to make room.
                a.Position += 1;
            }

            if (position == -1)
            {
                Values.Add(newEntry);
            }
            else
            {
               // Inserting at a list index triggers CollectionChanged. In custom order, that
               // handler then renumbers every position from list order.
               Values.Insert(position, newEntry);
            }

            // Other orders re-sort, so the new text moves to its sorted place. Custom order keeps
            // it where it was inserted.
            if (SortOrder != ValueSortOrder.Custom)
            {
            SortValues();
            }

            // The new entry becomes the only selection, so the next add goes directly after it.
            SelectedValues.Clear();
            SelectedValues.Add(newEntry);
        }

        //------------------------------------------------------------------------------------------------------------------------

        [Command]
        public void ShowSortOrderHelp()
        {
            // A window is built only when none is open. Otherwise the existing window is restored
            // and brought to the front.
            if (s_HelpDialog == null)
            {
                s_HelpDialog = new ShowHtml()
                {
                    Title = tr._("Help"),
                    HTMLResourceName = "Selection_Sort_Help.html",
                    Height = 350
                };


                s_HelpDialog.Owner = HelperService?.CurrentWindow;
                s_HelpDialog.Show();
                s_HelpDialog.Closed += helpDialog_Closed;
            }

            if (s_HelpDialog.WindowState == WindowState.Minimized)
            {
                s_HelpDialog.WindowState = WindowState.Normal;
            }
            s_HelpDialog.Activate();
        }


        /// <summary>
        /// Sort-order help is offered only when the model is not read-only.
        /// </summary>
        public bool CanShowSortOrderHelp()
        {
            return !IsReadOnly;
        }

        private void helpDialog_Closed(object sender, EventArgs e)
        {
            // Clearing the static reference on close makes the next request build a new window.
            s_HelpDialog = null;
        }


        //------------------------------------------------------------------------------------------------------------------------

        private void SortValues()
        {
            if (Values == null)
            {
                return;
            }

            try
            {
                // Renumbering is suspended so that the Move events below do not overwrite
                // positions with intermediate indices. This keeps the user-defined order intact
                // while a text sort is shown.
                m_UpdatePositions = false;

                List<SelectionEntry> sorted = new List<SelectionEntry>(Values);
                sorted.Sort(CompareValues);
                for (int i = 0; i < sorted.Count; i++)
                {
                    // Each sorted entry is moved to index i in turn. Earlier slots are already
                    // final, so after the loop Values matches the sorted list. Move keeps the same
                    // collection instance that the UI is bound to.
                    int oldIndex = Values.IndexOf(sorted[i]);
                    Values.Move(oldIndex, i);
                }
            }
            catch
            {

            }
            finally
            {
                // Renumbering is re-enabled even when sorting throws. The empty catch above
                // swallows that exception.
                m_UpdatePositions = true;
            }
        }

        private int CompareValues(SelectionEntry x, SelectionEntry y)
        {
            if (x == null && y == null)
            {
                return 0;
            }
            else if (x == null)
            {
                return -1;
            }
            else if (y == null)
            {
                return 1;
            }

            // test position first

            if (SortOrder == ValueSortOrder.Custom)
            {
                // Custom order sorts only by stored position and ignores the texts.
                return x.Position.CompareTo(y.Position);
            }

            // Null texts compare as empty strings.
            string valueX = x.Text ?? string.Empty;
            string valueY = y.Text ?? string.Empty;
            if (SortOrder == ValueSortOrder.Natural)
            {
                // With Natural, "9" sorts before "10". Alphanumeric uses culture-sensitive
                // CompareTo, which puts "10" first.
                return Win32.StrCmpLogicalW(valueX, valueY);
            }
            else
            {
                return valueX.CompareTo(valueY);
            }
        }

        private int ComparePositions(SelectionEntry x, SelectionEntry y)
        {
            if (x == null && y == null)
            {
                return 0;
            }
            else if (x == null)
            {
                return -1;
            }
            else if (y == null)
            {
                return 1;
            }

            // Sorting by position is used for saving and renumbering, whatever the current display
            // order is.
            return x.Position.CompareTo(y.Position);
        }

        //------------------------------------------------------------------------------------------------------------------------
    }
}
