/*
 * Wraps a WPF element so it can be used where the plugin view interface is expected. Most members
 * do nothing: no selection is reported, and reload, detach and navigation requests are ignored.
 * Only Attached does work, announcing ViewProperties, which is always Overview.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using BaseViewControlWrapper = global::MelnoTec.DMS.ClientPlugin.API.IViewControlWrapper;

namespace TorroNix
{
    /// <summary>
    /// Warpperkapsel für ein UIElement mit dem man eine IViewControlWrapper bereitstellt.
    /// </summary>
    internal class ViewControlWrapper : BaseViewControlWrapper, INotifyPropertyChanged
    {
        public event EventHandler SelectionChanged
        {
            // Subscriptions are dropped on add, so handlers are never called.
            add
            {
            }
            remove
            {
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="ViewControlWrapper"/>-Klasse.
        /// </summary>
        /// <param name="control">Control</param>
        public ViewControlWrapper(UIElement control)
        {
            this.Control = control;
        }

        /// <summary>
        /// Gets the Control
        /// </summary>
        public UIElement Control
        {
            get; private set;
        }

        /// <summary>
        /// Always Overview; nothing in the class changes it.
        /// </summary>
        public MelnoTec.DMS.ClientPlugin.API.ViewProperties ViewProperties { get => MelnoTec.DMS.ClientPlugin.API.ViewProperties.Overview; }

        /// <summary>
        /// See ViewControlWrapper.Reload.
        /// </summary>
        public void Reload()
        {
        }

        public void Detached()
        {
        }

        /// <summary>
        /// See ViewControlWrapper.Attached.
        /// </summary>
        public void Attached()
        {
            // The local copy keeps an unsubscribe on another thread from nulling the handler
            // between the check and the call.
            var propChanged = this.PropertyChanged;
            if (propChanged != null)
            {
                propChanged(this, new PropertyChangedEventArgs(nameof(this.ViewProperties)));
            }
        }

        /// <summary>
        /// See ViewControlWrapper.GetSelection.
        /// </summary>
        /// <returns>Selection</returns>
        public IEnumerable<MelnoTec.DMS.ClientPlugin.API.ISelection> GetSelection()
        {
            // Returns null rather than an empty sequence, so callers must check for null.
            return null;
        }

        public void Goto(string[] contentPath)
        {
        }
    }
}
