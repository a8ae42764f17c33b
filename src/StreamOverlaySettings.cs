/*
 * Defines the "StreamOverlaySettings" configuration section that App loads at startup: an
 * update-check flag, a listen address and port, and name/value settings grouped by plugin. Plugins
 * maps each plugin name to a PluginDataCollection, which in turn maps setting names to
 * PluginSetting entries. GetPlugin creates a missing plugin entry on demand.
 */
using System.Configuration;

namespace StreamOverlay
{
    public sealed class StreamOverlaySettings : ConfigurationSection
    {
        /// <summary>
        /// Assigned by App after the section loads; null before that.
        /// </summary>
        public static StreamOverlaySettings CurrentSettings { get; set; }

        /// <summary>
        /// Private, so other code reaches plugins only through GetPlugin and Store.
        /// </summary>
        [ConfigurationProperty("Plugins", IsRequired = true)]
        private PluginCollection Plugins
        {
            get { return this["Plugins"] as PluginCollection; }
        }

        [ConfigurationProperty("UpdateCheck", DefaultValue = true)]
        public bool? UpdateCheck
        {
            // App treats a null result here as true.
            get { return this["UpdateCheck"] as bool?; }
            set { this["UpdateCheck"] = value; }
        }


        [ConfigurationProperty("Address", DefaultValue = "0.0.0.0")]
        public string Address
        {
            get { return this["Address"] as string; }
            set { this["Address"] = value; }
        }

        [ConfigurationProperty("Port", DefaultValue = 4649)]
        public int? Port
        {
            get { return this["Port"] as int?; }
            set { this["Port"] = value; }
        }

        public class PluginSetting : ConfigurationElement
        {
            [ConfigurationProperty("Name", IsKey = true, IsRequired = true)]
            public string Name
            {
                get { return this["Name"] as string; }
                set { this["Name"] = value; }
            }

            [ConfigurationProperty("Value", IsRequired = true)]
            public string Value
            {
                get { return this["Value"] as string; }
                set { this["Value"] = value; }
            }
        }

        /// <summary>
        /// A plugin is both an element with Name and Enabled attributes and a map of "setting"
        /// children keyed by setting Name.
        /// </summary>
        [ConfigurationCollection(typeof(PluginSetting), AddItemName = "setting", CollectionType = ConfigurationElementCollectionType.BasicMap)]
        public class PluginDataCollection : ConfigurationElementCollection
        {
            public PluginDataCollection()
                : base()
            {
                AddElementName = "setting";
            }

            [ConfigurationProperty("Name", IsKey = true, IsRequired = true)]
            public string Name
            {
                get { return base["Name"] as string; }
                set { base["Name"] = value; }
            }

            [ConfigurationProperty("Enabled", DefaultValue = false)]
            public bool Enabled
            {
                // The direct cast holds because DefaultValue supplies false when the attribute is
                // absent.
                get { return (bool)base["Enabled"]; }
                set { base["Enabled"] = value; }
            }

            /// <summary>
            /// Returning false lets the indexers add and remove entries at runtime.
            /// </summary>
            public override bool IsReadOnly()
            {
                return false;
            }

            protected override object GetElementKey(System.Configuration.ConfigurationElement element)
            {
                return (element as PluginSetting).Name;
            }

            protected override ConfigurationElement CreateNewElement()
            {
                return new PluginSetting();
            }

            /// <summary>
            /// The setter replaces any entry under key, but the new entry is stored under
            /// value.Name; setting this["a"] to a setting named "b" removes "a" and adds "b".
            /// </summary>
            public new PluginSetting this[string key]
            {
                get { return BaseGet(key) as PluginSetting; }
                set
                {
                    if (BaseGet(key) != null)
                    {
                        BaseRemove(key);
                    }
                    BaseAdd(value);
                }
            }
        }

        [ConfigurationCollection(typeof(PluginDataCollection), AddItemName = "plugin", CollectionType = ConfigurationElementCollectionType.BasicMap)]
        public class PluginCollection : ConfigurationElementCollection
        {

            public PluginCollection()
                : base()
            {
                AddElementName = "plugin";
            }

            public override bool IsReadOnly()
            {
                return false;
            }

            protected override object GetElementKey(System.Configuration.ConfigurationElement element)
            {
                return (element as PluginDataCollection).Name;
            }

            protected override ConfigurationElement CreateNewElement()
            {
                return new PluginDataCollection();
            }

            /// <summary>
            /// The setter only adds, and the key argument is unused; the stored key is value.Name.
            /// </summary>
            public new PluginDataCollection this[string key]
            {
                get { return BaseGet(key) as PluginDataCollection; }
                set
                {
                    BaseAdd(value);
                }
            }
        }

        /// <summary>
        /// Creates, registers and returns an empty plugin entry when none exists, so changes made
        /// through the returned object land in this section.
        /// </summary>
        public PluginDataCollection GetPlugin(string name)
        {
            var plugin = Plugins[name];
            if (plugin == null)
            {
                plugin = new PluginDataCollection()
                {
                    Name = name,
                };
                Plugins[name] = plugin;
            }

            return plugin;
        }

        /// <summary>
        /// Only Plugins is replaced; UpdateCheck, Address and Port keep this section's values.
        /// </summary>
        public void Store(StreamOverlaySettings other)
        {
            this["Plugins"] = other.Plugins;
        }
    }
}
