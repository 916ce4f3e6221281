/*
 * Discovers plugins with MEF, both in this assembly and in an optional folder of DLLs, and
 * initializes them in ascending Priority order. The manager is also the context each plugin
 * receives, through which a plugin can log and register named commands. Only plugins whose
 * Initialize succeeded are kept for ShutdownAll, which shuts them down and releases the container.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Reflection;
using System.IO;
using CertGuard.Core.Logging;

namespace CertGuard.Core.Plugins
{
    /// <summary>
    /// MetadataAttribute exposes Id, Name, Description and Priority as export metadata, which MEF
    /// maps onto IPluginMetadata for the Lazy imports; the base constructor fixes the contract to
    /// IPlugin.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class PluginExportAttribute : ExportAttribute, IPluginMetadata
    {
        public PluginExportAttribute() : base(typeof(IPlugin))
        {
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int Priority { get; set; }
    }

    public class PluginManager : IPluginContext
    {
        private CompositionContainer _container;
        private readonly string _configDirectory;

        /// <summary>
        /// Filled by ComposeParts in Load, and it stays null if composition never succeeds.
        /// </summary>
        [ImportMany]
        public IEnumerable<Lazy<IPlugin, IPluginMetadata>> Plugins { get; set; }

        private readonly List<IPluginCommand> _commands = new List<IPluginCommand>();
        private readonly List<Lazy<IPlugin, IPluginMetadata>> _loaded = new List<Lazy<IPlugin, IPluginMetadata>>();

        public PluginManager(string configDirectory)
        {
            _configDirectory = configDirectory;
            if (!Directory.Exists(_configDirectory))
            {
                Directory.CreateDirectory(_configDirectory);
            }
        }

        /// <summary>
        /// 按优先级扫描并加载插件 DLL，然后执行各插件的 Initialize。
        /// </summary>
        public void Load(string scanDir)
        {
            var catalog = new AggregateCatalog();
            catalog.Catalogs.Add(new AssemblyCatalog(typeof(PluginManager).Assembly));
            if (!string.IsNullOrEmpty(scanDir) && Directory.Exists(scanDir))
            {
                try
                {
                    // DirectoryCatalog reads the DLLs in the folder; if that fails, the error is
                    // logged and only the built-in assembly catalog remains.
                    catalog.Catalogs.Add(new DirectoryCatalog(scanDir));
                }
                catch (Exception ex)
                {
                    Log("加载插件目录失败: " + ex.Message);
                }
            }

            _container = new CompositionContainer(catalog);
            try
            {
                _container.ComposeParts(this);
            }
            catch (CompositionException ex)
            {
                Log("组合插件出错: " + ex.Message);
            }

            if (Plugins == null) return;
            // Lower Priority numbers initialize first, and because OrderBy is stable, plugins with
            // equal Priority keep their catalog order.
            foreach (var p in Plugins.OrderBy(p => p.Metadata.Priority))
            {
                try
                {
                    // Reading Value creates the plugin instance, so constructor failures also land
                    // in the catch; a failed plugin is not added to _loaded and never receives
                    // Shutdown.
                    p.Value.Initialize(this);
                    _loaded.Add(p);
                    Log(string.Format("插件已加载: {0} ({1})", p.Metadata.Name, p.Metadata.Id));
                }
                catch (Exception ex)
                {
                    Log(string.Format("插件初始化失败 {0}: {1}", p.Metadata.Name, ex.Message));
                }
            }
        }

        /// <summary>
        /// 卸载全部插件（逐个 Shutdown）。
        /// </summary>
        public void ShutdownAll()
        {
            foreach (var p in _loaded)
            {
                try
                {
                    p.Value.Shutdown();
                }
                catch (Exception ex)
                {
                    Log("插件卸载异常: " + ex.Message);
                }
            }
            // Commands are cleared along with plugins, so a later Load starts with an empty
            // command list; the container and the plugin parts it holds are released.
            _loaded.Clear();
            _commands.Clear();
            if (_container != null) { _container.Dispose(); _container = null; }
        }

        public IEnumerable<Lazy<IPlugin, IPluginMetadata>> LoadedPlugins { get { return _loaded; } }

        public void Log(string message)
        {
            LogHelper.Info("[Plugin] " + message);
        }

        public string ConfigDirectory { get { return _configDirectory; } }

        public void RegisterCommand(IPluginCommand command)
        {
            // Names are compared case-sensitively; the first command registered under a name is
            // kept and later ones are dropped silently.
            if (command != null && !_commands.Any(c => c.Name == command.Name))
            {
                _commands.Add(command);
            }
        }

        public IEnumerable<IPluginCommand> GetCommands()
        {
            // Returns the live list, so later registrations and ShutdownAll are visible to anyone
            // holding the result.
            return _commands;
        }
    }
}
