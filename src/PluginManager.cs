/*
 * Finds plugins in each subdirectory of the executable's "plugins" folder, loads them through MEF
 * containers, and sorts them into a list of all plugins plus lists of compatible connection
 * plugins and compatible preview plugins. The parameterless constructor first installs an
 * AssemblyResolve handler so that plugin dependencies can be found in the application folder, the
 * plugin folders, culture subfolders and a per-architecture subfolder. It then builds one
 * container per subdirectory. Compatibility comes from comparing each plugin's declared API
 * version with the file version of the API assembly. Exports stay lazy until InitPreviewPlugins or
 * DisposePlugins reads Lazy.Value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Windows;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Collections.ObjectModel;
using System.Windows.Forms;

using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Xpf.Core;

namespace TorroNix
{
    internal class PluginManager : Singleton<PluginManager>
    {
		/// <summary>
		/// Display list of every discovered plugin with its compatibility status, including
		/// incompatible ones.
		/// </summary>
		private ObservableCollection<PluginManagerPluginInfo> allPlugins;
        private IEnumerable<Lazy<IConnectionPlugin, IDMSPluginMetadata>> connectionPlugins;
        private IEnumerable<Lazy<IPreviewPlugin, IDMSPluginMetadata>> previewPlugins;

        /// <summary>
        /// One container per plugin subdirectory; the list keeps every container reachable after
        /// construction.
        /// </summary>
        private List<CompositionContainer> containers = new List<CompositionContainer>();
        /// <summary>
        /// Probe roots for the resolve handler: the executing assembly's folder first, then each
        /// plugin subdirectory in enumeration order.
        /// </summary>
        private List<string> directoriesToSearch = new List<string>();
        /// <summary>
        /// Requested names that failed once, so the resolve handler returns null at once instead of
        /// scanning the disk again.
        /// </summary>
        private HashSet<string> assembliesIgnored = new HashSet<string>();
        /// <summary>
        /// Full paths of DLLs that raised BadImageFormatException; these are skipped on later
        /// scans.
        /// </summary>
        private HashSet<string> incompatibleAssembliesLocations = new HashSet<string>();
        /// <summary>
        /// Name-to-path and path-to-name caches filled by loadAssemblyFromInLocation; both are
        /// guarded by locking on assemblyNameToLocation.
        /// </summary>
        private Dictionary<AssemblyName, string> assemblyNameToLocation = new Dictionary<AssemblyName, string>();
        private Dictionary<string, AssemblyName> locationToAssemblyName = new Dictionary<string, AssemblyName>();

        public PluginManager()
        {
            try
            {
                // Plugins live in subfolders of "plugins" beside the executable, e.g. plugins\Foo.
                string pluginPath = UtilityFunctions.PathCombine(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath), "plugins");

                directoriesToSearch.Add(Path.GetDirectoryName(Path.GetFullPath(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath)));

                // The resolver tries, in order: the ignore set, assemblies already loaded, cached
                // paths, culture subfolders, each probe root and its architecture subfolder. If
                // all of these fail, it logs the name and remembers it as ignored.
                AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => {
                    if (assembliesIgnored.Contains(args.Name))
                        return null;

                    var arList = AppDomain.CurrentDomain.GetAssemblies();
                    var an = new AssemblyName(args.Name);

                    // Returning an already loaded match keeps a single copy of a shared assembly
                    // instead of loading a second one from another path.
                    foreach (var ar in arList)
                    {
                        if (AssemblyName.ReferenceMatchesDefinition(an, ar.GetName()))
                            return ar;
                    }

                    string ts;
                    lock (assemblyNameToLocation)
                    {
                        ts = assemblyNameToLocation.Where(x => AssemblyName.ReferenceMatchesDefinition(an, x.Key)).Select(x => x.Value).FirstOrDefault();
                    }
                    // If the cached file fails to load, the exception is swallowed and the
                    // directory scan below runs instead.
                    if (!string.IsNullOrEmpty(ts))
                    {
                        try
                        {
                            return Assembly.LoadFrom(ts);
                        }
                        catch
                        { }
                    }

                    // Satellite requests carry a culture, e.g. Foo.resources with culture "de", so
                    // <root>\de is searched before the root itself.
                    if (!string.IsNullOrEmpty(an.CultureName))
                    {
                        // Iterates a snapshot, because the constructor keeps appending to
                        // directoriesToSearch while resolves may already be running.
                        foreach (string sd in directoriesToSearch.ToArray())
                        {
                            var path = UtilityFunctions.PathCombine(sd, an.CultureName);
                            if (Directory.Exists(path))
                            {
                                Assembly l = loadAssemblyFromInLocation(an, path);
                                if (l != null)
                                    return l;
                            }
                        }
                    }
                    foreach (string sd in directoriesToSearch.ToArray())
                    {
                        if (Directory.Exists(sd))
                        {
                            Assembly l = loadAssemblyFromInLocation(an, sd);

                            if (l != null)
                                return l;

                            // search DMS Client x64 / x86 folder
                            var searchOtherPathForIncompatibleDMSDll = UtilityFunctions.PathCombine(sd,
                                Environment.Is64BitProcess ? "MelveVo_x64" : "MelveVo_x86");
                            if (Directory.Exists(searchOtherPathForIncompatibleDMSDll))
                            {
                                l = loadAssemblyFromInLocation(an, searchOtherPathForIncompatibleDMSDll);

                                if (l != null)
                                    return l;
                            }
                        }
                    }


                    // The runtime routinely asks for satellite and XmlSerializers assemblies that
                    // may not exist, so those misses are not logged as errors.
                    if (!an.Name.EndsWith(".resources") && !an.Name.EndsWith(".XmlSerializers"))
                        Logging.WriteError("Failed to locate " + an.FullName, new object[0]);
                    
                    assembliesIgnored.Add(args.Name);
                    return null;
                };
                var plugins = new ObservableCollection<PluginManagerPluginInfo>();
                var connPlugins = new List<Lazy<IConnectionPlugin, IDMSPluginMetadata>>();
                var previewPlugins = new List<Lazy<IPreviewPlugin, IDMSPluginMetadata>>();

                // The collections are published before they are filled, so plugins loaded before a
                // later failure stay visible.
                this.AllPlugins = plugins;
                this.ConnectionPlugins = connPlugins;
                this.PreviewPlugins = previewPlugins;

                // Throws if the plugins folder is missing; the outer catch then logs the error and
                // shows the error box, leaving the lists empty.
                foreach (string subdir in Directory.EnumerateDirectories(pluginPath))
                {
                    // Added before loading, so dependencies sitting next to this plugin's DLL
                    // resolve during composition.
                    directoriesToSearch.Add(subdir);

                    try
                    {
						// Only <folder name>.Plugin.dll is cataloged, e.g. plugins\Foo gives
						// Foo.Plugin.dll. The true argument makes the container thread-safe.
						var container = new CompositionContainer(createAggregateCatalog(subdir, Path.GetFileName(subdir) + ".Plugin.dll"), true);

                        this.containers.Add(container);

                        // Plugins import IMelveVo and IConnectionLink, so the bridge must be in the container before
                        // any exports are pulled.
                        AttributedModelServices.ComposeExportedValue<IMelveVo>(container, PluginBridge.Instance);
                        AttributedModelServices.ComposeExportedValue<IConnectionLink>(container, PluginBridge.Instance);

                        // Every IDMSPlugin export is listed with its status, but only compatible
                        // exports enter the connection and preview lists. Reading Metadata does
                        // not create the plugin instance.
                        foreach (var pluginInfo in container.GetExports<IDMSPlugin, IDMSPluginMetadata>().Select(createPluginManagerPluginInfo))
                            plugins.Add(pluginInfo);
                        connPlugins.AddRange(container.GetExports<IConnectionPlugin, IDMSPluginMetadata>().Where(pluginIsCompatible));
                        previewPlugins.AddRange(container.GetExports<IPreviewPlugin, IDMSPluginMetadata>().Where(pluginIsCompatible));
                    }
                    catch (Exception ex)
                    {
                        // A failing subdirectory is logged and skipped, so the other plugins still
                        // load.
                        Logging.WriteError("Failed to load plugin from directory " + subdir + ". Exception:", new object[0]);
                        caughtException(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                caughtException(ex);
                // Unwrap is applied so the box shows the innermost message rather than a
                // wrapper's.
                Message.ErrorBox(WindowManager.Instance.GetAppWindow(), tr._("Failed to initialize plugin database. Please contact support. Error: {0}", ex.Unwrap().Message));
            }
        }

        /// <summary>
        /// MEF would call this constructor when composing PluginManager as a part; it ignores its
        /// imports and performs none of the discovery.
        /// </summary>
        [ImportingConstructor]
        public PluginManager([Import("PluginPath")] string pluginPath, [Import("MelveVo")] IMelveVo melveVo)
        {
        }

        public ObservableCollection<PluginManagerPluginInfo> AllPlugins
        {
            get => this.allPlugins;
            set => this.allPlugins = value;
        }

        public IEnumerable<Lazy<IConnectionPlugin, IDMSPluginMetadata>> ConnectionPlugins
        {
            get => this.connectionPlugins;
            set => this.connectionPlugins = value;
        }

        public IEnumerable<Lazy<IPreviewPlugin, IDMSPluginMetadata>> PreviewPlugins
        {
            get => this.previewPlugins;
            set => this.previewPlugins = value;
        }

        /// <summary>
        /// Builds a catalog from the files in pluginDir matching fileSpec. Each file becomes a
        /// TypeCatalog holding only its types that carry ExportAttribute.
        /// </summary>
        private ComposablePartCatalog createAggregateCatalog(string pluginDir, string fileSpec)
        {
            var catalog = new AggregateCatalog();

            var pluginFiles = Directory.GetFiles(pluginDir, fileSpec);

            foreach (var pluginFile in pluginFiles)
            {
                try
                {
                    var pluginAssembly = Assembly.LoadFrom(pluginFile);

                    var assmblyTypesList = new List<Type>();
                    try
                    {
                        // Types that fail to load are dropped, so a plugin with one bad dependency
                        // can still export its other types.
                        assmblyTypesList.AddRange(pluginAssembly.GetTypes());
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // some of the types couldn't be loaded, this is alright we just don't use them.
                        assmblyTypesList.AddRange(ex.Types.Where(t => t != null));
                    }

                    catalog.Catalogs.Add(new TypeCatalog(
                            assmblyTypesList.Where(a =>
                                {
                                    // A type whose attributes can't be read is left out of the
                                    // catalog rather than failing the whole file.
                                    try
                                    {
                                        var x = a.GetCustomAttributes<ExportAttribute>();
                                        if (x != null && x.Count() > 0)
                                            return true;
                                    }
                                    catch
                                    { }
                                    return false;
                                }
                        ).ToArray()
                            )
                    );
                }
                catch (FileNotFoundException)
                { }
                catch (FileLoadException)
                { }
                catch (BadImageFormatException)
                { }
                catch (ReflectionTypeLoadException)
                { }
            }
            // Files that are missing, unloadable or not assemblies are skipped silently, so the
            // catalog may be empty.
            return catalog;
        }

        /// <summary>
        /// Logs an exception and then recurses into its causes: loader exceptions, composition
        /// errors and part inner exceptions. Each level is prefixed with "triggered by:".
        /// </summary>
        private void caughtException(Exception ex)
        {
            Logging.WriteException(ex);

            if (ex is ReflectionTypeLoadException)
            {
                var rtlex = (ReflectionTypeLoadException)ex;
                if (rtlex.LoaderExceptions != null && rtlex.LoaderExceptions.Length > 0)
                {
                    Logging.WriteError("triggered by:", new object[0]);


                    foreach (var lex in rtlex.LoaderExceptions)
                    {
                        caughtException(lex);
                    }
                }
            }

            if (ex is CompositionException)
            {
                var cex = (CompositionException)ex;
                if (cex.Errors != null && cex.Errors.Count > 0)
                {
                    Logging.WriteError("triggered by:", new object[0]);

                    foreach (var lex in cex.Errors)
                    {
                        caughtException(lex.Exception);
                    }
                }
            }

            if (ex is System.ComponentModel.Composition.Primitives.ComposablePartException)
            {
                var cex = (System.ComponentModel.Composition.Primitives.ComposablePartException)ex;
                if (cex.InnerException != null)
                {
                    Logging.WriteError("triggered by:", new object[0]);
                    caughtException(cex.InnerException);
                }
            }
        }

        private PluginCompatibilityStatus getCompatibilityStatus(IDMSPluginMetadata meta)
        {
            var assemblyAttributes =
                typeof(IDMSPluginMetadata).Assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);

            if (assemblyAttributes.Length == 0)
                return PluginCompatibilityStatus.WrongAPIVersion;

            var apiVersion = ((AssemblyFileVersionAttribute)assemblyAttributes[0]).Version;

            if (meta.PluginAPIVersion != apiVersion)
                return PluginCompatibilityStatus.WrongAPIVersion;

            return PluginCompatibilityStatus.Compatible;
        }

        /// <summary>
        /// Scans every DLL in path and returns the first one whose identity matches the requested
        /// name, or null. File order comes from Directory.GetFiles.
        /// </summary>
        private Assembly loadAssemblyFromInLocation(AssemblyName an, string path)
        {
            foreach (var s in Directory.GetFiles(path, "*.dll"))
            {
                var fullpath = new FileInfo(s).FullName;

                try
                {
                    if (incompatibleAssembliesLocations.Contains(fullpath))
                        continue;


                    AssemblyName d = null;
                    lock (assemblyNameToLocation)
                    {
                        // Each file's header is read only once; later scans reuse the cached
                        // AssemblyName.
                        if (!locationToAssemblyName.TryGetValue(fullpath, out d))
                        {
                            d = AssemblyName.GetAssemblyName(fullpath);
                            assemblyNameToLocation[d] = fullpath;
                            locationToAssemblyName[fullpath] = d;
                        }
                    }


                    if (AssemblyName.ReferenceMatchesDefinition(an, d))
                    {
                        return Assembly.LoadFrom(fullpath);
                    }
                }
                catch (BadImageFormatException)
                {
                    // don't look for this dll file again.
                    incompatibleAssembliesLocations.Add(fullpath);
                }
                catch (Exception ex)
                {
                    // Other errors are logged as warnings and the scan goes on with the next file.
                    Logging.WriteWarnException(ex);
                }
            }

            return null;
        }

        public IPreviewControllerInt GetPreviewController(IParentWindow pwin)
        {
            // Returns null when no compatible preview plugin was found.
            if (!this.PreviewPlugins.Any())
                return null;

            var ctrl = new Preview.PreviewController(pwin);

            return ctrl;
        }

        public void InitPreviewPlugins()
        {
            // init preview plugins to be able to provide registration information
            foreach (var plugin in this.PreviewPlugins.Where(x => !x.IsValueCreated))
            {
                try
                {
                    // Reading Value forces creation; the ToString result is discarded. A failing
                    // plugin is logged and the others are still created.
                    var st = plugin.Value.ToString();
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
            }
        }

        internal void DisposePlugins()
        {
            foreach (var plugin in this.ConnectionPlugins)
            {
                try
                {
                    // Reading Value creates any plugin not yet instantiated before disposing it. A
                    // failure is logged and does not stop disposal of the rest.
                    plugin.Value.Dispose();
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
            }
        }

        
        /// <summary>
        /// Plain record of a plugin's metadata and computed status, used to fill AllPlugins.
        /// </summary>
        private PluginManagerPluginInfo createPluginManagerPluginInfo(Lazy<IDMSPlugin, IDMSPluginMetadata> plugin)
        {
            return new PluginManagerPluginInfo()
            {
                Metadata = plugin.Metadata,
                Status = this.getCompatibilityStatus(plugin.Metadata)
            };
        }

        private bool pluginIsCompatible(Lazy<IConnectionPlugin, IDMSPluginMetadata> plugin)
        {
            return this.getCompatibilityStatus(plugin.Metadata) == PluginCompatibilityStatus.Compatible;
        }

        private bool pluginIsCompatible(Lazy<IPreviewPlugin, IDMSPluginMetadata> plugin)
        {
            return this.getCompatibilityStatus(plugin.Metadata) == PluginCompatibilityStatus.Compatible;
        }

    }

    /// <summary>
    /// Display entry pairing a plugin's metadata with its compatibility status; only code in this
    /// assembly can set either property.
    /// </summary>
    class PluginManagerPluginInfo
    {
        private IDMSPluginMetadata metadata;
        private PluginCompatibilityStatus status;

        public PluginManagerPluginInfo()
        { }

        public IDMSPluginMetadata Metadata { get => this.metadata; internal set => this.metadata = value; }

        public PluginCompatibilityStatus Status { get => this.status; internal set => this.status = value; }
    }
}
