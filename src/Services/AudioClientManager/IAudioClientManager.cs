using AudioOutputPlugin.Types;
using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.AudioClientManager
{
    /// <summary>
    /// What a camera answered when asked to take audio.
    /// </summary>
    internal enum ConnectResult
    {
        Ok,
        Unauthorized,
        Unsupported,
        /// <summary>
        /// The camera could not be asked, e.g. it did not answer in time.
        /// </summary>
        Failed
    }

    /// <summary>
    /// Connects cameras to an audio source through the drivers enabled in the settings.
    /// </summary>
    internal interface IAudioClientManager
    {
        Task<ConnectResult> TestCompatibility(ConnectionInfo target);

        /// <summary>
        /// Has the target play the audio served at the source.
        /// </summary>
        Task<ConnectResult> Connect(ConnectionInfo source, ConnectionInfo target);

        Task DisconnectAll();
    }
}
