/*
 * Fluent extension methods configure an FSContextMenuAction and return the same instance, so calls
 * can be chained onto its constructor. The predicate setters build closures over
 * ViewActions.DefaultActions. The Command* overloads wrap a typed callback into the untyped Cmd
 * delegate: at click time they resolve the selected item, the selected items, or a parent with its
 * children from the helper's FileSystemView, and skip the callback when that lookup fails. The
 * Build* methods turn a configured action into DevExpress bar items whose click handler calls Cmd
 * with the clicked source and a helper fetched fresh from the given factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Xpf.Bars;

namespace TorroNix.FileView;

internal static class FSContextMenuActionExt
{
    /// <summary>
    /// Stores the gesture as text only; it is parsed into a KeyGesture later, when BuildButton or
    /// BuildCheck runs.
    /// </summary>
    public static FSContextMenuAction Key(this FSContextMenuAction rv, string keyGesture)
    {
        rv.KeyGesture = keyGesture;
        return rv;
    }

    /// <summary>
    /// Every setter here replaces the previous predicate, so chaining VisibleAnd and then VisibleOr
    /// keeps only the latter. Example: with keys Copy and Paste and DefaultActions holding only
    /// Copy, this gives false and VisibleOr gives true. With no keys, All yields true and Any
    /// yields false.
    /// </summary>
    public static FSContextMenuAction VisibleAnd(this FSContextMenuAction rv, params string[] keys)
    {
        rv.IsVisible = (a) => keys.All(key => a.DefaultActions.Contains(key));

        return rv;
    }

    public static FSContextMenuAction VisibleOr(this FSContextMenuAction rv, params string[] keys)
    {
        rv.IsVisible = (a) => keys.Any(key => a.DefaultActions.Contains(key));

        return rv;
    }

    public static FSContextMenuAction Visible(this FSContextMenuAction rv, Func<ViewActions, bool> func)
    {
        rv.IsVisible = func;

        return rv;
    }

    /// <summary>
    /// Same key rules as VisibleAnd and VisibleOr, applied to the enabled predicate instead.
    /// </summary>
    public static FSContextMenuAction EnabledAnd(this FSContextMenuAction rv, params string[] keys)
    {
        rv.IsEnabled = (a) => keys.All(key => a.DefaultActions.Contains(key));

        return rv;
    }

    public static FSContextMenuAction EnabledOr(this FSContextMenuAction rv, params string[] keys)
    {
        rv.IsEnabled = (a) => keys.Any(key => a.DefaultActions.Contains(key));

        return rv;
    }

    public static FSContextMenuAction Enabled(this FSContextMenuAction rv, Func<ViewActions, bool> func)
    {
        rv.IsEnabled = func;

        return rv;
    }

    /// <summary>
    /// Same key rules again, this time for the highlight predicate.
    /// </summary>
    public static FSContextMenuAction HighlightAnd(this FSContextMenuAction rv, params string[] keys)
    {
        rv.DoHighlight = (a) => keys.All(key => a.DefaultActions.Contains(key));

        return rv;
    }

    public static FSContextMenuAction HighlightOr(this FSContextMenuAction rv, params string[] keys)
    {
        rv.DoHighlight = (a) => keys.Any(key => a.DefaultActions.Contains(key));

        return rv;
    }

    public static FSContextMenuAction Highlight(this FSContextMenuAction rv, Func<ViewActions, bool> func)
    {
        rv.DoHighlight = func;

        return rv;
    }

    /// <summary>
    /// Wraps the fixed text in a delegate that ignores the ViewActions, so both ToolTip overloads
    /// feed the same DoToolTip property.
    /// </summary>
    public static FSContextMenuAction ToolTip(this FSContextMenuAction rv, string text)
    {
        rv.DoToolTip = (a) => text;

        return rv;
    }

    public static FSContextMenuAction ToolTip(this FSContextMenuAction rv, Func<ViewActions, string> ac)
    {
        rv.DoToolTip = ac;

        return rv;
    }

    public static FSContextMenuAction CheckState(this FSContextMenuAction rv, Func<ViewActions, bool?> ac)
    {
        rv.DoCheckState = ac;

        return rv;
    }

    /// <summary>
    /// Only a constant form exists for the disabled tooltip; like the other setters, it overwrites
    /// any earlier DoDisabledToolTip.
    /// </summary>
    public static FSContextMenuAction DisabledToolTip(this FSContextMenuAction rv, string text)
    {
        rv.DoDisabledToolTip = (a) => text;

        return rv;
    }

    /// <summary>
    /// Sets Cmd directly: the callback receives the click source object chosen in BuildButton or
    /// BuildCheck and the current helper, with no selection lookup.
    /// </summary>
    public static FSContextMenuAction Command(this FSContextMenuAction rv, Action<object, FileSystemViewHelper> command)
    {
        rv.Cmd = command;

        return rv;
    }

    /// <summary>
    /// Resolves one item through FileSystemActions.GetSelectedItem with true as its last argument,
    /// where CommandItem passes false. When the lookup fails, the click returns without calling the
    /// callback.
    /// </summary>
    public static FSContextMenuAction CommandParent(this FSContextMenuAction rv, Action<IFileSystemView, SystemItems.BaseItem, IFSExtension> command)
    {
        rv.Cmd = (a, b) => {
            if (!FileSystemActions.GetSelectedItem(b.FileSystemView, a, out SystemItems.BaseItem i, true)) return;
            command(b.FileSystemView, i, b.FSExtension);
        };

        return rv;
    }

    public static FSContextMenuAction CommandParent(this FSContextMenuAction rv, Action<IFileSystemView, SystemItems.BaseItem> command)
    {
        rv.Cmd = (a, b) => {
            if (!FileSystemActions.GetSelectedItem(b.FileSystemView, a, out SystemItems.BaseItem i, true)) return;
            command(b.FileSystemView, i);
        };

        return rv;
    }

    /// <summary>
    /// Lookups for several items go through GetSelectedItems, and a failed lookup ends the click
    /// silently. The overloads differ only in passing the view or its Window and in whether the
    /// helper's FSExtension is appended.
    /// </summary>
    public static FSContextMenuAction CommandItems(this FSContextMenuAction rv, Action<IFileSystemView, List<SystemItems.BaseItem>> command)
    {
        rv.Cmd = (a, b) => {
            if (!FileSystemActions.GetSelectedItems(b.FileSystemView, a, out List<SystemItems.BaseItem> i)) return;
            command(b.FileSystemView, i);
        };

        return rv;
    }

    public static FSContextMenuAction CommandItems(this FSContextMenuAction rv, Action<MelnoTec.DMS.ClientPlugin.API.IParentWindow, List<SystemItems.BaseItem>> command)
    {
        rv.Cmd = (a, b) => {
            // This overload also returns when the helper is null, before looking up items, so b
            // and i are known to be set when the callback runs.
            if (b == null || !FileSystemActions.GetSelectedItems(b.FileSystemView, a, out List<SystemItems.BaseItem>? i)) return;
            command(b!.FileSystemView.Window, i!);
        };

        return rv;
    }

    public static FSContextMenuAction CommandItems(this FSContextMenuAction rv, Action<IFileSystemView, List<SystemItems.BaseItem>, IFSExtension> command)
    {
        rv.Cmd = (a, b) => {
            if (!FileSystemActions.GetSelectedItems(b.FileSystemView, a, out List<SystemItems.BaseItem>? i)) return;
            command(b.FileSystemView, i, b.FSExtension);
        };

        return rv;
    }

    public static FSContextMenuAction CommandItems(this FSContextMenuAction rv, Action<MelnoTec.DMS.ClientPlugin.API.IParentWindow, List<SystemItems.BaseItem>, IFSExtension> command)
    {
        rv.Cmd = (a, b) => {
            if (!FileSystemActions.GetSelectedItems(b.FileSystemView, a, out List<SystemItems.BaseItem>? i)) return;
            command(b.FileSystemView.Window, i, b.FSExtension);
        };

        return rv;
    }


    /// <summary>
    /// Asks the view itself for the selected item together with its child list. The callback runs
    /// only when the lookup succeeds and the list has at least one entry, so callbacks can rely on
    /// a non-empty list.
    /// </summary>
    public static FSContextMenuAction CommandChildItems(this FSContextMenuAction rv, Action<IFileSystemView, SystemItems.BaseItem, List<SystemItems.BaseItem>> command)
    {
        rv.Cmd = (a, b) => {
            if (!b.FileSystemView.GetSelectedItem(a, true, out SystemItems.BaseItem? i, out List<SystemItems.BaseItem>? ii)) return;
            if (ii == null || ii.Count == 0) return; /// Items vorhanden?
            command(b.FileSystemView, i, ii);
        };

        return rv;
    }

    public static FSContextMenuAction CommandChildItems(this FSContextMenuAction rv, Action<MelnoTec.DMS.ClientPlugin.API.IParentWindow, SystemItems.BaseItem, List<SystemItems.BaseItem>> command)
    {
        rv.Cmd = (a, b) => {
            if (!b.FileSystemView.GetSelectedItem(a, true, out SystemItems.BaseItem? i, out List<SystemItems.BaseItem>? ii)) return;
            if (ii == null || ii.Count == 0) return; /// Items vorhanden?
            command(b.FileSystemView.Window, i, ii);
        };

        return rv;
    }

    public static FSContextMenuAction CommandChildItems(this FSContextMenuAction rv, Action<IFileSystemView, SystemItems.BaseItem, List<SystemItems.BaseItem>, IFSExtension> command)
    {
        rv.Cmd = (a, b) => {
            if (!b.FileSystemView.GetSelectedItem(a, true, out SystemItems.BaseItem? i, out List<SystemItems.BaseItem>? ii)) return;
            if (ii == null || ii.Count == 0) return; /// Items vorhanden?
            command(b.FileSystemView, i, ii, b.FSExtension);
        };

        return rv;
    }

    public static FSContextMenuAction CommandChildItems(this FSContextMenuAction rv, Action<MelnoTec.DMS.ClientPlugin.API.IParentWindow, SystemItems.BaseItem, List<SystemItems.BaseItem>, IFSExtension> command)
    {
        rv.Cmd = (a, b) => {
            if (!b.FileSystemView.GetSelectedItem(a, true, out SystemItems.BaseItem? i, out List<SystemItems.BaseItem>? ii)) return;
            if (ii == null || ii.Count == 0) return; /// Items vorhanden?
            command(b.FileSystemView.Window, i, ii, b.FSExtension);
        };

        return rv;
    }


    /// <summary>
    /// Passes false as the last argument of GetSelectedItem, unlike CommandParent. Of the three
    /// CommandItem overloads, only this one also returns early when the helper is null.
    /// </summary>
    public static FSContextMenuAction CommandItem(this FSContextMenuAction rv, Action<IFileSystemView, SystemItems.BaseItem> command)
    {
        rv.Cmd = (a, b) => {
            if (b == null || !FileSystemActions.GetSelectedItem(b.FileSystemView, a, out SystemItems.BaseItem? i, false)) return;
            command(b.FileSystemView, i);
        };

        return rv;
    }

    public static FSContextMenuAction CommandItem(this FSContextMenuAction rv, Action<MelnoTec.DMS.ClientPlugin.API.IParentWindow, SystemItems.BaseItem> command)
    {
        rv.Cmd = (a, b) => {
            if (!FileSystemActions.GetSelectedItem(b.FileSystemView, a, out SystemItems.BaseItem? i, false)) return;
            command(b.FileSystemView.Window, i);
        };

        return rv;
    }

    public static FSContextMenuAction CommandItem(this FSContextMenuAction rv, Action<IFileSystemView, SystemItems.BaseItem, IFSExtension> command)
    {
        rv.Cmd = (a, b) => {
            if (!FileSystemActions.GetSelectedItem(b.FileSystemView, a, out SystemItems.BaseItem? i, false)) return;
            command(b.FileSystemView, i, b.FSExtension);
        };

        return rv;
    }


    /// <summary>
    /// Sets content, tag and data context all to the action, so bindings and handlers on the item
    /// can reach it.
    /// </summary>
    public static BarButtonItem BuildButton(this FSContextMenuAction cma, Func<FileSystemViewHelper> getHelper)
    {
        BarButtonItem mi = new BarButtonItem {
            Content = cma.Name,
            Tag = cma,
            DataContext = cma
        };

        // The glyph template is looked up under the key IconTemplate in
        // FileViewMenuActions.Resources; the as cast leaves it null if that resource is missing or
        // is not a DataTemplate.
        if (cma.IconName != null || cma.Image != null)
            mi.GlyphTemplate = FileViewMenuActions.Resources[nameof(FileItemResizingTabControl.IconTemplate)] as DataTemplate;

        // When the item sits in a link that has a parent, the parent is passed as the source,
        // otherwise the sender is. getHelper runs on each click, so the command sees the current
        // helper rather than one captured at build time.
        if (cma.Cmd != null)
            mi.ItemClick += (a, b) => cma.Cmd(b.Link == null || b.Link.Parent == null ? a : b.Link.Parent, getHelper());

        // KeyGestureConverter parses text such as Ctrl+C; a string it cannot parse makes it throw
        // while the item is being built.
        if (!string.IsNullOrEmpty(cma.KeyGesture))
            mi.KeyGesture = (System.Windows.Input.KeyGesture?)new System.Windows.Input.KeyGestureConverter().ConvertFromString(cma.KeyGesture);

        return mi;
    }

    /// <summary>
    /// Builds the same way as BuildButton but with a BarCheckItem and without a glyph template; the
    /// declared return type stays BarButtonItem.
    /// </summary>
    public static BarButtonItem BuildCheck(this FSContextMenuAction cma, Func<FileSystemViewHelper> getHelper)
    {
        BarButtonItem mi = new BarCheckItem {
            Content = cma.Name,
            Tag = cma,
            DataContext = cma
        };

        if (cma.Cmd != null)
            mi.ItemClick += (a, b) => cma.Cmd(b.Link == null || b.Link.Parent == null ? a : b.Link.Parent, getHelper());

        if (!string.IsNullOrEmpty(cma.KeyGesture))
            mi.KeyGesture = (System.Windows.Input.KeyGesture?)new System.Windows.Input.KeyGestureConverter().ConvertFromString(cma.KeyGesture);

        return mi;
    }

    /// <summary>
    /// Builds a submenu that carries only content, tag and data context; it gets no click handler
    /// and no key gesture.
    /// </summary>
    public static BarSubItem BuildMenu(this FSContextMenuAction cma)
    {
        BarSubItem mi = new BarSubItem {
            Content = cma.Name,
            Tag = cma,
            DataContext = cma
        };

        return mi;
    }
}
