/*
 * Shows one pinned member of a checkout group as a version entry. It wraps a VersionItem built
 * from the server's VersionInfo, while its name, version text and local file come from the group
 * member.
 */
namespace TorroNix.SystemItems;

using System;
using System.IO;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection.Types;
using Types;

class CheckoutGroupVersionItem : ProxyItem, IActionItem
{
    CheckoutGroup.Item item;
    CheckoutGroup group;

    public CheckoutGroupVersionItem(BaseItem parent, VersionInfo vi, CheckoutGroup group, CheckoutGroup.Item item)
        : base(new VersionItem(parent.Connection, vi, parent), parent)
    {
        this.item = item;
        this.group = group;

        this.Type = FileTypeNames.GetExtensionTypeName(Name);

        var loadDelegate = new Action(LoadIcon);
        // When no system icon is cached for the extension, the default icon is shown at once and
        // the real one is loaded later through the dispatcher; otherwise the icon is loaded right
        // away.
        if (!MainActions.IconWrapper.HasCachedSystemIconForExtension(Path.GetExtension(Name)))
        {
            this.Image = MainActions.IconWrapper.DefaultIcon;
            MainActions.Dispatcher.BeginInvoke(loadDelegate);
        }
        else
        {
            loadDelegate();
        }
    }

    public override string Name
    {
        get
        {
            return item.FileName;
        }
    }

    public override void SetName(IParentWindow pwin, string value)
    {
    }

    public string LocalFile
    {
        get
        {
            // The path is the member's file name under the group's local path; null is returned
            // when no file exists there.
            var absPath = UtilityFunctions.PathFileCombine(group.LocalPath, item.FileName);
            return File.Exists(absPath) ? absPath : null;
        }
    }

    public override string VersionString
    {
        get
        {
            return item.Version.ToString(1, this.Connection.Configuration.DisplayedVersionFields);
        }
    }

    protected override uint SortLevel
    {
        get
        {
            // Level 1000 sorts these entries apart from the group node, which uses 100.
            return 1000;
        }
    }

    private void LoadIcon()
    {
        this.Image = MainActions.IconWrapper.getSystemIconForExtension(Path.GetExtension(Name));
    }
}
