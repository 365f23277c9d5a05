// Stand-in for the Navisworks API: plugins, their records and attributes, and the application's GUI.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId) { Name = name; DeveloperId = developerId; }
        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
        public PluginOptions Options { get; set; }
    }

    [Flags]
    public enum PluginOptions { None = 0, SupportsIsSelfEnabled = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DockPanePluginAttribute : Attribute
    {
        public DockPanePluginAttribute(int preferredWidth, int preferredHeight) { PreferredWidth = preferredWidth; PreferredHeight = preferredHeight; }
        public int PreferredWidth { get; }
        public int PreferredHeight { get; }
        public bool FixedSize { get; set; }
        public bool AutoScroll { get; set; }
        public int MinimumWidth { get; set; }
        public int MinimumHeight { get; set; }
    }

    public abstract class Plugin
    {
        public string Id => GetType().GetCustomAttributes(typeof(PluginAttribute), false).Cast<PluginAttribute>()
            .Select(a => a.Name + "." + a.DeveloperId).FirstOrDefault() ?? GetType().Name;
    }

    public abstract class EventWatcherPlugin : Plugin
    {
        public abstract void OnLoaded();
        public abstract void OnUnloading();
    }

    public abstract class DockPanePlugin : Plugin
    {
        public abstract System.Windows.Forms.Control CreateControlPane();
        public abstract void DestroyControlPane(System.Windows.Forms.Control pane);
        public bool Visible { get; set; }
        public virtual void ActivatePane() => Visible = true;
    }

    /// <summary>What the host knows of a plugin class, and its instance once loaded.</summary>
    public class PluginRecord
    {
        private readonly Type _type;
        internal PluginRecord(Type type) { _type = type; }
        /// <summary>
        /// Each read creates a new instance of the plugin class only to read its attribute,
        /// separate from LoadedPlugin; Navisworks gives a record's id without creating the plugin.
        /// </summary>
        public string Id => ((Plugin)Activator.CreateInstance(_type)).Id;
        public bool IsEnabled { get; set; } = true;
        public Plugin LoadedPlugin { get; private set; }
        public bool IsLoaded => LoadedPlugin != null;
        public Plugin LoadPlugin() => LoadedPlugin ??= (Plugin)Activator.CreateInstance(_type);
    }

    public class DockPanePluginRecord : PluginRecord
    {
        internal DockPanePluginRecord(Type type) : base(type) { }
        public new DockPanePlugin LoadPlugin() => (DockPanePlugin)base.LoadPlugin();
    }
}

namespace Autodesk.Navisworks.Api.ApplicationParts
{
    public class ApplicationPlugins
    {
        private readonly List<Plugins.PluginRecord> _records = new List<Plugins.PluginRecord>();

        /// <summary>Stand-in builder: the host discovers a plugin class.</summary>
        public Plugins.PluginRecord Register(Type pluginType)
        {
            Plugins.PluginRecord record = typeof(Plugins.DockPanePlugin).IsAssignableFrom(pluginType) ? new Plugins.DockPanePluginRecord(pluginType)
                : typeof(Plugins.InputPlugin).IsAssignableFrom(pluginType) ? new Plugins.InputPluginRecord(pluginType)
                : typeof(Plugins.RenderPlugin).IsAssignableFrom(pluginType) ? new Plugins.RenderPluginRecord(pluginType)
                : new Plugins.PluginRecord(pluginType);
            _records.Add(record);
            return record;
        }

        public Plugins.PluginRecord FindPlugin(string id) => _records.FirstOrDefault(r => r.Id == id);
        public IEnumerable<Plugins.PluginRecord> PluginRecords => _records;
    }

    public class ApplicationGui
    {
        public System.Windows.Forms.IWin32Window MainWindow { get; } = new HostWindow();
        /// <summary>The cloud account signed in to the host; none in the stand-in.</summary>
        public string SignInUserId { get; set; } = string.Empty;

        private sealed class HostWindow : System.Windows.Forms.IWin32Window
        {
            /// <summary>
            /// The handle is always zero in this stub, unlike Navisworks, where the main window
            /// carries the host's real window handle.
            /// </summary>
            public IntPtr Handle => IntPtr.Zero;
        }
    }
}
