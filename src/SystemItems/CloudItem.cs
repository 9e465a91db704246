/*
 * Server node for a cloud connection. It sorts at level 200, can be renamed, and labels itself
 * with the signed-in user.
 */
namespace TorroNix.SystemItems;


using TorroNix.Types;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;

[IconData(name = @"Server")]
class CloudItem : ServerItem
{
    public CloudItem(SystemConnection conn)
        : base(conn)
    {
        this.IconName = @"Server";
    }

    protected override uint SortLevel
    {
        get
        {
            return 200;
        }
    }

    public override bool CanRename
    {
        get
        {
            return true;
        }
    }

    public override string LabelString
    {
        get
        {
            var conn = this.Connection;

            // Both names are read under a lock on the connection. The content connection's display
            // name wins over the user name, and each is wrapped between the ServerItem_As and
            // ServerItem_RBrace texts; when both are blank, the label is empty.
            lock (conn)
            {
                if (!string.IsNullOrWhiteSpace(conn.ContentConnection?.UserDisplayName))
                    return Resources.Texts.ServerItem_As + conn.ContentConnection?.UserDisplayName + Resources.Texts.ServerItem_RBrace;
                if (!string.IsNullOrWhiteSpace(conn.UserName))
                    return Resources.Texts.ServerItem_As + conn.UserName + Resources.Texts.ServerItem_RBrace;
            }

            return string.Empty;
        }
    }

    protected override string GetBaseIcon()
    {
        return @"Server";
    }

}
