/*
 * Loads the XAML column templates into a dictionary at most once per thread and returns that same
 * instance from a static property.
 */
using System;
using System.Windows;

namespace TorroNix.FileView.Views
{
    public partial class FSFileViewColumnTemplates : ResourceDictionary
    {
        /// <summary>
        /// ThreadStatic gives each thread its own cache, starting as null.
        /// </summary>
        [ThreadStatic]
        private static ResourceDictionary _resources;
    
        public FSFileViewColumnTemplates()
        {
            InitializeComponent();
        }
    
        public static ResourceDictionary Resources
        {
            get
            {
                if (FSFileViewColumnTemplates._resources == null)
                {
                    // Construction runs InitializeComponent to load the XAML.
                    FSFileViewColumnTemplates._resources = (ResourceDictionary) new FSFileViewColumnTemplates();
                }
                return FSFileViewColumnTemplates._resources;
            }
        }
    }
}
