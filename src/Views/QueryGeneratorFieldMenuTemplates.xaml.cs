/*
 * Handles a click in the field menu by walking up from the clicked item through its parent bar
 * items to the popup menu, whose Tag holds the statement row, and setting that row's field to the
 * item's Tag.
 */
using System.Windows;
using TorroNix.QueryItems;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;

namespace TorroNix.Views {
	/// <summary>
	///     Interaction logic for QueryGeneratorFieldMenuTemplates.xaml
	/// </summary>
	public partial class QueryGeneratorFieldMenuTemplates : ResourceDictionary {
		public QueryGeneratorFieldMenuTemplates() {
			this.InitializeComponent();
		}

		private void Field_ItemClick(object sender, ItemClickEventArgs e) {
			BarItem item = sender as BarItem;
			BarItem parent = item;
			if (item != null) {
				PopupMenu rootMenu = null;
				// The walk stops silently if the chain ends or reaches something other than a bar
				// item or popup menu.
				while (true) {
					if (parent.Parent is PopupMenu) {
						rootMenu = parent.Parent as PopupMenu;
						break;
					}
					else if (parent.Parent is BarItem) {
						parent = parent.Parent as BarItem;
					}
					else if (parent.Parent  == null) {
						return;
					}
					else {
						break;
					}
				}
				if (rootMenu  != null) {
					QueryStatementModel model = rootMenu.Tag as QueryStatementModel;
					if (model  != null) {
						model.Field = item.Tag as QueryField;
					}
				}
			}
		}
	}
}
