/*
 * Reads and writes settings through the .NET settings store: two user-scoped flags that can be
 * set, and an application-scoped millisecond count that is only read. Default is one synchronized
 * instance. Each property goes through the base indexer under its own name, and the attribute
 * gives the value when none is stored.
 */
using System.Configuration;

namespace SmartKeyboardWedge.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool isEnabled
        {
            get { return (bool)this["isEnabled"]; }
            set { this["isEnabled"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool successfullyStarted
        {
            get { return (bool)this["successfullyStarted"]; }
            set { this["successfullyStarted"] = value; }
        }

        /// <summary>
        /// Milliseconds between filling the clipboard and pasting it.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("100")]
        public int copyPasteTimeout
        {
            get { return (int)this["copyPasteTimeout"]; }
        }
    }
}
