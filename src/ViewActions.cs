/*
 * Holds, for one view, a set of default action names and lists of additional action and toolbar
 * action objects. The constructor creates all three collections, so they are never null. The
 * private setters stop the collections from being replaced, while their contents stay open for
 * callers to fill.
 */
using System.Collections.Generic;

namespace TorroNix
{
    /// <summary>
    /// Container class for holding views and the matching actions.
    /// </summary>
    internal class ViewActions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ViewActions"/> class.
        /// </summary>
        public ViewActions()
        {
            // A HashSet ignores duplicates, so adding the same default action name twice keeps one
            // entry.
            this.DefaultActions = new HashSet<string>();
            this.AdditionalActions = new List<MelnoTec.DMS.ClientPlugin.API.IAction>();
            this.AdditionalToolbarActions = new List<MelnoTec.DMS.ClientPlugin.API.IToolbarAction>();
        }

        /// <summary>
        /// Gets the default actions.
        /// </summary>
        /// <value>
        /// The default actions.
        /// </value>
        public HashSet<string> DefaultActions
        {
            get; private set;
        }

        /// <summary>
        /// Gets the additional actions.
        /// </summary>
        /// <value>
        /// The additional actions.
        /// </value>
        public List<MelnoTec.DMS.ClientPlugin.API.IAction> AdditionalActions
        {
            get; private set;
        }

        /// <summary>
        /// Gets the additional toolbar actions.
        /// </summary>
        /// <value>
        /// The additional toolbar actions.
        /// </value>
        public List<MelnoTec.DMS.ClientPlugin.API.IToolbarAction> AdditionalToolbarActions
        {
            get; private set;
        }
    }
}
