/*
 * Builds WinForms menu entries from plugin actions and gathers those actions from every plugin on
 * a connection. UpdatePluginActions asks each plugin for its menu and toolbar actions for a given
 * parent and selection, and appends them to a ViewActions. UpdateContextMenu then swaps the old
 * action entries in a drop-down for new ones built by GetMenuItem. Each entry stores its IAction
 * in Tag, and the next update uses that tag to find and remove the entries it added before.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using TorroNix.SystemItems;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TorroNix
{
    internal class ActionHelpers
    {
        /// <summary>
        /// Turns one action into a separator or a clickable item, recursing into child actions so
        /// nested actions become submenus; the result is never null.
        /// </summary>
        private static ToolStripItem GetMenuItem(IParentWindow pwin, IAction action)
        {
            var iAct = action;
            var parentWindow = pwin;
            if (iAct.IsSeparator)
            {
                return new ToolStripSeparator { Tag = iAct };
            }

            var item = new ToolStripMenuItem();
            item.Name = iAct.Name;
            item.Text = iAct.Name;
            item.Enabled = iAct.IsEnabled;
            item.Tag = iAct;

            // An exception thrown by the action is logged and shown in an error box owned by the
            // parent window, so a failing plugin does not escape the click handler.
            item.Click += (object sender, EventArgs e) =>
                          {
                              try
                              {
                                  iAct.PerformAction();
                              }
                              catch (Exception ex)
                              {
                                  MelnoTec.Common.Logging.WriteException(ex);
                                  Message.ErrorBox(parentWindow, ex.Unwrap().Message);
                              }
                          };

            if (iAct.ChildActions != null && iAct.ChildActions.Count() > 0)
            {
                item.DropDownItems.AddRange(iAct.ChildActions.Select(a => GetMenuItem(parentWindow, a)).ToArray());
            }

            return item;
        }

        public static bool UpdateContextMenu(ParentWindowEx pwin, ToolStripDropDown menu, ToolStripItem after, IEnumerable<IAction> actions)
        {
            // Removes every item tagged with an IAction, which are the entries added by an earlier
            // call; ToArray takes a snapshot first so removing items does not disturb the
            // enumeration.
            foreach (var item in menu.Items.Cast<ToolStripItem>().Where(a => a.Tag is IAction).ToArray())
            {
                menu.Items.Remove(item);
            }

            // With null actions the old entries are still removed, so the menu ends up with no
            // plugin entries and the method returns false.
            if (actions == null)
            {
                return false;
            }

            // New items go at the end, or right after the anchor if it is still in the menu; for
            // example, with the anchor at index 2 the first action goes to 3 and the next to 4.
            int pos = menu.Items.Count;
            if (after != null && menu.Items.Contains(after))
            {
                pos = menu.Items.IndexOf(after) + 1;
            }

            bool hasMenu = false;
            foreach (var act in actions)
            {
                var item = GetMenuItem(pwin, act);
                if (item != null)
                {
                    menu.Items.Insert(pos++, item);
                    // This is overwritten on each pass, so the result is true only when the last
                    // inserted item is a menu item rather than a separator; an empty sequence
                    // gives false.
                    hasMenu = item is ToolStripMenuItem;
                }
            }

            return hasMenu;
        }

        public static void UpdatePluginActions(IParentWindow pwin, ViewActions actions, BaseItem parent, List<BaseItem> items, ItemVisibility itemVis)
        {
            // Returns without touching actions when the parent, its connection or its plugin list
            // is null or empty.
            if (parent?.Connection?.Plugins?.Any() != true) return;
            var parentPI = parent as PluginItem;
            // Wrapper anlegen, wenn parent kein PluginItem ist
            var parentWrapper = parentPI == null ? new SystemItemWrapper(parent) : null;

            var context = new ActionContext();
            context.ParentWindow = pwin;
            context.Parent = parentPI == null ? parentWrapper : parentPI.Item;
            context.ItemVisibility = itemVis;
            if (items != null)
            {
                var selItems = items.OfType<PluginItem>().Select(a => a.Item).ToArray();
                context.SelectedItems = selItems;
                // Exclusive is true only when every item is a PluginItem; for example, 3 items of
                // which 2 are PluginItems give false. With null items, SelectedItems stays null
                // and Exclusive stays false.
                context.Exclusive = selItems.Length == items.Count;
            }

            IEnumerable<IAction> menuAct;
            IEnumerable<IToolbarAction> toolbarAct;

            foreach (var add in parent.Connection.Plugins)
            {
                // Results from each plugin are appended in plugin order, and a null out value adds
                // nothing.
                add.Addon.GetActions(context, out menuAct, out toolbarAct);
                if (menuAct != null)
                {
                    actions.AdditionalActions.AddRange(menuAct);
                }
                if (toolbarAct != null)
                {
                    actions.AdditionalToolbarActions.AddRange(toolbarAct);
                }
            }

            // Only the wrapper created above is disposed; a parent that is already a PluginItem is
            // left alone.
            parentWrapper?.Dispose();
        }


        /// <summary>
        /// Property bag handed to each plugin's GetActions, describing the window, the parent, the
        /// selection and the visibility.
        /// </summary>
        public class ActionContext : IActionContext
        {
            public IParentWindow ParentWindow { get; set; }
            public bool Exclusive { get; set; }
            public ItemVisibility ItemVisibility { get; set; }
            public ISystemItem Parent { get; set; }
            public IEnumerable<ISystemItem> SelectedItems { get; set; }
        }
    }
}
