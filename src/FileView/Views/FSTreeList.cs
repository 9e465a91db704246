/*
 * A DevExpress tree list control that keeps an IFSModel in a Model dependency property and adjusts
 * keyboard handling. When the model changes, it moves its PropertyChanged subscription from the
 * old model to the new one, clears the root node of an FSTreeListView view, and makes the new
 * model the DataContext. Arrow, Home and End keys are intercepted in the preview phase, before the
 * in-place editor or the grid sees them.
 */
using TorroNix.FileView.Models;
using DevExpress.Mvvm.UI.Interactivity;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using System.Windows;
using System.Windows.Input;

namespace TorroNix.FileView.Views
{
	internal class FSTreeList : TreeListControl
	{
		public static readonly DependencyProperty ModelProperty = DependencyProperty.Register("Model", typeof(IFSModel), typeof(FSTreeList), 
			new FrameworkPropertyMetadata(default(IFSModel), FSTreeList.OnModelChanged));

		/// <summary>
		/// The callback is registered only for FSTreeList, so the cast of d does not fail. A null
		/// old or new model skips that side of the subscription swap.
		/// </summary>
		static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			FSTreeList treeView = d as FSTreeList;

			IFSModel oldModel = e.OldValue as IFSModel;

			if (oldModel != null)
			{
				oldModel.PropertyChanged -= treeView.ModelPropertyChanged;
			}

			IFSModel newModel = e.NewValue as IFSModel;

			if (newModel != null)
			{
				newModel.PropertyChanged += treeView.ModelPropertyChanged;
			}

			// Clearing the view's root drops nodes built for the previous model; a view of another
			// type is left untouched.
			FSTreeListView view = treeView.View as FSTreeListView;

			if (view != null)
			{
				view.ClearRoot();
			}

			treeView.DataContext = newModel;
		}

		public FSTreeList()
		{
		}

		internal IFSModel Model
		{
			get { return (IFSModel)GetValue(ModelProperty); }
			set { SetValue(ModelProperty, value); }
		}

		void ModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			base.OnPreviewKeyDown(e);

			// With no visible rows nothing is intercepted, so End never asks for visible index -1.
			if (VisibleRowCount > 0)
			{
				TextEdit activeEdit = View.ActiveEditor as TextEdit;

				if (activeEdit != null)
				{
					switch (e.Key)
					{
						case Key.Home:
						case Key.Left:
							if (activeEdit.SelectionLength == activeEdit.Text.Length) // If all text is selected, collapse selection
							{
								activeEdit.CaretIndex = 0;
								e.Handled = true;
							}
							else if (activeEdit.CaretIndex == 0 && activeEdit.SelectionLength == 0)
							{
								e.Handled = true;
							}
							break;
						case Key.End:
						case Key.Right:
							if (activeEdit.SelectionLength == activeEdit.Text.Length) // If all text is selected, collapse selection
							{
								activeEdit.CaretIndex = activeEdit.Text.Length;
								e.Handled = true;
							}
							else if (activeEdit.CaretIndex == activeEdit.Text.Length && activeEdit.SelectionLength == 0)
							{
								e.Handled = true;
							}
							break;
					}
				}
				else if (e.Key == Key.Home && View.ActiveEditor==null)
				{
					UnselectAll();
					View.FocusedRowHandle = GetRowHandleByVisibleIndex(0);
					SelectItem(View.FocusedRowHandle);
					e.Handled = true;
				}
				else if (e.Key == Key.End && View.ActiveEditor==null)
				{
					UnselectAll();
					// For 5 visible rows this focuses and selects visible index 4, the last row.
					View.FocusedRowHandle = GetRowHandleByVisibleIndex(VisibleRowCount - 1);
					SelectItem(View.FocusedRowHandle);
					e.Handled = true;
				}
			}
		}
	}
}
