using AudioOutputPlugin.Services.AudioService.Audio.Types;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.AudioService
{
    /// <summary>
    /// The audio sources to choose from, and the one that plays.
    /// </summary>
    internal interface IAudioService
    {
        IEnumerable<IAudioSource> Microphones { get; }

        bool IsPlaying { get; }

        /// <summary>
        /// A source for the file, compressed first when the compressor is enabled.
        /// </summary>
        Task<IAudioSource> AudioFile(FileItem fileItem);

        /// <summary>
        /// A list entry that plays nothing.
        /// </summary>
        Task<IAudioSource> NullSource(string name);

        Task Play(IAudioSource source);

        Task Stop();
    }
}
