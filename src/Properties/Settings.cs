/*
 * Reads four read-only application settings: the field server's address and port, a timeout factor
 * and an event-log source. Each getter looks up its value by name through ApplicationSettingsBase,
 * which falls back to the DefaultSettingValue when the configuration file leaves the setting out.
 */
using System.Configuration;

namespace CodingService.Properties
{
    /// <summary>
    /// Application settings, read from the applicationSettings section of the program's
    /// configuration file.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        [ApplicationScopedSetting]
        [DefaultSettingValue("localhost")]
        public string FieldIPAddress
        {
            // The indexer key has to match the property name exactly. An unknown key throws
            // SettingsPropertyNotFoundException.
            get { return (string)this["FieldIPAddress"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("80")]
        public int FieldPort
        {
            get { return (int)this["FieldPort"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("1")]
        public int TimeOutFactor
        {
            get { return (int)this["TimeOutFactor"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("CodingService")]
        public string EventLogSource
        {
            get { return (string)this["EventLogSource"]; }
        }
    }
}
