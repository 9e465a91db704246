/*
 * Builds the toolbar for a file-system view from a set of string keys. GetToolbarActions tests the
 * keys and, for each feature the set allows, asks the view helper for an action under a fixed
 * string key. It passes a factory that creates the action and, for some entries, a callback that
 * rebinds CanExecute. AddOrInsert files each result under its ToolbarEntryType, so the returned
 * dictionary holds one ordered list per toolbar group. ToolbarDefaults gives each group a fallback
 * text and icon, built lazily per thread. FeaturedWebPresence picks one entry from
 * m_availableWebPresences, rotates that choice between runs through a saved setting, and feeds
 * both the featured button and the WebPresence default.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoTec.SME.GUI.Progress;
using TorroNix.FileView;
using TorroNix.SystemItems;

namespace TorroNix
{
    /// <summary>
    /// Every member is static, so the web-presence fields are shared by all callers in the process,
    /// while m_defaultValues is kept separately per thread.
    /// </summary>
    internal static class ToolbarActionHelper
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, and that copy starts out null. An
        /// initializer on such a field would only take effect on one thread, so the null check in
        /// ToolbarDefaults is what fills it on each thread.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<ToolbarEntryType, ToolbarActionDefaulValues> m_defaultValues;
        /// <summary>
        /// This is the service preferred when several presences exist and no usable setting is
        /// stored. It is also the fallback result of GetNextFeaturedWebPresenceService for values
        /// outside the three named members.
        /// </summary>
        private static readonly WebPresenceService m_defaultWebPresenceService = WebPresenceService.Paypal;
        /// <summary>
        /// Starts as an empty array rather than null, so FeaturedWebPresence sees Length 0 and
        /// returns null, and no web-presence entries are built. The reads still use ?., so a null
        /// array behaves the same way.
        /// </summary>
        private static WebPresence[] m_availableWebPresences = new WebPresence[0];
        /// <summary>
        /// Cache for FeaturedWebPresence. Once it is non-null it is returned as is for the rest of
        /// the process, so the rotation and the settings save happen at most once per run.
        /// </summary>
        private static WebPresence m_featuredWebPresence = null;

        /// <summary>
        /// Returns a new dictionary on each call, while the actions inside it come from
        /// hlp.GetOrCreateToolbarAction under fixed keys. The lambdas capture actions, sender and
        /// windowHandle, so CanExecute and Execute read the HashSet as it is when they run, and
        /// changing that set later changes what they report. When actions contains
        /// "Action.Restricted", only the gated file actions are produced: add, scan, delete,
        /// destroy, compare/open/edit, checkout, version and archive.
        /// </summary>
        public static Dictionary<ToolbarEntryType, List<IToolbarAction>> GetToolbarActions(HashSet<string> actions, FileSystemViewHelper hlp, object sender, IntPtr? windowHandle = null)
        {
            // With no window handle the check always passes. With a handle, actions are enabled
            // only while WindowManager reports that window as focussed. The check is evaluated on
            // every CanExecute call, not once here.
            var focussedTopLevelWindow = new Func<bool>(() => !windowHandle.HasValue || Singleton<WindowManager, WindowManager>.Instance.IsWindowFocussed(windowHandle.Value));

            // Within each list the order is the order of the AddOrInsert calls below, so moving a
            // block moves its button within its group.
            var actions_toolbar = new Dictionary<ToolbarEntryType, List<IToolbarAction>>();

            // The Box group (new folder, separator and ShellNew files) is only built for
            // unrestricted sets.
            if (!actions.Contains("Action.Restricted"))
            {
                // "New" Menu
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionNew", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    // The factory receives the view helper and builds the action from it. The
                    // execute delegate resolves the target at click time through GetSelectedItem
                    // with the captured sender, and does nothing when that call returns false.
                    var action = new DelegateToolbarAction(tr._("Ordner/Box hinzufügen..."), () =>
                    {
                        BaseItem item;
                        if (!FileSystemActions.GetSelectedItem(viewHelper.FileSystemView, sender, out item, true))
                        {
                            return;
                        }

                        FileSystemActions.ActionNewFolder(viewHelper.FileSystemView.Window, item, viewHelper.FileSystemView);
                    }, null, null)
                    {
                        // The button is visible whenever the set is unrestricted, but it is
                        // enabled only with Action.Add or ActionNewFolder and a focussed window.
                        Type = ToolbarEntryType.Box,
                        IsDefault = false,
                        IconName = "FolderWrite64",
                        CanExecute = () => focussedTopLevelWindow() && (actions.Contains("Action.Add") || actions.Contains("ActionNewFolder"))
                    };
                    return action;
                }), c =>
                        {
                            // This callback is handed an action object and rebinds CanExecute to
                            // this call's focus check and actions set. That matters if the helper
                            // returns an action built by an earlier call whose closures still
                            // point at the older set. Values that are not DelegateToolbarAction
                            // are left untouched.
                            if (c is DelegateToolbarAction action)
                            {
                                action.CanExecute = new Func<bool>(() => focussedTopLevelWindow() && (actions.Contains("Action.Add") || actions.Contains("ActionNewFolder")));
                            }
                        }));

                // Separator
                if (Singleton<ShellNewEntries, ShellNewEntries>.Instance.Entries.Count > 0)
                {
                    // Added only when ShellNew entries follow, so the Box group never ends with a
                    // lone separator after the folder action.
                    actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionNewSeparator", (viewHelper) => new SeparatorAction(ToolbarEntryType.Box), null));
                }

                // ShellNew Entries...
                foreach (var item in Singleton<ShellNewEntries, ShellNewEntries>.Instance.Entries)
                {
                    // One action per ShellNew entry, keyed by "ActionScanShellNew_" plus its
                    // Extension, so two entries with the same Extension would share a key. Each
                    // foreach iteration has its own item variable, so each lambda creates the file
                    // type of its own entry.
                    actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionScanShellNew_" + item.Extension, new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                    {
                        var action = new DelegateToolbarAction(item.Name, () =>
                        {
                            BaseItem baseItem;
                            if (!FileSystemActions.GetSelectedItem(viewHelper.FileSystemView, sender, out baseItem, true))
                            {
                                return;
                            }

                            // The ShellNew entry itself is passed on, together with the helper's
                            // FSExtension, to create the new file under the selected item.
                            FileSystemActions.ActionNewFile(viewHelper.FileSystemView, baseItem, item, viewHelper.FSExtension);
                        }, null, null) { Type = ToolbarEntryType.Box, IsDefault = false, Icon = MainActions.IconWrapper.getSystemIconForExtension(item.Extension) };
                        // Requires ActionFileNew in addition to Action.Add or ActionNewFolder.
                        // Unlike the callback below, this form does not test window focus.
                        action.CanExecute = new Func<bool>(() => actions.Contains("ActionFileNew") && (actions.Contains("Action.Add") || actions.Contains("ActionNewFolder")));
                        return action;
                    }), c =>
                    {
                        if (c is DelegateToolbarAction action)
                        {
                            action.CanExecute = new Func<bool>(() => focussedTopLevelWindow() && actions.Contains("ActionFileNew") && (actions.Contains("Action.Add") || actions.Contains("ActionNewFolder")));
                        }
                    }));
                }
            }

            // The button is shown when any of the three keys is present, but CanExecute accepts
            // only ActionAddFiles or ActionMenuAddFile. For example, a set holding just
            // ActionImportFile shows the button disabled.
            if (actions.Contains("ActionAddFiles") || actions.Contains("ActionMenuAddFile") || actions.Contains("ActionImportFile"))
            {
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuAddFile", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    var action = new DelegateToolbarAction(tr._("Öffnen/Anzeigen"), () =>
                    {
                        BaseItem baseItem;
                        if (!FileSystemActions.GetSelectedItem(viewHelper.FileSystemView, sender, out baseItem, true))
                        {
                            return;
                        }
                        FileSystemActions.ActionAddFile(viewHelper.FileSystemView, baseItem, viewHelper.FSExtension);
                    }, null, null)
                    {
                        // As the File group's IsDefault entry, this is the one marked as default
                        // among the add/scan file actions.
                        CanExecute = () => focussedTopLevelWindow() && (actions.Contains("ActionAddFiles") || actions.Contains("ActionMenuAddFile")),
                        Type = ToolbarEntryType.File,
                        IsDefault = true
                    };
                    return action;
                }), c =>
                {
                    if (c is DelegateToolbarAction action)
                    {
                        action.CanExecute = new Func<bool>(() => focussedTopLevelWindow() && (actions.Contains("ActionAddFiles") || actions.Contains("ActionMenuAddFile")));
                    }
                }));
            }

            // The same pattern applies here: ActionNewScan shows the button, but only ActionAddFiles
            // or ActionMenuScan enables it.
            if (actions.Contains("ActionAddFiles") || actions.Contains("ActionMenuScan") || actions.Contains("ActionNewScan"))
            {
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuScan", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    var action = new DelegateToolbarAction(tr._("Neuer Scan..."), () =>
                    {
                        BaseItem item;
                        if (!FileSystemActions.GetSelectedItem(viewHelper.FileSystemView, sender, out item, true))
                        {
                            return;
                        }
                        FileSystemActions.ActionScanFile(viewHelper.FileSystemView, item, viewHelper.FSExtension);
                    }, null, null)
                    {
                        CanExecute = () => focussedTopLevelWindow() && (actions.Contains("ActionAddFiles") || actions.Contains("ActionMenuScan")),
                        Type = ToolbarEntryType.File,
                        IsDefault = false
                    };
                    return action;
                }), c =>
                {
                    if (c is DelegateToolbarAction action)
                    {
                        action.CanExecute = new Func<bool>(() => focussedTopLevelWindow() && (actions.Contains("ActionAddFiles") || actions.Contains("ActionMenuScan")));
                    }
                }));
            }

            // Delete and Destroy share one targeting rule and both go to the Delete group. Delete
            // is marked IsDefault and Destroy is not.
            if (actions.Contains("ActionDelete"))
            {
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuDelete", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    var action = new DelegateToolbarAction(tr._("Löschen"), () =>
                    {
                        List<BaseItem> targetedItems;
                        // When the file list has focus, only the single item from GetSelectedItem
                        // is targeted. From any other focussed element, the whole selection from
                        // GetSelectedItems is used. In both branches, a false result from the
                        // lookup ends the click without effect.
                        if (viewHelper.FileSystemView.FocussedElement == ItemVisibility.Files)
                        {
                            BaseItem item;
                            if (!FileSystemActions.GetSelectedItem(viewHelper.FileSystemView, sender, out item, true))
                            {
                                return;
                            }
                            // A true result with a null item also ends the command, so this branch
                            // only reaches ActionDelete with one non-null item.
                            if (item is null)
                            {
                                return;
                            }
                            targetedItems = new List<BaseItem>();
                            targetedItems.Add(item);
                        }
                        else if (!FileSystemActions.GetSelectedItems(viewHelper.FileSystemView, sender, out targetedItems))
                        {
                            return;
                        }
                        FileSystemActions.ActionDelete(viewHelper.FileSystemView.Window, targetedItems);
                    }, null, null) { CanExecute = focussedTopLevelWindow, Type = ToolbarEntryType.Delete, IsDefault = true };
                    return action;
                }), null));
            }

            // Shown only with ActionDestroy. The targets are picked exactly as for
            // ActionMenuDelete before ActionDestroy runs on them.
            if (actions.Contains("ActionDestroy"))
            {
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuDestroy", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    var action = new DelegateToolbarAction(tr._("Endgültig löschen..."), () =>
                    {
                        List<BaseItem> targetedItems;
                        if (viewHelper.FileSystemView.FocussedElement == ItemVisibility.Files)
                        {
                            BaseItem item;
                            if (!FileSystemActions.GetSelectedItem(viewHelper.FileSystemView, sender, out item, true))
                            {
                                return;
                            }
                            if (item is null)
                            {
                                return;
                            }
                            targetedItems = new List<BaseItem>();
                            targetedItems.Add(item);
                        }
                        else if (!FileSystemActions.GetSelectedItems(viewHelper.FileSystemView, sender, out targetedItems))
                        {
                            return;
                        }
                        FileSystemActions.ActionDestroy(viewHelper.FileSystemView.Window, targetedItems, null);
                    }, null, null) { CanExecute = focussedTopLevelWindow, Type = ToolbarEntryType.Delete, IsDefault = false };
                    return action;
                }), null));
            }

            // Decides whether Open becomes the default file action. Worked cases: {ActionOpen} is
            // true through the second test. {ActionOpen, edit} fails the second test, so it needs
            // Action.Open or the third. {Action.Edit, ActionOpenContainingFolder} fails all three
            // tests and leads to the Edit branch below.
            bool openByDefault = actions.Contains("Action.Open")
                || (!actions.Contains("edit") && actions.Contains("ActionOpen"))
                || (!actions.Contains("Action.Edit") && actions.Contains("ActionOpenContainingFolder"));

            // Compare, Open and Edit form one if/else chain, so at most one of them is added per
            // call. ActionFileCompare2 wins even when openByDefault is true.
            if (actions.Contains("ActionFileCompare2"))
            {
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuCompare", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    var action = new DelegateToolbarAction(tr._("Vergleichen"), () =>
                    {
                        List<BaseItem> targetedItems;
                        // Compare always works on the multi-selection, whichever element has
                        // focus.
                        if (!FileSystemActions.GetSelectedItems(viewHelper.FileSystemView, sender, out targetedItems))
                        {
                            return;
                        }
                        FileSystemActions.ActionCompareFiles(viewHelper.FileSystemView.Window, targetedItems);
                    }, null, null) { CanExecute = focussedTopLevelWindow, Type = ToolbarEntryType.Compare, IsDefault = true };
                    return action;
                }), null));
            }
            else if (openByDefault)
            {
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuOpen", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    var action = new DelegateToolbarAction(tr._("Öffnen"), () =>
                    {
                        List<BaseItem> targetedItems;
                        // Open uses the multi-selection from GetSelectedItems, whichever element
                        // has focus.
                        if (!FileSystemActions.GetSelectedItems(viewHelper.FileSystemView, sender, out targetedItems))
                        {
                            return;
                        }
                        FileSystemActions.ActionOpenFiles(viewHelper.FileSystemView.Window, targetedItems, false);
                    }, null, null) { CanExecute = focussedTopLevelWindow, Type = ToolbarEntryType.Open, IsDefault = true };
                    return action;
                }), null));
            }
            else if (actions.Contains("edit") || actions.Contains("Action.Edit"))
            {
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuEdit", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    var action = new DelegateToolbarAction(tr._("Öffnen und Entsperren"), () =>
                    {
                        List<BaseItem> targetedItems;
                        if (!FileSystemActions.GetSelectedItems(viewHelper.FileSystemView, sender, out targetedItems))
                        {
                            return;
                        }
                        FileSystemActions.ActionEditFiles(viewHelper.FileSystemView.Window, targetedItems);
                    }, null, null) { CanExecute = focussedTopLevelWindow, Type = ToolbarEntryType.Edit, IsDefault = true };
                    return action;
                }), null));
            }

            // The set key tested is ActionFolderCheckin, while the helper key is
            // ActionMenuCheckout and the click calls ActionStopCheckouts. Lookups through the
            // helper must use the helper key.
            if (actions.Contains("ActionFolderCheckin"))
            {
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuCheckout", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    var action = new DelegateToolbarAction(tr._("Auschecken (in Bearbeitung)"), () =>
                    {
                        List<BaseItem> targetedItems;
                        if (!FileSystemActions.GetSelectedItems(viewHelper.FileSystemView, sender, out targetedItems))
                        {
                            return;
                        }
                        FileSystemActions.ActionStopCheckouts(viewHelper.FileSystemView.Window, targetedItems);
                    }, null, null) { CanExecute = focussedTopLevelWindow, Type = ToolbarEntryType.Checkout, IsDefault = true };
                    return action;
                }), null));
            }

            // CreateNewVersion
            if ((actions.Contains("ActionFolderVersion")))
            {
                // Goes to the Version group with IsDefault true. The archive action below shares
                // that group with IsDefault false.
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuVersions", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    var action = new DelegateToolbarAction(tr._("Neue Version erstellen..."), () =>
                    {
                        List<BaseItem> targetedItems;
                        if (!FileSystemActions.GetSelectedItems(viewHelper.FileSystemView, sender, out targetedItems))
                        {
                            return;
                        }
                        FileSystemActions.ActionCreateVersion(viewHelper.FileSystemView.Window, targetedItems, viewHelper.FSExtension);
                    }, null, null) { CanExecute = focussedTopLevelWindow, Type = ToolbarEntryType.Version, IsDefault = true, IconName = "Version" };
                    return action;
                }), null));
            }

            // Archive (7Z)
            if (actions.Contains("ActionFolderArchive"))
            {
                // This helper key is "Action.NewArchive", with a dot, unlike the "ActionMenu…"
                // keys used elsewhere. Any lookup of this action needs that exact string.
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("Action.NewArchive", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    var action = new DelegateToolbarAction(tr._("Neues Archiv (7Z)..."), () =>
                    {
                        List<BaseItem> targetedItems;
                        if (!FileSystemActions.GetSelectedItems(viewHelper.FileSystemView, sender, out targetedItems))
                        {
                            return;
                        }
                        FileSystemActions.ActionArchiveFiles(viewHelper.FileSystemView.Window, targetedItems);
                    }, null, null) { CanExecute = focussedTopLevelWindow, Type = ToolbarEntryType.Version, IsDefault = false, IconName = "ActionArchive64" };
                    return action;
                }), null));
            }

            // Everything from here to the end of the method needs an unrestricted set: mail,
            // links, help, web presences, logs, news, preview, info and connection management.
            if (!actions.Contains("Action.Restricted"))
            {
                if (!actions.Contains("Action.Restricted"))
                {
                    // Mail, SendTo and CopyLink go to the Copy group. The initializer enables each
                    // by focus alone, and the update callback adds the ActionOpen requirement.
                    actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuMail", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                    {
                        var action = new DelegateToolbarAction(tr._("OUTLOOK Mail"), () =>
                        {
                            List<BaseItem> targetedItems;
                            if (!FileSystemActions.GetSelectedItems(viewHelper.FileSystemView, sender, out targetedItems))
                            {
                                return;
                            }
                            // The mail is prepared inside a progress job that cannot be cancelled.
                            // targetedItems is captured by the job lambda, and the job's progress
                            // window is passed to BgJobs.MailTo.
                            ProgressWrapper.RunJob(viewHelper.FileSystemView.Window, tr._("E-Mail wird vorbereitet..."), progressWindow => BgJobs.MailTo(progressWindow, targetedItems), ProgressWindow.Options.NoCancel);
                        }, () => actions.Contains("ActionOpen"), null) { CanExecute = focussedTopLevelWindow, Type = ToolbarEntryType.Copy, IsDefault = false };
                        return action;
                    }), c =>
                    {
                        if (c is DelegateToolbarAction action)
                        {
                            action.CanExecute = new Func<bool>(() => focussedTopLevelWindow() && actions.Contains("ActionOpen"));
                        }
                    }));

                    actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuSendTo", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                    {
                        var action = new DelegateToolbarAction(tr._("Senden an"), () =>
                        {
                            List<BaseItem> targetedItems;
                            // Uses the same single-item-or-selection rule as ActionMenuDelete.
                            if (viewHelper.FileSystemView.FocussedElement == ItemVisibility.Files)
                            {
                                BaseItem item;
                                if (!FileSystemActions.GetSelectedItem(viewHelper.FileSystemView, sender, out item, true))
                                {
                                    return;
                                }
                                if (item is null)
                                {
                                    return;
                                }
                                targetedItems = new List<BaseItem>();
                                targetedItems.Add(item);
                            }
                            else if (!FileSystemActions.GetSelectedItems(viewHelper.FileSystemView, sender, out targetedItems))
                            {
                                return;
                            }
                            // MainActions.CreateLinks runs inside the job lambda, with the
                            // default-mail-client check evaluated there. Its links are then handed
                            // to BgJobs.MailLinks.
                            ProgressWrapper.RunJob(viewHelper.FileSystemView.Window, tr._("E-Mail wird vorbereitet..."), progressWindow => BgJobs.MailLinks(progressWindow, MainActions.CreateLinks(targetedItems, false, EMailClientDetection.IsOutlookDefaultMailClient(), true)), ProgressWindow.Options.NoCancel);
                        }, () => actions.Contains("ActionOpen"), null) { CanExecute = focussedTopLevelWindow, Type = ToolbarEntryType.Copy, IsDefault = false };
                        return action;
                    }), c =>
                    {
                        if (c is DelegateToolbarAction action)
                        {
                            action.CanExecute = new Func<bool>(() => focussedTopLevelWindow() && actions.Contains("ActionOpen"));
                        }
                    }));

                    actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuCopyLink", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                    {
                        var action = new DelegateToolbarAction(tr._("Link kopieren"), () =>
                        {
                            List<BaseItem> targetedItems;
                            if (viewHelper.FileSystemView.FocussedElement == ItemVisibility.Files)
                            {
                                BaseItem item;
                                if (!FileSystemActions.GetSelectedItem(viewHelper.FileSystemView, sender, out item, true))
                                {
                                    return;
                                }
                                if (item is null)
                                {
                                    return;
                                }
                                targetedItems = new List<BaseItem>();
                                targetedItems.Add(item);
                            }
                            else if (!FileSystemActions.GetSelectedItems(viewHelper.FileSystemView, sender, out targetedItems))
                            {
                                return;
                            }
                            // Copies links for the same targets directly, without a progress job.
                            MainActions.CopyLinks(targetedItems);
                        }, () => actions.Contains("ActionOpen"), null) { CanExecute = focussedTopLevelWindow, Type = ToolbarEntryType.Copy, IsDefault = false };
                        return action;
                    }), c =>
                    {
                        if (c is DelegateToolbarAction action)
                        {
                            action.CanExecute = new Func<bool>(() => focussedTopLevelWindow() && actions.Contains("ActionOpen"));
                        }
                    }));
                }

                // Hilfe
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuDocs", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    // Enabled only when Program.DocumentationLoaded is true. There is no focus
                    // test and no update callback, so a returned action keeps the predicate it was
                    // built with.
                    return new DelegateToolbarAction(tr._("Online Hilfe"), () =>
                    {
                        MainActions.ActionOpenDocumentation(viewHelper.FileSystemView.Window);
                    }, () => Program.DocumentationLoaded, null) { Type = ToolbarEntryType.Information, IsDefault = false };
                }), null));

                // WebPresences
                var linkedInPresence = m_availableWebPresences?.FirstOrDefault(a => a.Service == WebPresenceService.LinkedIn);
                // Both lookups use ?., so a null array yields null. When a service appears more
                // than once, FirstOrDefault picks its first entry.
                var facebookPresence = m_availableWebPresences?.FirstOrDefault(a => a.Service == WebPresenceService.Facebook);
                // The separator before the presences is added only if at least one of them exists.
                // It is a new SeparatorAction on each call, not one obtained through the helper.
                if (facebookPresence != null || linkedInPresence != null)
                {
                    actions_toolbar.AddOrInsert(new SeparatorAction(ToolbarEntryType.Information));
                    if (linkedInPresence != null)
                    {
                        actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuLinkedIn", (viewHelper) =>
                        {
                            // The closure reads linkedInPresence from this call. If the helper
                            // returns an action built earlier, that action keeps the label, icon
                            // and Url it was built with.
                            return new DelegateToolbarAction(linkedInPresence.DescriptionSmall, () =>
                            {
                                MainActions.VisitWebsite(viewHelper.FileSystemView.Window, linkedInPresence.Url);
                            }, null, null) { Type = ToolbarEntryType.Information, IsDefault = false, IconName = linkedInPresence.IconNameSmall };
                        }, null));
                    }
                    if (facebookPresence != null)
                    {
                        actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuFacebook", (viewHelper) =>
                        {
                            return new DelegateToolbarAction(facebookPresence.DescriptionSmall, () =>
                            {
                                MainActions.VisitWebsite(viewHelper.FileSystemView.Window, facebookPresence.Url);
                            }, null, null) { Type = ToolbarEntryType.Information, IsDefault = false, IconName = facebookPresence.IconNameSmall };
                        }, null));
                    }
                }

                // This helper-managed separator follows the help and presence entries in the
                // Information group, and it is added even when no presence exists.
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuDocsSeparator", (viewHelper) => new SeparatorAction(ToolbarEntryType.Information), null));

                // Sends the log files from the view's window. No CanExecute is set here.
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuSendLogs", (viewHelper) =>
                {
                    return new DelegateToolbarAction(tr._("Auswertung: Logs für DMS übermitteln"), () =>
                    {
                        MainActions.SendLogFiles(viewHelper.FileSystemView.Window);
                    }, null, null) { Type = ToolbarEntryType.Information, IsDefault = false };
                }, null));

                // Created directly, not through the helper. It separates SendLogs from the Info
                // entry added further down in the same Information group.
                actions_toolbar.AddOrInsert(new SeparatorAction(ToolbarEntryType.Information));

                // ActionUpdateApplication gates the news entry, which goes to the Update group.
                if (actions.Contains("ActionUpdateApplication"))
                {
                    actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuHistory", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                    {
                        var action = new DelegateToolbarAction(tr._("Aktuelle Neuigkeiten und Nachrichten"), () =>
                        {
                            // The window for the view's Window.Id is fetched or started through
                            // GetOrStartDMSWindow. If its Window is not a ParentWindowEx, the
                            // click shows nothing.
                            var parentWindow = Singleton<WindowManager, WindowManager>.Instance.GetOrStartDMSWindow(viewHelper.FileSystemView.Window.Id).Window as ParentWindowEx;
                            if (parentWindow != null)
                            {
                                Singleton<UpdateHandling, UpdateHandling>.Instance.ShowUpdateInformation(parentWindow);
                            }
                        }, null, null) { Type = ToolbarEntryType.Update, IsDefault = false, IconName = "TabGroupBlue" };
                        return action;
                    }), null));
                }

                // WebPresence featured
                if (actions.Contains("ActionMenuWebPresence") && FeaturedWebPresence != null)
                {
                    // FeaturedWebPresence is read again inside the lambdas. It is cached after its
                    // first non-null result, so these reads return the same presence as the null
                    // check above.
                    var featuredAction = hlp.GetOrCreateToolbarAction("ActionMenuWebPresence", (viewHelper) =>
                    {
                        return new DelegateToolbarAction(FeaturedWebPresence.DescriptionLarge, () =>
                        {
                            MainActions.GotoWebPresence(viewHelper.FileSystemView.Window, FeaturedWebPresence);
                        }, null, null) { Type = ToolbarEntryType.WebPresence, IsDefault = false, IconName = FeaturedWebPresence.IconNameLarge };
                    }, null);
                    // The large icon is loaded from a resource and set on each call, whether the
                    // action is new or was returned again by the helper. An empty IconLarge leaves
                    // ToolbarIcon as it was.
                    if (featuredAction is DelegateToolbarAction featuredDelegateAction && !String.IsNullOrEmpty(FeaturedWebPresence.IconLarge))
                    {
                        featuredDelegateAction.ToolbarIcon = Helper.GetResourceFileAsImageSource(FeaturedWebPresence.IconLarge, null);
                    }
                    actions_toolbar.AddOrInsert(featuredAction);
                }

                // Preview
                var preview = hlp.FileSystemView as IFileSystemPreviewView;
                // Only views that implement IFileSystemPreviewView and report PreviewAvailable get
                // the preview submenu.
                if (preview != null && preview.PreviewAvailable)
                {
                    actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuView", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                    {
                        // A SubMenu parent with no execute delegate; its three children each set
                        // PreviewWindowMode. Each child's last delegate compares the current mode
                        // with that child's own value, so at most one of the three is true at a
                        // time, and their enable delegate always returns true.
                        var action = new DelegateToolbarAction(tr._("Miniaturansicht"), null, null, null)
                        {
                            Type = ToolbarEntryType.SubMenu,
                            IsDefault = false,
                            ChildActions = new[]
                            {
                                new DelegateMenuAction(tr._("Vorschau interne"), () =>
                                {
                                    // preview was taken from this call's hlp, not from the
                                    // factory's viewHelper argument.
                                    preview.PreviewWindowMode = PreviewMode.Horizontal;
                                }, () => true, () => preview.PreviewWindowMode == PreviewMode.Horizontal)
                                {
                                    IconName = "ArrowRight"
                                },
                                new DelegateMenuAction(tr._("Vorschau unten"), () =>
                                {
                                    preview.PreviewWindowMode = PreviewMode.Vertical;
                                }, () => true, () => preview.PreviewWindowMode == PreviewMode.Vertical)
                                {
                                    IconName = "ArrowDown"
                                },
                                new DelegateMenuAction(tr._("Vorschau verbergen"), () =>
                                {
                                    preview.PreviewWindowMode = PreviewMode.None;
                                }, () => true, () => preview.PreviewWindowMode == PreviewMode.None)
                                {
                                    IconName = "ArrowHide"
                                }
                            }
                        };
                        return action;
                    }), null));
                }

                // Info
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuInfo", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    // Opens the about box. This entry sets no CanExecute.
                    var action = new DelegateToolbarAction(tr._("Infos"), () =>
                    {
                        MainActions.ShowAboutBox(viewHelper.FileSystemView.Window);
                    }, null, null) { Type = ToolbarEntryType.Information, IsDefault = false, IconName = "Info64" };
                    return action;
                }), null));

                // The three Connection entries are always shown when the set is unrestricted, and
                // each is enabled by its own key: ActionAddCloud, ActionAdd or ActionAddPAC. None
                // of them tests focus, and their callbacks restate the same predicate against this
                // call's set.
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuAddCloud", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    var action = new DelegateToolbarAction(tr._("DMS Cloud"), () =>
                    {
                        FileSystemActions.AddCloud(viewHelper.FileSystemView);
                    }, () => actions.Contains("ActionAddCloud"), null) { Type = ToolbarEntryType.Connection, IsDefault = false, IconName = "CloudLg" };
                    return action;
                }), c =>
                {
                    if (c is DelegateToolbarAction action)
                    {
                        action.CanExecute = new Func<bool>(() => actions.Contains("ActionAddCloud"));
                    }
                }));

                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuAddServer", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    var action = new DelegateToolbarAction(tr._("DMS Server"), () =>
                    {
                        FileSystemActions.AddServer(viewHelper.FileSystemView);
                    }, () => actions.Contains("ActionAdd"), null) { Type = ToolbarEntryType.Connection, IsDefault = false, IconName = "ComputerServer64" };
                    return action;
                }), c =>
                {
                    if (c is DelegateToolbarAction action)
                    {
                        action.CanExecute = new Func<bool>(() => actions.Contains("ActionAdd"));
                    }
                }));

                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuAddPAC", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    var action = new DelegateToolbarAction(tr._("PAC"), () =>
                    {
                        FileSystemActions.AddPAC(viewHelper.FileSystemView);
                    }, () => actions.Contains("ActionAddPAC"), null) { Type = ToolbarEntryType.Connection, IsDefault = false, IconName = "Datev64" };
                    return action;
                }), c =>
                {
                    if (c is DelegateToolbarAction action)
                    {
                        action.CanExecute = new Func<bool>(() => actions.Contains("ActionAddPAC"));
                    }
                }));

                // Trenner
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuConnectSeparator", (viewHelper) => new SeparatorAction(ToolbarEntryType.Connection), null));

                // Verbindung trennen
                if (actions.Contains("ActionDisconnect"))
                {
                    // Disconnect and Logout both call MainActions.DisconnectConnection on the
                    // selected item's Connection. They differ only in helper key, label and the
                    // set key that shows them.
                    actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionDisconnect", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                    {
                        var action = new DelegateToolbarAction(tr._("Verbindung trennen"), () =>
                        {
                            BaseItem item;
                            if (!FileSystemActions.GetSelectedItem(viewHelper.FileSystemView, sender, out item, true))
                            {
                                return;
                            }
                            MainActions.DisconnectConnection(viewHelper.FileSystemView.Window, item.Connection);
                        }, null, null) { Type = ToolbarEntryType.Connection, IsDefault = false };
                        return action;
                    }), null));
                }

                // Abmelden
                if (actions.Contains("ActionLogout"))
                {
                    actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuLogout", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                    {
                        var action = new DelegateToolbarAction(tr._("Abmelden"), () =>
                        {
                            BaseItem item;
                            if (!FileSystemActions.GetSelectedItem(viewHelper.FileSystemView, sender, out item, true))
                            {
                                return;
                            }
                            MainActions.DisconnectConnection(viewHelper.FileSystemView.Window, item.Connection);
                        }, null, null) { Type = ToolbarEntryType.Connection, IsDefault = false };
                        return action;
                    }), null));
                }

                // Always added when the set is unrestricted, but enabled only by
                // ActionRemoveConnection.
                actions_toolbar.AddOrInsert(hlp.GetOrCreateToolbarAction("ActionMenuRemoveConnection", new Func<FileSystemViewHelper, IToolbarAction>(delegate(FileSystemViewHelper viewHelper)
                {
                    var action = new DelegateToolbarAction(tr._("Verbindung entfernen"), () =>
                    {
                        BaseItem item;
                        if (!FileSystemActions.GetSelectedItem(viewHelper.FileSystemView, sender, out item, true))
                        {
                            return;
                        }
                        // The connection is removed through ConnectionManager only when
                        // DisconnectConnection returns true. On false, it stays registered.
                        if (MainActions.DisconnectConnection(viewHelper.FileSystemView.Window, item.Connection))
                        {
                            ConnectionManager.RemoveConnection(item.Connection, false);
                        }
                    }, () => actions.Contains("ActionRemoveConnection"), null) { Type = ToolbarEntryType.Connection, IsDefault = false };
                    return action;
                }), c =>
                {
                    if (c is DelegateToolbarAction action)
                    {
                        action.CanExecute = new Func<bool>(() => actions.Contains("ActionRemoveConnection"));
                    }
                }));
            }
            // A group that got no actions has no key at all, so a missing type means an empty
            // group.
            return actions_toolbar;
        }
        /// <summary>
        /// Files action under action.Type and creates that type's list on first use. Duplicates are
        /// not checked, so adding the same action twice lists it twice. A null action throws when
        /// action.Type is read.
        /// </summary>
        public static void AddOrInsert(this Dictionary<ToolbarEntryType, List<IToolbarAction>> dict, IToolbarAction action)
        {
            if (!dict.ContainsKey(action.Type))
            {
                dict[action.Type] = new List<IToolbarAction>();
            }
            dict[action.Type].Add(action);
        }

        /// <summary>
        /// A per-thread table of fallback Text and IconName for each ToolbarEntryType, built on the
        /// first read on each thread and never rebuilt. WebPresence gets an entry only if
        /// FeaturedWebPresence is non-null at that moment; otherwise indexing that type throws
        /// KeyNotFoundException on that thread.
        /// </summary>
        public static Dictionary<ToolbarEntryType, ToolbarActionDefaulValues> ToolbarDefaults
        {
            get
            {
                if (m_defaultValues is null)
                {
                    m_defaultValues = new Dictionary<ToolbarEntryType, ToolbarActionDefaulValues>();
                    m_defaultValues[ToolbarEntryType.File] = new ToolbarActionDefaulValues() { Text = tr._("Öffnen/Anzeigen"), IconName = "FileOpenWrite64" };
                    m_defaultValues[ToolbarEntryType.Compare] = new ToolbarActionDefaulValues() { Text = tr._("Vergleichen"), IconName = "Compare64" };
                    m_defaultValues[ToolbarEntryType.Version] = new ToolbarActionDefaulValues() { Text = tr._("Neue Version erstellen..."), IconName = "Version" };
                    m_defaultValues[ToolbarEntryType.Delete] = new ToolbarActionDefaulValues() { Text = tr._("Löschen"), IconName = "Delete64" };
                    m_defaultValues[ToolbarEntryType.Edit] = new ToolbarActionDefaulValues() { Text = tr._("Öffnen und Entsperren"), IconName = "FileEdit64" };
                    m_defaultValues[ToolbarEntryType.Box] = new ToolbarActionDefaulValues() { Text = tr._("Erstellen/Hinzufügen"), IconName = "HardDriveWrite64" };
                    m_defaultValues[ToolbarEntryType.Open] = new ToolbarActionDefaulValues() { Text = tr._("Öffnen"), IconName = "FileOpen64" };
                    m_defaultValues[ToolbarEntryType.Copy] = new ToolbarActionDefaulValues() { Text = tr._("Senden An"), IconName = "MailSend64" };
                    m_defaultValues[ToolbarEntryType.Checkout] = new ToolbarActionDefaulValues() { Text = tr._("Auschecken (in Bearbeitung)"), IconName = "Checkout64" };
                    m_defaultValues[ToolbarEntryType.Information] = new ToolbarActionDefaulValues() { Text = tr._("Infos"), IconName = "Help64" };
                    m_defaultValues[ToolbarEntryType.Connection] = new ToolbarActionDefaulValues() { Text = tr._("Hinzufügen"), IconName = "Connection64" };
                    m_defaultValues[ToolbarEntryType.SubMenu] = new ToolbarActionDefaulValues() { Text = tr._("Submenu"), IconName = "SubMenu" };
                    m_defaultValues[ToolbarEntryType.Update] = new ToolbarActionDefaulValues() { Text = tr._("Aktuelle Neuigkeiten und Nachrichten"), IconName = "TabGroupBlue" };
                    m_defaultValues[ToolbarEntryType.NewDocument] = new ToolbarActionDefaulValues() { Text = tr._("Neues Dokument"), IconName = "FileNew64" };
                    m_defaultValues[ToolbarEntryType.Print] = new ToolbarActionDefaulValues() { Text = tr._("Drucken"), IconName = "Print64" };
                    m_defaultValues[ToolbarEntryType.CopyTo] = new ToolbarActionDefaulValues() { Text = tr._("Kopieren nach"), IconName = "CopyTo64" };
                    m_defaultValues[ToolbarEntryType.Preview] = new ToolbarActionDefaulValues() { Text = tr._("Vorschau"), IconName = "Preview64" };
                    m_defaultValues[ToolbarEntryType.Cut] = new ToolbarActionDefaulValues() { Text = tr._("Ausschneiden"), IconName = "Cut64" };
                    m_defaultValues[ToolbarEntryType.Paste] = new ToolbarActionDefaulValues() { Text = tr._("Einfügen"), IconName = "Paste64" };
                    m_defaultValues[ToolbarEntryType.Duplicate] = new ToolbarActionDefaulValues() { Text = tr._("Duplizieren"), IconName = "Duplicate64" };
                    m_defaultValues[ToolbarEntryType.Move] = new ToolbarActionDefaulValues() { Text = tr._("Verschieben"), IconName = "Move64" };
                    m_defaultValues[ToolbarEntryType.Rename] = new ToolbarActionDefaulValues() { Text = tr._("Umbenennen"), IconName = "Rename64" };
                    m_defaultValues[ToolbarEntryType.Mail] = new ToolbarActionDefaulValues() { Text = tr._("Per E-Mail senden"), IconName = "mail" };

                    if (FeaturedWebPresence != null)
                    {
                        m_defaultValues[ToolbarEntryType.WebPresence] =
                            new ToolbarActionDefaulValues()
                            {
                                Text = FeaturedWebPresence.DescriptionLarge, IconName = FeaturedWebPresence.IconNameLarge
                            };
                    }
                }
                return m_defaultValues;
            }
        }

        /// <summary>
        /// Chooses the featured presence on the first read with at least one available entry, then
        /// caches it. With exactly one entry, that entry is used and nothing is saved. With
        /// several, the choice starts at the m_defaultWebPresenceService entry, or the first entry,
        /// and moves to the successor of the saved LastFeaturedWebPresence when that successor is
        /// available. The choice is then written back and the settings saved.
        /// </summary>
        public static WebPresence FeaturedWebPresence
        {
            get
            {
                if (m_featuredWebPresence is null && m_availableWebPresences?.Length > 0)
                {
                    if (m_availableWebPresences.Length == 1)
                    {
                        m_featuredWebPresence = m_availableWebPresences.FirstOrDefault();
                    }
                    else
                    {
                        // Example: entries for Paypal and LinkedIn, saved value "Facebook". The
                        // start pick is the Paypal entry and the successor is LinkedIn, which
                        // exists, so LinkedIn is featured and "LinkedIn" is saved. On the next run
                        // the successor is Paypal.
                        var paypalWebPresence = m_availableWebPresences.FirstOrDefault(a => a.Service == m_defaultWebPresenceService) ?? m_availableWebPresences.FirstOrDefault();
                        var lastFeaturedSetting = Properties.Settings.Default.LastFeaturedWebPresence;
                        // Enum.TryParse also accepts numeric text, so a saved "1" reads as
                        // Facebook, and an undefined "7" still parses and falls to the default
                        // case of the successor switch. Matching is case-sensitive, so a name with
                        // different casing fails and the start pick stays.
                        if (!String.IsNullOrEmpty(lastFeaturedSetting) && Enum.TryParse(lastFeaturedSetting, out WebPresenceService service))
                        {
                            var nextFeaturedService = GetNextFeaturedWebPresenceService(service);
                            // If the successor has no entry, the start pick is kept; the rotation
                            // does not skip on to the next available service. Example: entries
                            // Paypal and Facebook, saved "Facebook". The successor LinkedIn is
                            // missing, so Paypal is used and saved, and the next run moves on to
                            // Facebook.
                            paypalWebPresence = m_availableWebPresences.FirstOrDefault(a => a.Service == nextFeaturedService) ?? paypalWebPresence;
                        }
                        m_featuredWebPresence = paypalWebPresence;
                        if (paypalWebPresence != null)
                        {
                            // Saved as the member name, so renaming an enum member makes older
                            // saved values fail to parse, and the start pick is then used.
                            Properties.Settings.Default.LastFeaturedWebPresence = Enum.GetName(typeof(WebPresenceService), paypalWebPresence.Service);
                            Properties.Settings.Default.Save();
                        }
                    }
                }
                return m_featuredWebPresence;
            }
        }

        /// <summary>
        /// A fixed cycle of Paypal, then Facebook, then LinkedIn, then back to Paypal. Any other
        /// value maps to m_defaultWebPresenceService.
        /// </summary>
        private static WebPresenceService GetNextFeaturedWebPresenceService(WebPresenceService lastFeaturedService)
        {
            switch (lastFeaturedService)
            {
                case WebPresenceService.Paypal:
                    return WebPresenceService.Facebook;
                case WebPresenceService.Facebook:
                    return WebPresenceService.LinkedIn;
                case WebPresenceService.LinkedIn:
                    return WebPresenceService.Paypal;
                default:
                    return m_defaultWebPresenceService;
            }
        }

        /// <summary>
        /// Data for one presence. DescriptionSmall, IconNameSmall and Url feed the Information
        /// entries. DescriptionLarge and IconNameLarge feed the featured button and the WebPresence
        /// default. IconLarge is a resource path loaded as the featured button's image.
        /// </summary>
        public class WebPresence
        {
            public WebPresenceService Service { get; set; }
            public string Url { get; set; }
            public string DescriptionSmall { get; set; }
            public string DescriptionLarge { get; set; }
            public string IconSmall { get; set; }
            public string IconLarge { get; set; }
            public string IconNameSmall { get; set; }
            public string IconNameLarge { get; set; }
        }

        /// <summary>
        /// The explicit values matter because Enum.TryParse accepts them when the saved setting
        /// holds numeric text.
        /// </summary>
        public enum WebPresenceService
        {
            Paypal = 0,
            Facebook = 1,
            LinkedIn = 2,
        }
    }
}
