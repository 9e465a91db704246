// Depth-first walk of a DMS container (folder, PAC, server) below Parent, calling the hooks of a recursive job.
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoTec.DMS.Connection;
using MelnoTec.SME.GUI.Progress;
using TorroNix.SystemItems;

namespace TorroNix
{
    abstract class RecursiveDBJob
    {
        readonly List<BaseItem> m_path = new List<BaseItem>();

        /// <summary>
        /// The background job the walk runs in; its Cancel flag stops the walk.
        /// </summary>
        public BackgroundJob Job { get; set; }

        /// <summary>
        /// Root container of the walk; it is entered first.
        /// </summary>
        public BaseItem Parent { get; set; }

        /// <summary>
        /// Item types fetched as children of each container.
        /// </summary>
        public Type[] Types { get; set; } = new Type[] { typeof(FolderItem), typeof(FileItem) };

        /// <summary>
        /// Containers entered below Parent, outermost first; the current container is last.
        /// </summary>
        public IReadOnlyList<BaseItem> Path => m_path;

        bool Canceled => Job != null && Job.Cancel;

        public virtual bool BeginIteration() => true;
        public virtual bool EnterContainer(BaseItem entry) => true;
        public virtual void IterateChild(BaseItem entry) { }
        public virtual void LeaveContainer(BaseItem entry) { }
        public virtual void ContainerChildren(IEnumerable<BaseItem> entries) { }

        /// <summary>
        /// Returns false when the walk did not start or was canceled.
        /// </summary>
        public bool Run()
        {
            m_path.Clear();
            if (Parent == null || !BeginIteration())
                return false;
            Walk(Parent, true);
            return !Canceled;
        }

        void Walk(BaseItem container, bool root)
        {
            if (!root)
                m_path.Add(container);
            try
            {
                if (Canceled || !EnterContainer(container))
                    return;
                BaseItem[] children = (container.Connection.GetItemsNonCached(container, Types, true) ?? Enumerable.Empty<BaseItem>()).ToArray();
                ContainerChildren(children);
                foreach (BaseItem child in children)
                {
                    if (Canceled)
                        break;
                    if (child is FolderItem || child is PACItem)
                        Walk(child, false);
                    else
                        IterateChild(child);
                }
                LeaveContainer(container);
            }
            finally
            {
                if (!root)
                    m_path.RemoveAt(m_path.Count - 1);
            }
        }
    }
}
