/*
 * Serves as the root of the config tree. Its child list starts with a single LocalConfigItem, and
 * ConfigModel later adds server and cloud items to it. Disposing the root disposes each disposable
 * child and then empties the list.
 */
using MelnoTec.Common.WPF.Toolbar;
using MelnoTec.Common.WPF.TreeView;
using DevExpress.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using MelnoTec;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.Models;
using MelnoTec.SME.GUI;
using MelnoTec.Common;

namespace TorroNix.Config
{
    internal class ConfigRootItem : ConfigTreeItemBase
    {
        private ObservableCollection<IDynTreeItem> c_ChildItems;

        public ConfigRootItem(ConfigModel model)
            : base(model, @"remote", tr._(@"IconTree_Remote"))
        {
            this.c_ChildItems = new ObservableCollection<IDynTreeItem>();
            c_ChildItems.Add(new LocalConfigItem(model));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // ToArray takes a copy first, so a child that changes the collection while being
                // disposed does not break the loop.
                foreach (var item in c_ChildItems.OfType<IDisposable>().ToArray())
                {
                    item.Dispose();
                }
                c_ChildItems.Clear();
            }

            base.Dispose(disposing);
        }

        public override ObservableCollection<IDynTreeItem> ChildItems => this.c_ChildItems;
    }
}
