/*
 * Holds fixed GUID-formatted identifiers and display names for the Pelco Api and Onvif entries.
 */
namespace AudioOutputPlugin.Services.Settings.Types
{
    internal static class Const
    {
        public const string PelcoApiId = "BFE5B8EA-CD64-47D5-9EC9-B1EDF83A19D0";
        public const string OnvifId = "1DA08275-462D-4D94-9DAF-06B0CAF7A3BC";

        public const string PelcoApiName = "Pelco Api";
        public const string OnvifName = "Onvif";
    }
}
