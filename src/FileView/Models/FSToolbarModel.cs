/*
 * Keeps the left- and right-hand toolbar items in two composite collections and exposes a view
 * over each.
 */
using DevExpress.Mvvm;
using System.ComponentModel;
using System.Windows.Data;

namespace TorroNix.FileView.Models
{
    internal class FSToolbarModel : ViewModelBase
    {
        public CompositeCollection ItemsLeft { get; } = new CompositeCollection();

        public CompositeCollection ItemsRight { get; } = new CompositeCollection();

        public FSToolbarModel()
        {
        }

        /// <summary>
        /// Each read creates a new view object from the collection.
        /// </summary>
        public ICollectionView ViewLeft => ((ICollectionViewFactory)ItemsLeft).CreateView();

        public ICollectionView ViewRight => ((ICollectionViewFactory)ItemsRight).CreateView();
    }
}
