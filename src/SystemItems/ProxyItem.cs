/*
 * Wraps an existing BaseItem under its own id and a parent of the caller's choosing, so one item
 * can appear in a second place in the tree. Names, images, dates, display strings, load state,
 * child counts, child listing and updates all read and write through to the wrapped item.
 * Action-related members forward to the wrapped item when it implements IActionItem and throw
 * NotImplementedException otherwise. Is and As unwrap chains of proxies, so type tests see the
 * underlying item.
 */
using System;
using System.Threading.Tasks;
using TorroNix.Collections;
using MelnoTec.DMS.ClientPlugin.API;
using System.Windows.Media;
using MelnoTec.DMS.Connection.Commands.ExtObjects;
using MelnoTec.Common;

namespace TorroNix.SystemItems
{
    /// <summary>
    /// Proxy item allowing for customized item attributes
    /// </summary>
    internal class ProxyItem : BaseItem
    {
        private BaseItem baseitem;
        private IActionItem actionitem;

        /// <summary>
        /// The id becomes proxy_ plus the wrapped id, keeping it distinct from the original; Type
        /// is copied once here, while the other attributes are read live.
        /// </summary>
        public ProxyItem(BaseItem item, BaseItem parent)
            : base(item.Connection, "proxy_" + item.Id)
        {
            Parent = parent;
            Type = item.Type;
            baseitem = item;
            // Null when the wrapped item does not implement IActionItem; every action member below
            // checks this before forwarding.
            actionitem = baseitem as IActionItem;
        }

        /// <summary>
        /// Follows Item links through any depth of nested proxies before the type test, so a proxy
        /// of a proxy of a T still counts as a T.
        /// </summary>
        public static bool Is<T>(object obj) where T : BaseItem
        {
            while (obj is ProxyItem)
                obj = (obj as ProxyItem).Item;
            return obj is T;
        }

        /// <summary>
        /// Unwraps the same way as Is; returns null when the innermost item is not a T.
        /// </summary>
        public static T As<T>(object obj) where T : BaseItem
        {
            while (obj is ProxyItem)
                obj = (obj as ProxyItem).Item;
            return obj as T;
        }

        public BaseItem Item => baseitem;

        public override string Name => baseitem.Name;

        public override void SetName(IParentWindow pwin, string value)
        {
            baseitem.SetName(pwin, value);
        }

        /// <summary>
        /// Setting the image on the proxy replaces the wrapped item's image, so the original item
        /// changes too.
        /// </summary>
        public override ImageSource Image
        {
            get => baseitem.Image;
            set => baseitem.Image = value;
        }

        public override string DisplayIconName => baseitem.DisplayIconName;

        public override DateTime? Date => baseitem.Date;

        public override string DateString => baseitem.DateString;

        /// <summary>
        /// Writes to LoadFailed and to the two counts below also land on the wrapped item, not on
        /// the proxy.
        /// </summary>
        public override bool LoadFailed
        {
            get => baseitem.LoadFailed;
            set => baseitem.LoadFailed = value;
        }

        public override uint NumChildren
        {
            get => baseitem.NumChildren;

            set => baseitem.NumChildren = value;
        }

        public override uint NumContainers
        {
            get => baseitem.NumContainers;

            set => baseitem.NumContainers = value;
        }

        public override string StateString => baseitem.StateString;

        public override string UserString => baseitem.UserString;

        public override string VersionString => baseitem.VersionString;

        public override void Update()
        {
            baseitem.Update();
        }


        /// <summary>
        /// From here on, each member is answered by the wrapped item's IActionItem implementation.
        /// Without one, the member throws NotImplementedException, so these members work only on
        /// proxies of action items.
        /// </summary>
        public virtual string ParentId
        { get { if (actionitem != null) return actionitem.ParentId; throw new NotImplementedException(); } }

        public virtual string FileId
        { get { if (actionitem != null) return actionitem.FileId; throw new NotImplementedException(); } }

        public virtual string FileName
        { get { if (actionitem != null) return actionitem.FileName; throw new NotImplementedException(); } }

        public virtual CKVersion Version
        { get { if (actionitem != null) return actionitem.Version; throw new NotImplementedException(); } }

        public virtual byte[] Hash
        { get { if (actionitem != null) return actionitem.Hash; throw new NotImplementedException(); } }

        public virtual Int64 Size
        { get { if (actionitem != null) return actionitem.Size; throw new NotImplementedException(); } }

        public virtual bool IsVersion
        { get { if (actionitem != null) return actionitem.IsVersion; throw new NotImplementedException(); } }

        public bool CanDatevExport
        { get { if (actionitem != null) return actionitem.CanDatevExport; throw new NotImplementedException(); } }

        public virtual bool IsFavorite
        { get { if (actionitem != null) return actionitem.IsFavorite; throw new NotImplementedException(); } }

        public virtual bool AlertUserOnChange
        { get { if (actionitem != null) return actionitem.AlertUserOnChange; throw new NotImplementedException(); } }

        public bool CreateVersionCreate
        { get { if (actionitem != null) return actionitem.CreateVersionCreate; throw new NotImplementedException(); } }

        public bool CreateVersionCheckin
        { get { if (actionitem != null) return actionitem.CreateVersionCheckin; throw new NotImplementedException(); } }

        public bool AutomaticOCR
        { get { if (actionitem != null) return actionitem.AutomaticOCR; throw new NotImplementedException(); } }

        public virtual bool HasFileDeps(bool forEdit)
        {
            if (actionitem != null) return actionitem.HasFileDeps(forEdit);
            throw new NotImplementedException();
        }

        public virtual FileGroupList GetDeps(bool forEdit)
        {
            if (actionitem != null) return actionitem.GetDeps(forEdit);

            throw new NotImplementedException();
        }

        public virtual bool CanOpen
        { get { if (actionitem != null) return actionitem.CanOpen; throw new NotImplementedException(); } }

        public virtual bool CanEdit
        { get { if (actionitem != null) return actionitem.CanEdit; throw new NotImplementedException(); } }

        public virtual bool CanCreateVersion
        { get { if (actionitem != null) return actionitem.CanCreateVersion; throw new NotImplementedException(); } }

        public virtual bool CanRename
        { get { if (actionitem != null) return actionitem.CanRename; throw new NotImplementedException(); } }

        public virtual bool CanArchive
        { get { if (actionitem != null) return actionitem.CanArchive; throw new NotImplementedException(); } }

        public virtual bool CanRevertTo
        { get { if (actionitem != null) return actionitem.CanRevertTo; throw new NotImplementedException(); } }

        public virtual bool CanDelete
        { get { if (actionitem != null) return actionitem.CanDelete; throw new NotImplementedException(); } }

        public virtual bool CanDestroy
        { get { if (actionitem != null) return actionitem.CanDestroy; throw new NotImplementedException(); } }

        public virtual bool CanCheckout
        { get { if (actionitem != null) return actionitem.CanCheckout; throw new NotImplementedException(); } }

        public virtual bool CanStopCheckout
        { get { if (actionitem != null) return actionitem.CanStopCheckout; throw new NotImplementedException(); } }

        public virtual bool CanUpdateCheckout
        { get { if (actionitem != null) return actionitem.CanUpdateCheckout; throw new NotImplementedException(); } }

        public virtual bool CanBeFavorite
        { get { if (actionitem != null) return actionitem.CanBeFavorite; throw new NotImplementedException(); } }

        public virtual bool CanAlertUserOnChange
        { get { if (actionitem != null) return actionitem.CanAlertUserOnChange; throw new NotImplementedException(); } }

        public bool CanAddFiles
        { get { if (actionitem != null) return actionitem.CanAddFiles; throw new NotImplementedException(); } }

        public bool CanReadInfo
        { get { if (actionitem != null) return actionitem.CanReadInfo; throw new NotImplementedException(); } }

        public bool CanLinkTo
        { get { if (actionitem != null) return actionitem.CanLinkTo; throw new NotImplementedException(); } }

        public virtual GotoPath GotoPath
        { get { if (actionitem != null) return actionitem.GotoPath; throw new NotImplementedException(); } }


        /// <summary>
        /// Child listing, child presence and child visibility all come from the wrapped item, so
        /// the proxy shows the same children as the original.
        /// </summary>
        public override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            return baseitem.GetChildItems(mode);
        }

        public override bool HasChildren(ViewMode mode)
        {
            return baseitem.HasChildren(mode);
        }

        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            return baseitem.VisibleChild(mode, item);
        }

        /// <summary>
        /// Combines the wrapped item's sort value and sort flags with bitwise OR instead of
        /// forwarding a single sort level.
        /// </summary>
        protected override uint SortLevel => (baseitem.SortValue | (uint)baseitem.SortFlags);

        /// <summary>
        /// Reads the wrapped item's Size by member name through the shared MemberFetch instance
        /// rather than through IActionItem as Size does. Any value that is not a 64-bit integer,
        /// including null, gives null.
        /// </summary>
        public virtual Int64? SizeValue
        {
            get
            {
                var v = Singleton<MelnoTec.Common.MemberFetch, MelnoTec.Common.MemberFetch>.Instance.GetValue(baseitem, "Size");

                if (v is Int64 l)
                    return l;
                return null;
            }
        }
    }
}
