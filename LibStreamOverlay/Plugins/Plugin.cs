using System;
using System.IO;
using System.Linq;
using System.Reflection;
using LibStreamOverlay.PluginInterface;
using WebSocketSharp.Server;

namespace LibStreamOverlay.Plugins
{
    /// <summary>
    /// Wraps a loaded plugin and keeps its enabled and running state. A disabled plugin never
    /// runs.
    /// </summary>
    public class Plugin : IPlugin
    {
        /// <summary>
        /// The WebSocket server shared by all plugins; they add their services to it when enabled.
        /// </summary>
        public static WebSocketServer Server { get; set; }

        public IPlugin Object { get; private set; }
        public Assembly Assembly { get; private set; }
        public PluginAttribute PluginAttribute { get; private set; }
        public AuthorAttribute[] Authors { get; private set; }
        public InfoAttribute[] InfoPages { get; private set; }

        /// <summary>
        /// The plugin's public static properties carrying [Setting] or [ProtectedSetting].
        /// </summary>
        public PropertyInfo[] Settings { get; private set; }

        /// <summary>
        /// The plugin's method taking (PropertyInfo, object), called when a setting changes, or
        /// null.
        /// </summary>
        public MethodInfo SettingCallback { get; private set; }

        public bool Enabled { get; private set; }
        public bool Running { get; private set; }

        public Plugin(IPlugin plugin)
        {
            Type type = plugin.GetType();
            this.Object = plugin;
            this.Assembly = type.Assembly;
            this.PluginAttribute = type.GetCustomAttribute<PluginAttribute>();
            this.Authors = type.GetCustomAttributes<AuthorAttribute>().ToArray();
            this.InfoPages = type.GetCustomAttributes<InfoAttribute>().ToArray();
            this.Settings = type.GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.GetCustomAttribute<SettingAttribute>() != null).ToArray();
            this.SettingCallback = type.GetMethods().FirstOrDefault(m => m.GetParameters()
                .Select(p => p.ParameterType).SequenceEqual(new[] { typeof(PropertyInfo), typeof(object) }));
            PluginInterface.PluginInterface.Attributes[plugin] = this.PluginAttribute;
        }

        /// <summary>
        /// Enables the plugin; answers false, and stays disabled, when the plugin refuses.
        /// </summary>
        public bool Enable()
        {
            this.Enabled = this.Object.Enable();
            return this.Enabled;
        }

        public void Disable()
        {
            this.Stop();
            if (this.Enabled)
            {
                this.Object.Disable();
                this.Enabled = false;
            }
        }

        public void Start()
        {
            if (this.Enabled && !this.Running)
            {
                this.Object.Start();
                this.Running = true;
            }
        }

        public void Stop()
        {
            if (this.Running)
            {
                this.Object.Stop();
                this.Running = false;
            }
        }

        /// <summary>
        /// Reads the info page that info.Source names among the plugin assembly's embedded
        /// resources; null when there is none.
        /// </summary>
        public string GetResource(InfoAttribute info)
        {
            string name = this.Assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n == info.Source || n.EndsWith("." + info.Source));
            if (name == null)
            {
                return null;
            }
            using (StreamReader reader = new StreamReader(this.Assembly.GetManifestResourceStream(name)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
