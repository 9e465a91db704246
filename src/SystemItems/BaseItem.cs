using TorroNix.Collections;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.SME.GUI.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

namespace TorroNix.SystemItems
{
	/// <summary>
	/// Represents a data object in the file management system.
	/// </summary>
	internal abstract class BaseItem : INotifyPropertyChanged
	{
		#region Inner types

		/// <summary>
		/// Flags occupy the upper 16 bits of SortLevel; the lower 16 bits hold the sort index.
		/// </summary>
		[Flags]
		public enum ItemSortFlags : uint
		{
			None = 0,
			AlwaysTop = 0x00010000,
			AlwaysBottom = 0x00020000
		}


		/// <summary>
		/// An icon name shown on top of the item icon while visible. Changes are reported so the
		/// owning item can rebuild DisplayIconName.
		/// </summary>
		protected class IconOverlay : INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler PropertyChanged;

			public bool IsVisible { get => m_isVisible;
				set
				{
					if(m_isVisible != value)
					{
						m_isVisible = value;
						OnPropertyChanged(nameof(IsVisible));
					}
				}
			}

			private void OnPropertyChanged(string v)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(v));
			}

			public string IconName { get => m_iconName;
				set
				{
					if(m_iconName != value)
					{
						m_iconName = value;
						OnPropertyChanged(nameof(IconName));
					}
				}
			}

			private bool m_isVisible = true;
			private string m_iconName = String.Empty;
		}

		#endregion

		#region Properties and Fields

		/// <summary>
		/// Gets this item's unique ID.
		/// </summary>
		public string Id => m_id;

		/// <summary>
		/// Gets this item's displayed image.
		/// </summary>
		public virtual ImageSource Image { get { return m_image; } set { if (m_image != value) { m_image = value; OnPropertiesChanged(nameof(Image)); } } }
		private ImageSource m_image;

		/// <summary>
		/// Gets the name of this item's icon image inside the theme.
		/// </summary>
		public string IconName
		{
			get { return m_iconName; }
			// Each assignment rebuilds DisplayIconName, even when the name is unchanged.
			protected set
			{
				m_iconName = value;
				UpdateDisplayIconName(this, EventArgs.Empty);
			}
		}
		private string m_iconName;

		/// <summary>
		/// Base icon name followed by the names of visible overlays, joined by '|'. Null when none
		/// of them has text.
		/// </summary>
		public virtual string DisplayIconName { get; private set; }

		protected ICollection<IconOverlay> IconOverlays => m_iconOverlays;
		private ItemObservableCollection<IconOverlay> m_iconOverlays = new ItemObservableCollection<IconOverlay>();
		/// <summary>
		/// Shown only while LoadFailed is true; its visibility is kept in step by
		/// OnPropertiesChanged.
		/// </summary>
		private IconOverlay m_loadFailedOverlay = new IconOverlay
		{
			IconName = IconNames.OverlayLoadFailed,
			IsVisible = false
		};

		/// <summary>
		/// Gets or sets the parent object of this item.
		/// </summary>
		public virtual BaseItem Parent
		{
			get { return m_parent; }
			set { if (m_parent != value) { m_parent = value; OnPropertiesChanged("Parent"); } }
		}
		private BaseItem m_parent;

		/// <summary>
		/// Gets an empty read-only item collection.
		/// </summary>
		public static IBaseItemCollection EmptyList = new ReadOnlyBaseItemCollection(new BaseItem[0]);

		/// <summary>
		/// Gets or sets the last updated timestamp of this item.
		/// </summary>
		public DateTime Timestamp
		{
			get { return m_timestamp; }
			set { if (m_timestamp != value) { m_timestamp = value; OnPropertiesChanged("Timestamp"); } }
		}
		private DateTime m_timestamp;

		/// <summary>
		/// Gets or sets the number of child items.
		/// </summary>
		public virtual uint NumChildren
		{
			get { return m_numChildren; }
			set { if (m_numChildren != value) { m_numChildren = value; OnPropertiesChanged("NumChildren"); } }
		}
		private uint m_numChildren;

		public virtual uint NumContainers
		{
			get { return m_numContainers; }
			set { if (m_numContainers != value) { m_numContainers = value; OnPropertiesChanged("NumContainers"); } }
		}
		private uint m_numContainers;

		/// <summary>
		/// Gets the name of this item, displayed in the user interface.
		/// </summary>
		public virtual string DisplayName => Name;

		/// <summary>
		/// Gets the date this item was created or last modified. 
		/// Can be <c>NULL</c> which would be the same as returning <see cref="String.Empty"/>.
		/// </summary>
		public virtual DateTime? Date => default(DateTime?);

		/// <summary>
		/// Gets a string representation for this item's <see cref="Date"/> property. 
		/// Returns <see cref="String.Empty"/> by default.
		/// </summary>
		public virtual string DateString => String.Empty;

		/// <summary>
		/// Gets a string-representation for this item's user property. 
		/// Returns <see cref="String.Empty"/> by default.
		/// </summary>
		public virtual string UserString => String.Empty;

		/// <summary>
		/// Gets a string-representation for this item's state property. 
		/// Returns <see cref="String.Empty"/> by default.
		/// </summary>
		public virtual string StateString => String.Empty;

		/// <summary>
		/// Gets a string representation of this item's Version property.
		/// Returns <see cref="String.Empty"/> by default.
		/// </summary>
		public virtual string VersionString => String.Empty;

		/// <summary>
		/// Gets a string representation of this item. Compound by a string-representation
		/// of an IconString-property and a comma separated list of all labels.
		/// </summary>
		public virtual string LabelString => String.Empty;

		/// <summary>
		/// Gets a string uniquely describing this item's type.
		/// </summary>
		/// <returns>This item's ID.</returns>
		public override string ToString()
			=> m_id;

		/// <summary>
		/// Gets a human-readable description of this item.
		/// </summary>
		public virtual string HtmlDescription => string.Empty;


		public SystemConnection Connection
		{
			// The connection is held weakly, so an item does not keep its connection alive. Once
			// it is collected, a shared placeholder connection built once for all items is
			// returned, and the result is never null.
			get => m_connection.Target as SystemConnection ?? m_dummyConn ?? (m_dummyConn = new SystemConnection(new DummyConnection()));
		}

		public BaseItem(SystemConnection conn, string id)
		{
			m_connection = new WeakReference(conn);
			m_numChildren = 0;
			m_numContainers = 0;
			// Timestamp starts at the Unix epoch rather than DateTime.MinValue.
			m_timestamp = new DateTime(1970, 1, 1);
			m_id = id;

			// Both handlers rebuild DisplayIconName when an overlay changes or the overlay list
			// changes, so adding the load-failed overlay below already triggers the first rebuild.
			m_iconOverlays.ItemPropertyChanged += UpdateDisplayIconName;
			m_iconOverlays.CollectionChanged += UpdateDisplayIconName;
			m_iconOverlays.Add(m_loadFailedOverlay);
		}

		public string Type
		{
			get => m_type;
			set { if(m_type != value) { m_type = value; OnPropertiesChanged(nameof(Type)); } }
		}


		public virtual bool LoadFailed
		{
			get => m_loadFailed;
			set { if(m_loadFailed != value) { m_loadFailed = value; OnPropertiesChanged(nameof(LoadFailed)); } }
		}

		private WeakReference m_connection;
		private static SystemConnection m_dummyConn = null;
		private string m_id = String.Empty;
		private string m_type;
		private bool m_loadFailed;

		#endregion

		#region Methods
		public virtual void Update() { }

		/// <summary>
		/// Gets the name of this item.
		/// </summary>
		public abstract string Name { get; }

		/// <summary>
		/// Attemps to rename this object.
		/// </summary>
		/// <param name="value">Name for the object to set.</param>
		public abstract void SetName(IParentWindow pwin, string value);

		/// <summary>
		/// Returns all child items of this item which match the given view mode.
		/// </summary>
		/// <param name="mode">return all or onlyfile or folder</param>
		/// <returns>An item enumerable.</returns>
		public abstract Task<IBaseItemCollection> GetChildItems(ViewMode mode);

		/// <summary>
		/// Gets if this item has children matching the given view mode.
		/// </summary>
		/// <param name="mode">depending on view mode, may return false if item has children contradicting this view mode</param>
		/// <returns>if children applicable with given view mode available</returns>
		public abstract bool HasChildren(ViewMode mode);

		/// <summary>
		/// Returns if the given item is visible and is a child of this item.
		/// </summary>
		/// <param name="mode">normal or debug view</param>
		/// <param name="item">child item to check</param>
		/// <returns>if item is visible and a child of this item</returns>
		public abstract bool VisibleChild(ViewMode mode, BaseItem item);

		/// <summary>
		/// Gets the sort level of this item. 
		/// </summary>
		protected abstract uint SortLevel { get; }

		/// <summary>
		/// Determines whether the specified <see cref="object"/> is equal to the current <see cref="BaseItem"/>.
		/// </summary>
		/// <param name="obj">The object to compare with the current object.</param>
		/// <returns>
		/// true if the specified object is equal to the current
		/// object; otherwise, false.
		/// </returns>
		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			// Items are equal only when they have the same runtime type, Id and Connection. Items
			// of different type fall back to reference equality.
			if (obj.GetType() == this.GetType() && obj is BaseItem)
				return ((BaseItem)obj).Id == Id && ((BaseItem)obj).Connection == Connection;
			else
				return base.Equals(obj);
		}

		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
		/// <returns>A 32-bit signed integer that is the hash code for this instance.</returns>
		public override int GetHashCode()
		{
			// Items without an Id hash by reference, matching the reference equality used for
			// them.
			return string.IsNullOrEmpty(Id) ? base.GetHashCode() : (Connection != null ? (Id.GetHashCode() ^ Connection.GetHashCode()) : Id.GetHashCode());
		}

		#endregion
		#region IListItem Member

		/// <summary>
		/// Gets this item's sort flags.
		/// </summary>
		public BaseItem.ItemSortFlags SortFlags
		{
			// Example: SortLevel 0x00010005 gives AlwaysTop here and sort index 5 from SortValue.
			get { return (ItemSortFlags)(SortLevel & 0xFFFF0000); }
		}

		/// <summary>
		/// Gets this item's sort index.
		/// </summary>
		public uint SortValue
		{
			get { return SortLevel & 0x0000FFFF; }
		}

		#endregion

		public virtual bool ShowViewControl => false;

		public virtual IViewControlWrapper ViewControl => null;

		/// <summary>
		/// Setting the value only raises the change notification; the state itself is read from
		/// FileSystemViewHelper.
		/// </summary>
		public bool IsCopyAndPasteCut { get => FileSystemViewHelper.IsCopyAndPasteCut(this); set => OnPropertiesChanged(nameof(IsCopyAndPasteCut)); }

		public event PropertyChangedEventHandler PropertyChanged;

		public event EventHandler StructureChanged;

		/// <summary>
		/// With no names, listeners are told that all properties changed, once with an empty name
		/// and once with null. Exceptions from handlers are logged and do not stop the overlay
		/// update below.
		/// </summary>
		public void OnPropertiesChanged(params string[] properties)
		{
			try
			{
				if (properties.Length == 0) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("")); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)); }
				else
					foreach (var p in properties)
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
			}
			catch (Exception exc) { Logging.WriteException(exc); }

			//update properties we can't forward; 
			//update all properties.
			if(properties.Length == 0 || properties.Contains(nameof(LoadFailed)))
			{
				// This runs after notifying, and it may itself trigger a DisplayIconName rebuild
				// and a further notification.
				m_loadFailedOverlay.IsVisible = this.LoadFailed;
			}
		}

		public virtual Task<IEnumerable<IExtAction>> GetExternalActions() => Task.FromResult<IEnumerable<IExtAction>>(Array.Empty<IExtAction>());

		public virtual FileAttachmentItemBase PdfAttachment => null;
		public virtual IEnumerable<FileAttachmentItemBase> AdditionalAttachments => Array.Empty<FileAttachmentItemBase>();

		public void OnStructureChanged() => StructureChanged?.Invoke(this, EventArgs.Empty);

		/// <summary>
		/// Example: icon "folder" with the visible load-failed overlay gives "folder|" followed by
		/// that overlay's name. Overlays without a name are skipped.
		/// </summary>
		private void UpdateDisplayIconName(object sender, EventArgs e)
		{
			string iconName = IconName ?? string.Empty;
			foreach (var overlay in m_iconOverlays.Where(a => a.IsVisible && !string.IsNullOrEmpty(a.IconName)))
			{
				if (!string.IsNullOrEmpty(iconName))
				{
					iconName += '|';
				}
				iconName += overlay.IconName;
			}
			if (!string.IsNullOrWhiteSpace(iconName))
			{
				DisplayIconName = iconName;
			}
			else
			{
				DisplayIconName = null;
			}
			OnPropertiesChanged(nameof(DisplayIconName));
		}

		public virtual string GetPreviewTabHeader(PreviewType tabType) => string.Empty;
	}

}
