using System.Configuration;

namespace AudioOutputPlugin.Properties
{
    /// <summary>
    /// The plug-in's local settings: defaults for a first start, and the monitor that shows a
    /// camera selected by a situation (0 shows none). The host's configuration file may override
    /// them.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool CompressorEnabled => (bool)this[nameof(CompressorEnabled)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("0.125")]
        public double CompressorThreshold => (double)this[nameof(CompressorThreshold)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("2")]
        public double CompressorRatio => (double)this[nameof(CompressorRatio)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("False")]
        public bool ManualNetworkEnabled => (bool)this[nameof(ManualNetworkEnabled)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("0")]
        public int DisplayMonitor => (int)this[nameof(DisplayMonitor)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("0")]
        public int DisplayCell => (int)this[nameof(DisplayCell)];
    }
}
