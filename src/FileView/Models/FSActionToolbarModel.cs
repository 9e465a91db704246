/*
 * Builds a fixed set of file-system toolbar entries when constructed, then refreshes their
 * visibility, enabled state, names, icons, commands and sub-menus from the actions the attached
 * view allows. The constructor records each updatable entry with its ToolbarEntryType in m_actions
 * and exposes all entries, plus separators, through MainActions. Assigning FileSystemView hooks
 * the view's UpdateActions event to a deferred refresh on the view's window. UpdateActions builds
 * query flags from the view's focus, groups the allowed actions by entry type and passes each
 * entry to InitToolbarItems, which picks a default action and display mode; SyncSubItems then
 * updates the sub-menus in place. FSExtension can only be set after a non-null FileSystemView.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin;
using MelnoTec.DMS.ClientPlugin.API;
using API = MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Data;
using DevExpress.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TorroNix.FileView.Models
{
    internal class FSActionToolbarModel : ViewModelBase
    {
        /// <summary>
        /// Null while no view is attached; replaced by a new helper each time a different non-null
        /// view is assigned.
        /// </summary>
        private FileSystemViewHelper m_helper;
        /// <summary>
        /// Pairs each refreshable entry with the entry type it displays. Separators are not added
        /// here, so UpdateActions never touches them.
        /// </summary>
        private List<Tuple<ToolbarEntryType, FSToolbarAction>> m_actions;

        public FSActionToolbarModel(bool actionsOnly, bool noMultiButtons = false)
        {
            m_actions = new List<Tuple<ToolbarEntryType, FSToolbarAction>>();
            List<FSToolbarAction> mainActions = new List<FSToolbarAction>();

            // Creates the entry or entries for one type and adds them to both lists. It returns
            // the entry that callers may decorate further.
            FSToolbarAction newitem(ToolbarEntryType type)
            {
                // Three entries per type, each fixed to one outcome. The computed modes exclude
                // each other, so InitToolbarItems makes at most one of the three visible. Only the
                // returned OnlyPosible entry receives a caller's later changes, such as Move's
                // alternative name.
                if (noMultiButtons)
                {
                    FSToolbarAction item = new FSToolbarAction
                    {
                        Mode = MelnoTec.Common.WPF.Toolbar.DisplayMode.OnlyEmpty,
                    };
                    m_actions.Add(new Tuple<ToolbarEntryType, FSToolbarAction>(type, item));
                    mainActions.Add(item);

                    item = new FSToolbarAction
                    {
                        Mode = MelnoTec.Common.WPF.Toolbar.DisplayMode.OnlyNotPossible,
                    };
                    m_actions.Add(new Tuple<ToolbarEntryType, FSToolbarAction>(type, item));
                    mainActions.Add(item);

                    item = new FSToolbarAction
                    {
                        Mode = MelnoTec.Common.WPF.Toolbar.DisplayMode.OnlyPosible,
                    };
                    m_actions.Add(new Tuple<ToolbarEntryType, FSToolbarAction>(type, item));
                    mainActions.Add(item);
                    return item;
                }
                // WebPresence gets Multi, for which InitToolbarItems neither sets visibility nor
                // changes the mode. Other types start as Empty and have their mode replaced with
                // the computed one on every refresh.
                var newItem = new FSToolbarAction
                {
                    Mode = type == ToolbarEntryType.WebPresence ? MelnoTec.Common.WPF.Toolbar.DisplayMode.Multi : MelnoTec.Common.WPF.Toolbar.DisplayMode.Empty,
                };
                m_actions.Add(new Tuple<ToolbarEntryType, FSToolbarAction>(type, newItem));
                mainActions.Add(newItem);
                return newItem;
            }

            // With actionsOnly, only Open, Print, Copy, Cut, Paste and Duplicate are created.
            if (!actionsOnly)
            {
                newitem(ToolbarEntryType.NewDocument);
                newitem(ToolbarEntryType.Box);
                newitem(ToolbarEntryType.File);
                mainActions.Add(new FSToolbarAction { IsSeparator = true });
            }
            newitem(ToolbarEntryType.Open);
            if (!actionsOnly)
            {
                newitem(ToolbarEntryType.Edit);
                newitem(ToolbarEntryType.Compare);
                newitem(ToolbarEntryType.Checkout);
                newitem(ToolbarEntryType.Version);
            }
            newitem(ToolbarEntryType.Print);
            newitem(ToolbarEntryType.Copy);
            newitem(ToolbarEntryType.Cut);
            newitem(ToolbarEntryType.Paste);
            newitem(ToolbarEntryType.Duplicate);

            if (!actionsOnly)
            {
                mainActions.Add(new FSToolbarAction { IsSeparator = true });
                newitem(ToolbarEntryType.Delete);
                FSToolbarAction moveAction = newitem(ToolbarEntryType.Move);
                moveAction.AlternativeNames.Add(tr._("Verschieben"));
                newitem(ToolbarEntryType.Rename);
                newitem(ToolbarEntryType.Mail);
                newitem(ToolbarEntryType.SubMenu);
                newitem(ToolbarEntryType.Information);
                newitem(ToolbarEntryType.Connection);
                newitem(ToolbarEntryType.Update);
                // Checked only here, so the WebPresence entry exists only if a featured web
                // presence was set when this model was built.
                if (ToolbarActionHelper.FeaturedWebPresence != null)
                {
                    newitem(ToolbarEntryType.WebPresence);
                }
            }

            MainActions = mainActions.ToArray();
            // No view is attached yet, so every entry starts disabled with its default text and
            // icon.
            UpdateActions();
        }

        public IFileSystemView FileSystemView
        {
            get => GetValue<IFileSystemView>();
            set
            {
                // Detaching before SetValue and attaching afterwards leaves exactly one handler,
                // even when the same view is assigned again and SetValue returns false.
                if (FileSystemView != null)
                    FileSystemView.UpdateActions -= OnUpdateActions;
                if (SetValue(value))
                {
                    if (value != null)
                        m_helper = new FileSystemViewHelper(value);
                    else
                    {
                        m_helper = null;
                        // Without a view the refresh below does nothing, so the entries are reset
                        // to their disabled defaults here.
                        UpdateActions();
                    }
                    // For a non-null view, this schedules the first refresh against the new
                    // helper.
                    OnUpdateActions(this, EventArgs.Empty);
                }
                if (FileSystemView != null)
                    FileSystemView.UpdateActions += OnUpdateActions;
            }
        }

        public FSToolbarAction[] MainActions
        {
            get;
            private set;
        }

        private void OnUpdateActions(object sender, EventArgs e)
        {
            // Marshals to the view's window and hands UpdateActions to DelayedExecute, keyed on
            // MainActions, with 100. Without a view, nothing is scheduled.
            FileSystemView?.Window.InvokeAsync(() => MainActions.DelayedExecute(100, UpdateActions));
        }

        public void UpdateActions()
        {
            // Stays empty without a view, so every entry takes the no-actions path in
            // InitToolbarItems.
            Dictionary<ToolbarEntryType, List<API.IToolbarAction>> newActions = new Dictionary<ToolbarEntryType, List<API.IToolbarAction>>();
            if (FileSystemView != null)
            {
                // ForToolbar is added only for a FileSystemViewModel. Folder-view flags are added
                // when that pane has focus, and the free-area flag is added when no folder is
                // selected in it.
                AllowedActionFlags flags = AllowedActionFlags.None;
                FileSystemViewModel fsv = FileSystemView as FileSystemViewModel;
                if (fsv != null)
                {
                    flags |= AllowedActionFlags.ForToolbar;
                    if (fsv.FocussedElement == API.ItemVisibility.FolderView)
                    {
                        flags |= AllowedActionFlags.ForFolderView;
                        if (fsv.SelectedFolder == null)
                            flags |= AllowedActionFlags.ForFolderViewFreeArea;
                    }
                }

                // Not null here, because the setter creates a helper for every non-null view.
                ViewActions actions = m_helper.AllowedActions(this, flags);

                newActions = ToolbarActionHelper.GetToolbarActions(actions.DefaultActions, m_helper, this, FileSystemView?.Window?.Handle);
                foreach (API.IToolbarAction action in actions.AdditionalToolbarActions)
                {
                    // Extra toolbar actions are merged into the same per-type lists, so they
                    // appear in the matching entry's button or menu.
                    ToolbarActionHelper.AddOrInsert(newActions, action);
                }
            }

            // The Copy entry shows the first type present in the order CopyTo, Copy, Preview. For
            // example, if only Copy and Preview have actions, it shows Copy. If none of the three
            // has actions, it stays on Copy and is shown disabled.
            ToolbarEntryType defaultType = ToolbarEntryType.Copy;
            if (newActions.ContainsKey(ToolbarEntryType.CopyTo))
                defaultType = ToolbarEntryType.CopyTo;
            else if (newActions.ContainsKey(ToolbarEntryType.Copy))
                defaultType = ToolbarEntryType.Copy;
            else if (newActions.ContainsKey(ToolbarEntryType.Preview))
                defaultType = ToolbarEntryType.Preview;

            foreach (var item in m_actions)
            {
                if (item.Item1 == ToolbarEntryType.Copy)
                {
                    InitToolbarItems(item.Item2, newActions, defaultType);
                }
                else
                {
                    InitToolbarItems(item.Item2, newActions, item.Item1);
                }
            }


            // Mail and web-presence visibility is set after InitToolbarItems and narrows it: the
            // buttons are hidden entirely instead of shown disabled, and of the three fixed-state
            // entries only the one InitToolbarItems made visible stays so. A Multi entry's
            // visibility is left to this check alone.
            foreach (var item in m_actions.Where(a => a.Item1 == ToolbarEntryType.Mail).Select(a => a.Item2))
            {
                // Narrows the visibility computed above, so Mail is hidden rather than disabled
                // when no Mail action exists.
                item.IsVisible &= newActions.ContainsKey(ToolbarEntryType.Mail);
            }
            foreach (var item in m_actions.Where(a => a.Item1 == ToolbarEntryType.WebPresence).Select(a => a.Item2))
            {
                // show button if (featured) webpresence is available
                item.IsVisible = (item.Mode == MelnoTec.Common.WPF.Toolbar.DisplayMode.Multi || item.IsVisible) && newActions.ContainsKey(ToolbarEntryType.WebPresence);
                // align right
                item.AlignRight = true;
            }
        }

        /// <summary>
        /// Sets one entry from the actions listed for its type. Calls in this class never pass
        /// hideIfNoAction, so entries without actions stay visible but disabled.
        /// </summary>
        public static void InitToolbarItems(FSToolbarAction tba, Dictionary<ToolbarEntryType, List<API.IToolbarAction>> dict, ToolbarEntryType type, bool hideIfNoAction = false)
        {
            ToolbarActionDefaulValues defaults = ToolbarActionHelper.ToolbarDefaults[type];
            List<API.IToolbarAction> actions = dict.ContainsKey(type) ? dict[type] : new List<API.IToolbarAction>();
            // Separators are ignored when counting actions, but they stay in the sub-menu when
            // there are several actions.
            List<API.IToolbarAction> actions2 = actions.Where(a => !a.IsSeparator).ToList();

            API.IToolbarAction defaultAction = null;
            List<API.IAction> subActions = null;
            // A single action is the default, and its children, if any, form the menu.
            if (actions2.Count == 1)
            {
                defaultAction = actions2.FirstOrDefault();
                if (defaultAction.ChildActions != null && defaultAction.ChildActions.Count() > 0)
                    subActions = new List<API.IAction>(defaultAction.ChildActions);
            }
            else if (actions2.Count > 1)
            {
                // With several actions, a default exists only if exactly one is flagged IsDefault
                // and it has no children. Two flagged actions leave no default.
                if (actions2.Where(a => a.IsDefault).Count() == 1)
                {
                    defaultAction = actions2.FirstOrDefault(a => a.IsDefault);
                    // remove 'default-action' if it contains children
                    if (defaultAction.ChildActions != null && defaultAction.ChildActions.Count() > 0)
                        defaultAction = null;
                }
                subActions = new List<API.IAction>(actions);
            }

            MelnoTec.Common.WPF.Toolbar.DisplayMode mode;
            // Examples: one action without children gives Empty, a plain button. One action with
            // children and HasAction gives Posible, a button plus a menu. Several actions with no
            // usable default give NotPossible, a menu only.
            if (actions2.Count == 0 || (defaultAction != null && (subActions == null || subActions.Count == 0)))
                mode = MelnoTec.Common.WPF.Toolbar.DisplayMode.Empty;
            else if (defaultAction == null || !defaultAction.HasAction)
                mode = MelnoTec.Common.WPF.Toolbar.DisplayMode.NotPossible;
            else
                mode = MelnoTec.Common.WPF.Toolbar.DisplayMode.Posible;

            if (tba.Mode == MelnoTec.Common.WPF.Toolbar.DisplayMode.OnlyEmpty)
            {
                // With no actions, mode is Empty, so this entry is shown unless hideIfNoAction is
                // set.
                tba.IsVisible = mode == MelnoTec.Common.WPF.Toolbar.DisplayMode.Empty && (actions2.Count == 0 ? !hideIfNoAction : true);
            }
            else if (tba.Mode == MelnoTec.Common.WPF.Toolbar.DisplayMode.OnlyNotPossible)
            {
                tba.IsVisible = mode == MelnoTec.Common.WPF.Toolbar.DisplayMode.NotPossible;
            }
            else if (tba.Mode == MelnoTec.Common.WPF.Toolbar.DisplayMode.OnlyPosible)
            {
                tba.IsVisible = mode == MelnoTec.Common.WPF.Toolbar.DisplayMode.Posible;
            }
            else if (tba.Mode != MelnoTec.Common.WPF.Toolbar.DisplayMode.Multi)
            {
                // The mode is overwritten here, so single entries keep falling into this branch on
                // later refreshes.
                tba.IsVisible = actions2.Count == 0 ? !hideIfNoAction : true;
                tba.Mode = mode;
            }

            // Returns before Command and SubItems are touched, so both keep whatever an earlier
            // refresh set.
            if (actions2.Count == 0)
            {
                tba.IsEnabled = false;
                tba.IconName = defaults.IconName;
                tba.Name = defaults.Text;
                return;
            }
            if (defaultAction != null)
            {
                // A default without a menu becomes a plain button that runs the default action.
                if (subActions == null || subActions.Count == 0)
                {
                    tba.IsEnabled = defaultAction.IsEnabled;
                    tba.Command = new DelegateCommand(() => defaultAction.PerformAction());
                    tba.Name = defaultAction.Name ?? defaults.Text;
                    tba.IconName = defaultAction.IconName ?? defaults.IconName;
                    if (defaultAction is DelegateToolbarAction ta)
                    {
                        tba.Image = ta.ToolbarIcon;
                    }
                    return;
                }
            }
            // Menu-only entry, which is enabled when any sub-action is enabled.
            if (defaultAction == null || !defaultAction.HasAction)
            {
                tba.Name = defaultAction?.Name ?? defaults.Text;
                tba.IconName = defaultAction?.IconName ?? defaults.IconName;
                if (defaultAction is DelegateToolbarAction ta)
                {
                    tba.Image = ta.ToolbarIcon;
                }
                if (subActions != null)
                {
                    tba.IsEnabled = subActions.Any(a => a.IsEnabled);

                    SyncSubItems(tba.SubItems, subActions);
                }
                else
                {
                    tba.IsEnabled = false;
                    tba.SubItems.Clear();
                }
            }
            else
            {
                // Split entry: clicking runs the default, and the menu lists the sub-actions.
                tba.IsEnabled = defaultAction.IsEnabled;
                tba.Name = defaultAction.Name ?? defaults.Text;
                tba.IconName = defaultAction.IconName ?? defaults.IconName;
                if (defaultAction is DelegateToolbarAction ta)
                {
                    tba.Image = ta.ToolbarIcon;
                }
                tba.Command = new DelegateCommand(() => defaultAction.PerformAction());
                if (subActions != null)
                {
                    SyncSubItems(tba.SubItems, subActions);
                }
                else
                {
                    tba.SubItems.Clear();
                }
            }
        }

        /// <summary>
        /// Reorders the list in place to match actions and keeps existing wrapper objects. Example:
        /// list [A,B,C] and actions [C,A,D]. C moves to index 0, giving [C,A,B]. A is already at
        /// index 1. D is inserted at index 2, giving [C,A,D,B]. Trimming gives [C,A,D].
        /// </summary>
        private static void SyncSubItems(System.Collections.ObjectModel.ObservableCollection<MelnoTec.Common.WPF.Toolbar.IToolbarItem> list, IEnumerable<API.IAction> actions)
        {
            List<MelnoTec.Common.WPF.Toolbar.IToolbarItem> removeActions = list.ToList();
            List<Tuple<API.IAction, MelnoTec.Common.WPF.Toolbar.IToolbarItem>> moveActions = new List<Tuple<API.IAction, MelnoTec.Common.WPF.Toolbar.IToolbarItem>>();
            foreach (API.IAction action in actions)
            {
                // Matches wrappers by their source action and takes each match out of
                // removeActions, so one existing item is reused at most once.
                MelnoTec.Common.WPF.Toolbar.IToolbarItem old = removeActions.FirstOrDefault(a => (a as APIActionWrapper)?.SourceAction == action);
                if (old != null)
                {
                    removeActions.Remove(old);
                }
                moveActions.Add(new Tuple<API.IAction, MelnoTec.Common.WPF.Toolbar.IToolbarItem>(action, old));
            }
            // Before step i, positions 0 to i-1 already hold the wanted items, so a reused item
            // sits at index i or later and list[i] exists.
            for (int i = 0; i < moveActions.Count; ++i)
            {
                MelnoTec.Common.WPF.Toolbar.IToolbarItem item = moveActions[i].Item2;
                API.IAction action = moveActions[i].Item1;
                if (item == null)
                {
                    // insert at i
                    list.Insert(i, new APIActionWrapper(action));
                }
                else if (list[i] != item)
                {
                    list.Move(list.IndexOf(item), i);
                }
            }
            // Anything left after the wanted items is unmatched or not a wrapper, and is removed.
            while (list.Count > moveActions.Count)
            {
                list.RemoveAt(moveActions.Count);
            }
        }

        public API.IFSExtension FSExtension
        {
            // Requires a prior non-null FileSystemView, because m_helper is null until then.
            set { m_helper.FSExtension = value; }
        }
    }
}
