/*
 * A placeholder source that plays nothing: starting and stopping only toggle IsPlaying, so a named
 * entry can go through the same playback flow as real sources without building any pipeline.
 */
using AudioOutputPlugin.Services.AudioService.Audio.Sinks;
using AudioOutputPlugin.Services.AudioService.Audio.Sources;
using AudioOutputPlugin.Services.AudioService.Audio.Transforms;
using AudioOutputPlugin.Services.AudioService.Audio.Types;
using Pelco.Media.Pipeline;
using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.AudioService.Audio
{
    class NullAudioSource : AudioSourceBase
    {
        public NullAudioSource(string name)
        {
            FriendlyName = name;
        }

        public override Task StartPlaying()
        {
            IsPlaying = true;
            return Task.CompletedTask;
        }

        public override Task StopPlaying()
        {
            IsPlaying = false;
            return Task.CompletedTask;
        }
    }
}
