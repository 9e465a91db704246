/*
 * Provides an IconName dependency property and a shared icon data template taken from the
 * "iconTemplate" entry of ToolbarItemTemplates.
 */
using System;
using System.Windows;

using MelnoTec.Common.WPF.Toolbar;

using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Docking;

namespace TorroNix
{
    public static class BarItemEx
    {
        /// <summary>
        /// Thread-static, so each thread lazily creates and uses its own dictionary.
        /// </summary>
        [ThreadStatic]
        private static ResourceDictionary templates = null;

        public static readonly DependencyProperty IconNameProperty = DependencyProperty.Register("IconName", typeof(string), typeof(BarItemEx));

        public static DataTemplate IconTemplate
        {
            get
            {
                if (templates == null) templates = new ToolbarItemTemplates();
                return templates["iconTemplate"] as DataTemplate;
            }
        }
    }
}
