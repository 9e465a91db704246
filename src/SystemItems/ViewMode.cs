namespace TorroNix.SystemItems
{
    /// <summary>
    /// Defines the different view modes the <see cref="FolderTreeViewControl"/> can display.
    /// </summary>
    internal enum ViewMode
    {
        /// <summary>
        /// This displays the tree view structure as normal, but also displays the content of any
        /// selected folder.
        /// </summary>
        TreeViewStructure,

        /// <summary>
        /// This displays the tree view structure, but hides any content that may have been found.
        /// This is meant to be used if the content of a folder would get too confusing since
        /// version archives are displayed also.
        /// </summary>
        ContentViewStructure,

        /// <summary>
        /// This displays the content of any selected folder, but not the tree view structure.
        /// This is meant to be used if there is not enough space to display both parts.
        /// </summary>
        ContentView,

        /// <summary>
        /// This can be used by inqueries in the future to display the actions.
        /// </summary>
        ActionStructure,

        // Other names the items use for the tree structure view.
        StructureView = TreeViewStructure, ContainerView = TreeViewStructure, TreeView = TreeViewStructure
    }
}
