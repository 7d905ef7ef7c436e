namespace AudioOutputPlugin.Services.AudioService
{
    /// <summary>
    /// An entry of the audio source list.
    /// </summary>
    internal interface IAudioSource
    {
        string FriendlyName { get; }

        /// <summary>
        /// True for microphones, which show a level and a volume.
        /// </summary>
        bool IsLive { get; }

        int LiveInputLevel { get; }

        int LiveInputVolume { get; set; }
    }
}
