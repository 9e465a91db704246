/*
 * Adapts a BaseItem to the IDMSSystemItem interface used by the GUI view model. Most values are
 * read straight from the wrapped item, and the rest are fixed defaults. The constructor caches the
 * item's IActionItem and ICredentialItem views, which back the open, edit, hash and read-rights
 * answers. It also subscribes through PropertyChangedEventManager, so any change on the item is
 * raised again from the wrapper as an all-properties notification. Dispose removes that
 * subscription.
 */
using TorroNix.SystemItems;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.ViewModel;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace TorroNix
{
	internal class SystemItemWrapper : IDMSSystemItem, INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// Null when the wrapped item does not implement IActionItem; members that read it fall
		/// back to false or null.
		/// </summary>
		private IActionItem _actionItem;
		private ICredentialItem _credentialItem;
		private BaseItem _wrapped;
		private PropertyChangedEventHandler _propertyChangedRelay;
		private bool disposedValue;

		public SystemItemWrapper(BaseItem item)
		{
			Item = item;
			_actionItem = item as IActionItem;
			_credentialItem = item as ICredentialItem;

			// PropertyChangedEventManager holds the listener weakly, so the wrapped item does not
			// keep this wrapper alive. The empty property name subscribes to changes of every
			// property.
			PropertyChangedEventManager.AddHandler(item, PropertyRelay, string.Empty);
		}

		private void PropertyRelay(object sender, PropertyChangedEventArgs e)
		{
			// A null property name tells bindings to re-read every property, so an item change
			// also reaches wrapper properties that combine item values, such as ItemType or
			// CanRead.
			_propertyChangedRelay?.Invoke(this, new PropertyChangedEventArgs(null));
		}

		public BaseItem Item
		{
			get { return _wrapped; }
			private set { _wrapped = value; }
		}

		public ObservableCollection<ISystemItem> ChildItems => null;

		public string DisplayPath => Item is FolderItem ? (Item as FolderItem).DisplayPath : string.Empty;

		public string IconName => Item.IconName;

		public byte[] Icon => null;

		public string Id => Item.Id;

		public string Name { get => Item.Name; set {} }

		public bool ShowViewControl => false;

		public IViewControlWrapper ViewControl => null;

		public SystemItemProperties ItemProperties => SystemItemProperties.None;

		public ItemVisibility VisibleIn => ItemVisibility.None;

		public bool LoadFailed => Item.LoadFailed;

		/// <summary>
		/// The first matching type test wins, so the order of these checks decides the result for
		/// an item matching more than one type; an item matching none is Unknown.
		/// </summary>
		public SystemItemType ItemType {
			get {
				if (Item is FileLinkItem) return SystemItemType.FileLink;
				if (Item is FolderLinkItem) return SystemItemType.FolderLink;
				if (Item is FileItem) return SystemItemType.File;
				if (Item is VersionItem) return SystemItemType.Version;
				if (Item is FolderItem) return SystemItemType.Folder;
				if (Item is CloudItem) return SystemItemType.Cloud;
				if (Item is ServerItem) return SystemItemType.Server;
				if (Item is PACItem) return SystemItemType.PAC;
				return SystemItemType.Unknown;
			}
		}

		public string CustomItemTypeName => null;

		public string DisplayName => Item.DisplayName;

		public int NumChildren => (int)Item.NumChildren;

		public int NumContainers => (int)Item.NumContainers;

		public bool StructureChanged => false;

		/// <summary>
		/// Handlers are stored in _propertyChangedRelay, which PropertyRelay invokes with this
		/// wrapper as sender.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged
		{
			add => _propertyChangedRelay = (PropertyChangedEventHandler)Delegate.Combine(_propertyChangedRelay, value);
			remove => _propertyChangedRelay = (PropertyChangedEventHandler)Delegate.Remove(_propertyChangedRelay, value);
		}

		/// <summary>
		/// The visibility argument is not consulted; any child count above zero gives true.
		/// </summary>
		public bool HasChildItems(ItemVisibility vis)
		{
			return Item.NumChildren > 0;
		}

		public bool CanOpen => _actionItem?.CanOpen ?? false;

		public byte[] Hash => _actionItem?.Hash;

		public bool CanEdit => _actionItem?.CanEdit ?? false;

		public bool CanRead
		{
			get
			{
				// A folder whose info is neither loaded nor failed starts a fetch and reports
				// false for now. The item's later property change is relayed, so bindings ask
				// again. A failed fetch also gives false.
				if (Item is FolderItem)
				{
					var f = Item as FolderItem;
					if (!f.HasInfo && !f.FetchFailed)
					{
						f.UpdateInfo(true);
						return false;
					}
					else if (f.FetchFailed) return false;
				}
				return _credentialItem?.Credentials?.Contains(Credential.Read) ?? false;
			}
		}

		/// <summary>
		/// Short-circuit order matters: CanOpen is true only when _actionItem is non-null, so
		/// FileName is read only in that case.
		/// </summary>
		public bool PreferOpen => CanOpen && CanEdit && Helper.PreferOpen(_actionItem.FileName);

		public string ItemLink
		{
			get
			{
				if (_actionItem != null)
					return MainActions.ToMelveVoURL(Item, true);
				return null;
			}
		}

		public string PdfAttachmentLink
		{
			get
			{
				if (Item?.PdfAttachment != null)
					return LinkHelper.Instance.GenerateDMSLink(Item.Connection, Item.PdfAttachment.FileId, Item.PdfAttachment.Version?.ToString(), MelnoTec.DMS.ClientPlugin.API.LinkFlags.None, readOnly: true, withPrefix: true);

				return null;
			}
		}

		public string GetAttachmentLink(AttachmentType type)
		{
			// Only the three e-invoice types map to a preview type. For example, EInvoicePreview
			// returns the link of the first additional attachment whose PreviewType is
			// EInvoicePreview. An unmapped type or no matching attachment yields null.
			var previewType = GetPreviewType(type);
			if(previewType.HasValue)
			{
				var attachment = Item?.AdditionalAttachments?.FirstOrDefault(a => a.PreviewType == previewType.Value);
				if (attachment != null)
					return LinkHelper.Instance.GenerateDMSLink(Item.Connection, attachment.FileId, attachment.Version?.ToString(), MelnoTec.DMS.ClientPlugin.API.LinkFlags.None, readOnly: true, withPrefix: true);
			}	
			return null;
		}

		PreviewType? GetPreviewType(AttachmentType a)
		{
			switch (a)
			{
				case AttachmentType.EInvoiceValidation: return PreviewType.EInvoiceValidation;
				case AttachmentType.EInvoicePreview: return PreviewType.EInvoicePreview;
				case AttachmentType.EInvoiceValidationData: return PreviewType.EInvoiceValidationData;
			}
			return null;
		}

		public System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<IExtAction>> GetExternalActions()
		{
			return System.Threading.Tasks.Task.FromResult<System.Collections.Generic.IEnumerable<IExtAction>>(null);
		}

		/// <summary>
		/// Loads detail info only while DataInfo is still null; for file and folder links, the
		/// link's source is loaded instead of the link itself.
		/// </summary>
		public void EnforceFullLoad()
		{
			if (Item is FileItem)
			{
				if ((Item as FileItem).DataInfo == null)
					(Item as FileItem).UpdateInfo(false);
			}
			else if (Item is FileLinkItem)
			{
				if ((Item as FileLinkItem).Source?.DataInfo == null)
					(Item as FileLinkItem).Source?.UpdateInfo(false);
			}
			else if (Item is FolderLinkItem)
			{
				if ((Item as FolderLinkItem).Source?.DataInfo == null)
					(Item as FolderLinkItem).Source?.UpdateInfo(false);
			}
			else if (Item is FolderItem && (Item as FolderItem).DataInfo == null)
			{
				(Item as FolderItem).UpdateInfo(false);
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			// The flag makes repeated Dispose calls remove the handler only once.
			if (!disposedValue)
			{
				if (disposing)
				{
					PropertyChangedEventManager.RemoveHandler(Item, PropertyRelay, string.Empty);
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(disposing: true);
		}
	}
}
