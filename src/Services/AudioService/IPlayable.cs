/*
 * Starting and stopping playback of an audio source, both asynchronously.
 */
using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.AudioService
{
    internal interface IPlayable
    {
        Task StartPlaying();

        Task StopPlaying();
    }
}
