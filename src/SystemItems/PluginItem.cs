/*
 * Adapts a plugin-supplied ISystemItem into the item tree, mirroring its counts, icon, name and
 * load state and forwarding its view control and external actions. Children are built lazily into
 * a cached collection that wraps each plugin child in a new PluginItem with the same plugin name
 * and this item as parent. That collection is then filtered by each child's visibility flags. The
 * plugin item's PropertyChanged events keep the mirror current and drop the child cache, and
 * Dispose unsubscribes and releases that cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using System.Threading;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Common;

using cpapi = MelnoTec.DMS.ClientPlugin.API;
using TorroNix.Collections;

namespace TorroNix.SystemItems
{
    internal class PluginItem : BaseItem, IDisposable
    {
        private ISystemItem m_item;

        private IBaseItemCollection m_childs;
        private string m_pluginname;

        private bool disposed = false;

        public PluginItem(SystemConnection conn, string pluginName, ISystemItem item)
            : base(conn, item.Id)
        {
            m_item = item;
            PluginName = pluginName;
            // Negative plugin counts clamp to zero before the uint cast, so -1 becomes 0 instead
            // of wrapping to a huge value.
            NumChildren = (uint)Math.Max(0, item.NumChildren);
            NumContainers = (uint)Math.Max(0, item.NumContainers);
            IconName = item.IconName;
            if (item.Icon != null)
                UpdateIconImage();
            LoadFailed = item.LoadFailed;
            // The plugin item now holds a reference to this wrapper through the handler; only
            // Dispose(true) removes it.
            item.PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// Only the explicit Dispose path unhooks the event and disposes the child cache; the
        /// finalizer path just marks the object disposed, and any later call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    CItem.PropertyChanged -= OnPropertyChanged;
                    ResetChilds();
                }

                disposed = true;
            }
        }

        ~PluginItem()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void UpdateIconImage()
        {
            // Decodes the plugin's raw icon bytes into the displayed image; the constructor calls
            // this only when Icon is set.
            Image = BitmapFrame.Create(new MemoryStream(CItem.Icon), BitmapCreateOptions.None, BitmapCacheOption.Default);
        }

        private ISystemItem CItem => m_item;

        public string PluginName
        {
            get => m_pluginname;
            private set => m_pluginname = value;
        }

        public override bool ShowViewControl => CItem.ShowViewControl;

        public override IViewControlWrapper ViewControl => CItem.ViewControl;

        public SystemItemProperties ItemProperties
        {
            get
            {
                return CItem?.ItemProperties ?? 0;
            }
        }

        public override string Name => CItem.Name;

        public override void SetName(IParentWindow pwin, string value)
        {
            CItem.Name = value;
        }

        public ISystemItem Item => CItem;

        protected override uint SortLevel => 66236;

        public bool VisibleIn(ViewMode mode)
        {
            // Visible when the item's VisibleIn flags share at least one bit with the mode as
            // converted by ToPlugin.
            return (Item.VisibleIn & mode.ToPlugin()) != 0;
        }

        public override Task<Collections.IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            CacheChilds();
            // The cache holds every child, and the filter casts each one to PluginItem and asks
            // its own VisibleIn, so visibility is decided per call for the requested mode.
            return Task.FromResult((IBaseItemCollection)new FilteredBaseItemCollection(m_childs, a => (a as PluginItem).VisibleIn(mode), false));
        }


        /// <summary>
        /// The first locked check returns early once a cache exists. The second check, inside the
        /// lock, builds either an empty collection when the plugin has no ChildItems or a proxy
        /// collection that wraps plugin children as they are reached. Afterwards LoadFailed is
        /// copied from the plugin. Any exception other than ThreadAbortException is logged and
        /// marks the load as failed.
        /// </summary>
        private void CacheChilds()
        {
            lock (this)
            {
                if (m_childs != null)
                    return;
            }
            try
            {
                if (m_childs == null)
                {
                    lock (this)
                    {
                        if (CItem.ChildItems == null)
                            m_childs = new BaseItemCollection();
                        else
                            m_childs = new ProxyBaseItemCollection<ISystemItem>(CItem.ChildItems, (a) => new PluginItem(Connection, PluginName, a) { Parent = this });
                    }
                    LoadFailed = CItem.LoadFailed;
                }
            }
            catch (ThreadAbortException)
            {

            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                LoadFailed = true;
            }
        }

        public override bool HasChildren(ViewMode mode)
        {
            return CItem.HasChildItems(mode.ToPlugin());
        }

        // are we visible below the specified parent?
        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            if ((item as PluginItem) is not PluginItem pidi)
                return false;
            return pidi.VisibleIn(mode);
        }

        /// <summary>
        /// A null or empty property name means everything changed: the child cache is dropped and a
        /// structure change is raised. Count changes also drop the cache, so the next GetChildItems
        /// rebuilds it.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IHasLoadFailedProperty.LoadFailed))
            {
                LoadFailed = CItem.LoadFailed;
            }
            else if (e.PropertyName == nameof(ISystemItem.DisplayName))
            {
                OnPropertiesChanged(new string[] { nameof(DisplayName) });
            }
            else if (string.IsNullOrEmpty(e.PropertyName))
            {
                ResetChilds();
                OnStructureChanged();
            }
            else
            {
                switch (e.PropertyName)
                {
                    case nameof(ISystemItem.NumChildren):
                    case nameof(ISystemItem.NumContainers):
                        ResetChilds();
                        break;
                    case nameof(ISystemItem.Icon):
                        UpdateIconImage();
                        break;
                    case nameof(ISystemItem.IconName):
                        IconName = CItem.IconName;
                        break;
                    case nameof(ISystemItem.StructureChanged):
                        OnStructureChanged();
                        break;
                }
            }
        }

        private void ResetChilds()
        {
            // Exceptions from disposing the old collection are swallowed so the cache is still
            // cleared and the structure change still raised.
            lock (this)
            {
                if (m_childs != null)
                {
                    try
                    {
                        m_childs.Dispose();
                    }
                    catch
                    {
                    }
                }
                m_childs = null;
            }

            OnStructureChanged();
        }

        public override Task<IEnumerable<IExtAction>> GetExternalActions()
        {
            // A plugin that returns null instead of a task yields a completed task with an empty
            // action list.
            return CItem.GetExternalActions() ?? Task.FromResult<IEnumerable<IExtAction>>(Array.Empty<IExtAction>());
        }
    }
}
