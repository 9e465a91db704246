/*
 * Adapts a plugin IAction into a toolbar item by reading its name, enabled and checked state and
 * tooltip on each get, and by running it through a command. Its children become nested wrappers.
 * Property changes raised by the action are relayed under the same name, except ChildActions,
 * which rebuilds SubItems instead. A static helper turns image bytes into a WPF ImageSource,
 * cached per thread by a SHA-256 hash of the bytes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DevExpress.Mvvm;
using TorroNix.Collections;
using MelnoTec.Common;
using MelnoTec.Common.WPF.Toolbar;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.FileView.Models
{
    class APIActionWrapper : MelnoTec.Common.WPF.Toolbar.IToolbarItem, INotifyPropertyChanged
    {
        private IAction m_item;

        /// <summary>
        /// ThreadStatic gives each thread its own cache, starting null and created lazily by
        /// ImgCache, so an image cached on one thread is not served from the cache on another.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<string, ImageSource> m_imgCache;

        public APIActionWrapper(IAction item)
        {
            m_item = item;
            // SubItems is built before the handler is attached, and the notification raised inside
            // has no subscribers yet.
            TransformSubItems();
            if (item is INotifyPropertyChanged)
            {
                // The weak event manager subscribes without the action holding a strong reference
                // to this wrapper; an empty property name covers changes to every property.
                PropertyChangedEventManager.AddHandler(item as INotifyPropertyChanged, APIToolItemWrapper_PropertyChanged, String.Empty);
            }
            Command = new DevExpress.Mvvm.DelegateCommand(() => { m_item.PerformAction(); });

            if (m_item is IMenuAction menuAction)
            {
                IconName = menuAction.IconName;
                Image = menuAction.Icon;
            }
        }

        public IAction SourceAction
        {
            get
            {
                return m_item;
            }
        }

        public DisplayMode Mode
        {
            get
            {
                // SupportsCheck true yields the three flags combined; false, or an action that is
                // not a menu action, yields None.
                return (m_item as IMenuAction)?.SupportsCheck ?? false ? DisplayMode.ButtonLocalVisible | DisplayMode.MenuItemVisible | DisplayMode.MenuItemWithCheck : DisplayMode.None;
            }
        }

        public int OrderIndex
        {
            get
            {
                return 0;
            }
        }

        public string Name
        {
            get
            {
                return m_item.Name;
            }
        }

        public string IconName { get; set; }
        public ImageSource Image { get; set; }

        public ICommand Command { get; set; }

        public bool IsSeparator
        {
            get
            {
                return m_item.IsSeparator;
            }
        }

        public bool IsVisible
        {
            get
            {
                return true;
            }
        }

        public bool IsEnabled
        {
            get
            {
                return m_item.IsEnabled;
            }
        }

        public bool AlignRight
        {
            get
            {
                return false;
            }
        }

        public bool IsPermanent
        {
            get
            {
                return false;
            }
        }

        public bool IsChecked
        {
            get
            {
                return (m_item as IMenuAction)?.IsChecked ?? false;
            }
        }

        public string ToolTip
        {
            get
            {
                // Toolbar actions supply their own tooltip; other actions fall back to their name.
                return m_item is IToolbarAction toolbarAction ? toolbarAction.ToolTip : m_item.Name;
            }
        }

        public IEnumerable<IToolbarItem> SubItems { get; set; }

        IEnumerable<string> MelnoTec.Common.WPF.Toolbar.IToolbarItem.AlternativeNames 
        { 
            get { return this.AlternativeNames; }
        }

        public ObservableCollection<string> AlternativeNames { get; } = new ObservableCollection<string>();

        public event PropertyChangedEventHandler PropertyChanged;

        void APIToolItemWrapper_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // TransformSubItems raises the SubItems notification itself, so ChildActions is not
            // forwarded.
            if (e.PropertyName == "ChildActions")
            {
                TransformSubItems();
            }
            else
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName));
            }
        }

        void TransformSubItems()
        {
            var childActions = m_item.ChildActions;
            if (childActions != null)
            {
                // An observable child list is handed to a ProxyCollection with a wrapper factory.
                // Any other sequence is wrapped element by element into an array taken at this
                // moment.
                if (childActions is ObservableCollection<IAction> actions)
                {
                   SubItems = new ProxyCollection<APIActionWrapper, IAction>(actions, a => new APIActionWrapper(a));
                }
                else
                {
                    SubItems = childActions.Select(a => new APIActionWrapper(a)).ToArray();
                }
            }
            else
            {
                SubItems = null;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SubItems"));
        }

        private static Dictionary<string, ImageSource> ImgCache
        {
            get
            {
                if (m_imgCache == null)
                {
                    m_imgCache = new Dictionary<string, ImageSource>();
                }
                return m_imgCache;
            }
        }

        /// <summary>
        /// Returns null for null or empty data. On a cache hit, the earlier ImageSource is
        /// returned. On a miss, the image is decoded, set to 96 DPI, re-encoded as PNG, loaded into
        /// a BitmapImage, cached and returned.
        /// </summary>
        public static ImageSource GetImageSource(byte[] data)
        {
            if (data == null || data.Length == 0)
                return null;

            using (var ms = new MemoryStream(data))
            {
                // Identical byte arrays give the same hex key and so share one cache entry.
                string cacheKey = UtilityFunctions.ToHexString(Hash.CalculateHash(HashType.SHA256, ms, 524288));
                if (ImgCache.ContainsKey(cacheKey))
                {
                    return ImgCache[cacheKey];
                }                

                // Hashing has read the stream, so it is rewound before the image is decoded from
                // the same bytes.
                ms.Position = 0;

                using (Bitmap bmp = System.Drawing.Image.FromStream(ms) as Bitmap)
                {
                    bmp.SetResolution(96f, 96f);
                    using (var msImage = new MemoryStream())
                    {
                        bmp.Save(msImage, ImageFormat.Png);
                        msImage.Position = 0;
                        var loadableImage = new BitmapImage();
                        loadableImage.BeginInit();
                        // OnLoad makes EndInit read the whole stream, which is why msImage can be
                        // disposed as soon as the using block ends.
                        loadableImage.CacheOption = BitmapCacheOption.OnLoad;
                        loadableImage.StreamSource = msImage;
                        loadableImage.EndInit();

                        ImgCache[cacheKey] = loadableImage;

                        return loadableImage;
                    }
                }
            }
        }
    }
}
