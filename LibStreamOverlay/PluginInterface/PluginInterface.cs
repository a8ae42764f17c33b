using System.Collections.Generic;

namespace LibStreamOverlay.PluginInterface
{
    /// <summary>
    /// Lower values are more severe, so Level &lt;= Warning means a warning or worse.
    /// </summary>
    public enum LogLevel
    {
        Critical, Error, Warning, Info
    }

    /// <summary>
    /// Where the program takes the log messages of itself and its plugins.
    /// </summary>
    public interface ILoggerImp
    {
        void LogMessage(PluginAttribute Plugin, LogLevel Level, string Message);
    }

    /// <summary>
    /// What a plugin class implements. Enable answers whether the plugin could be enabled.
    /// </summary>
    public interface IPlugin
    {
        bool Enable();
        void Disable();
        void Start();
        void Stop();
    }

    public static class PluginInterface
    {
        /// <summary>
        /// The PluginAttribute each loaded plugin's Plugin holds, since the logger finds the plugin
        /// by that very instance.
        /// </summary>
        internal static readonly Dictionary<IPlugin, PluginAttribute> Attributes = new Dictionary<IPlugin, PluginAttribute>();

        public static ILoggerImp LoggerImp { get; set; }

        /// <summary>
        /// Logs a message of the given plugin.
        /// </summary>
        public static void Log(IPlugin plugin, LogLevel level, string message)
        {
            PluginAttribute attribute;
            Attributes.TryGetValue(plugin, out attribute);
            LoggerImp?.LogMessage(attribute, level, message);
        }
    }
}
