namespace AudioOutputPlugin.Services.AudioService.Audio.Types
{
    /// <summary>
    /// Sends the playing audio somewhere while started.
    /// </summary>
    internal interface IAudioSession
    {
        void Start();

        void Stop();
    }
}
