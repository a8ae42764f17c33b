using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LibStreamOverlay.PluginInterface;

namespace LibStreamOverlay.Plugins
{
    public static class PluginManager
    {
        /// <summary>
        /// Loads every DLL in the folder Plugins beside the program and wraps a new instance of
        /// each public class there that implements IPlugin and carries [Plugin].
        /// </summary>
        public static List<Plugin> GetPlugins()
        {
            List<Plugin> plugins = new List<Plugin>();
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
            if (!Directory.Exists(folder))
            {
                return plugins;
            }
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                // Loaded from the file, so that Assembly.Location names it.
                foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
                {
                    if (typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<PluginAttribute>() != null)
                    {
                        plugins.Add(new Plugin((IPlugin)Activator.CreateInstance(type)));
                    }
                }
            }
            return plugins;
        }
    }
}
