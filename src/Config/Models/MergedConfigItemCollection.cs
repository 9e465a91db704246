/*
 * Mirrors a source collection of config items as a collection with one MergedConfigItem per
 * distinct Id, grouping items whose Id is equal. The constructor builds the initial groups, then
 * the source's CollectionChanged keeps them in step: added items join or create a group, removed
 * items leave it and an emptied group is dropped, Replace does both, Move is ignored, and any
 * other action rebuilds everything. Updates run under a lock registered with WPF collection
 * synchronization. Dispose unhooks from the source and disposes it if it is disposable.
 */
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TorroNix.Config.Models
{
    internal class MergedConfigItemCollection : ObservableCollection<IConfigItem>, IDisposable
	{
		private ObservableCollection<IConfigItem> _configItems;
		/// <summary>
		/// Maps each Id to its merged item; every value is also an element of this collection, in
		/// order of first appearance.
		/// </summary>
		private Dictionary<string, MergedConfigItem> _usedItems;
		/// <summary>
		/// Taken during every change handler and handed to WPF, so bound views read this collection
		/// under the same lock.
		/// </summary>
		private object _lock = new object();

		public MergedConfigItemCollection(ObservableCollection<IConfigItem> source)
		{
			this._configItems = source;
			this._configItems.CollectionChanged += OnMainCollectionChanged;
			System.Windows.Data.BindingOperations.EnableCollectionSynchronization(this, _lock);

			this._usedItems = new Dictionary<string, MergedConfigItem>();
			// Example: a source with Ids A, B, A yields two elements, a merged A holding two items
			// and a merged B holding one.
			foreach (var item in source)
			{
				if (this._usedItems.ContainsKey(item.Id))
				{
					this._usedItems[item.Id].AddItem(item);
				}
				else
				{
					this._usedItems[item.Id] = new MergedConfigItem(item);
					this.Add(this._usedItems[item.Id]);
				}
			}
		}

		private void OnMainCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
		{
			lock (_lock)
			{
				switch (args.Action)
				{
					case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
						foreach (var item in args.NewItems.OfType<IConfigItem>())
						{
							if (this._usedItems.ContainsKey(item.Id))
							{
								this._usedItems[item.Id].AddItem(item);
							}
							else
							{
								this._usedItems[item.Id] = new MergedConfigItem(item);
								this.Add(this._usedItems[item.Id]);
							}
						}
						break;

					// The merged elements keep their own order, so a source move needs no change.
					case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
						break;

					case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
						foreach (var item in args.OldItems.OfType<IConfigItem>())
						{
							// RemoveItem returns false once a group is empty; the group then
							// leaves both this collection and the dictionary, while an unknown Id
							// is ignored.
							if (this._usedItems.ContainsKey(item.Id) && !this._usedItems[item.Id].RemoveItem(item))
							{
								this.Remove(this._usedItems[item.Id]);
								this._usedItems.Remove(item.Id);
							}
						}
						break;

					// Old items go first, so replacing the only member of a group drops that group
					// and recreates it at the end of the collection, even when the new item has
					// the same Id.
					case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
						foreach (var item in args.OldItems.OfType<IConfigItem>())
						{
							if (this._usedItems.ContainsKey(item.Id) && !this._usedItems[item.Id].RemoveItem(item))
							{
								this.Remove(this._usedItems[item.Id]);
								this._usedItems.Remove(item.Id);
							}
						}
						foreach (var item in args.NewItems.OfType<IConfigItem>())
						{
							if (this._usedItems.ContainsKey(item.Id))
							{
								this._usedItems[item.Id].AddItem(item);
							}
							else
							{
								this._usedItems[item.Id] = new MergedConfigItem(item);
								this.Add(this._usedItems[item.Id]);
							}
						}
						break;

					// Reset and any other action rebuild all groups from the current source
					// contents.
					default:
						this.Clear();
						this._usedItems.Clear();
						foreach (var item in this._configItems)
						{
							if (this._usedItems.ContainsKey(item.Id))
							{
								this._usedItems[item.Id].AddItem(item);
							}
							else
							{
								this._usedItems[item.Id] = new MergedConfigItem(item);
								this.Add(this._usedItems[item.Id]);
							}
						}
						break;
				}
			}
		}

		#region IDisposable Support

		/// <summary>
		/// Treats the source as owned and disposes it when it implements IDisposable; a second call
		/// finds the field null and does nothing.
		/// </summary>
		public void Dispose()
		{
			if (this._configItems != null)
			{
				this._configItems.CollectionChanged -= OnMainCollectionChanged;
				(this._configItems as IDisposable)?.Dispose();
				this._configItems = null;
			}
		}

		#endregion IDisposable Support
	}
}
