using System;

namespace LibStreamOverlay.PluginInterface
{
    /// <summary>
    /// Marks a class implementing IPlugin as a plugin; PluginManager only loads classes carrying it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// One author of a plugin, shown in its About dialog; a plugin may carry several.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class AuthorAttribute : Attribute
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Webpage { get; set; }
    }

    /// <summary>
    /// An info page of the About dialog. Source names a resource embedded in the plugin's assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class InfoAttribute : Attribute
    {
        /// <summary>
        /// Auto picks the kind from the extension of Source: .md, .htm or .html, else plain text.
        /// </summary>
        public enum FileType
        {
            Auto, Plaintext, Markdown, HTML
        }

        public string Name { get; set; }
        public string Source { get; set; }
        public FileType Type { get; set; }
    }

    /// <summary>
    /// Marks a public static property of a plugin as a setting shown in its settings dialog.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SettingAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// A string setting whose value the settings dialog hides while it is typed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ProtectedSettingAttribute : SettingAttribute
    {
    }

    /// <summary>
    /// Enables the setting only while the setting named Name has a value, or the given Value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class LinkedSettingAttribute : Attribute
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// The bounds of a number setting's slider.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SettingRangeAttribute : Attribute
    {
        public SettingRangeAttribute(double minValue, double maxValue)
        {
            this.MinValue = minValue;
            this.MaxValue = maxValue;
        }

        public double MinValue { get; private set; }
        public double MaxValue { get; private set; }
    }
}
