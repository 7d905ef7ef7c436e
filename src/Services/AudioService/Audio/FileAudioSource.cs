/*
 * Plays one audio file through a media pipeline: the file is read, converted by PcmuTransform and
 * then StreamingTransform, and each resulting buffer goes to EventSink, which publishes it as an
 * AudioEvent. A fresh pipeline is built on every start, and StopPlaying relies on the one
 * StartPlaying built.
 */
using AudioOutputPlugin.Services.AudioService.Audio.Sinks;
using AudioOutputPlugin.Services.AudioService.Audio.Sources;
using AudioOutputPlugin.Services.AudioService.Audio.Transforms;
using AudioOutputPlugin.Services.AudioService.Audio.Types;
using Pelco.Media.Pipeline;
using System;
using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.AudioService.Audio
{
    class FileAudioSource : AudioSourceBase
    {
        FileItem _fileItem;
        MediaPipeline _pipeline;

        public FileAudioSource(FileItem fileItem)
        {
            // A null item is rejected here, so StartPlaying can read _fileItem.Path without a
            // check.
            _fileItem = fileItem ?? throw new ArgumentException("path must exist");
            FriendlyName = _fileItem.FriendlyName;
        }

        public override Task StartPlaying()
        {
            _pipeline = MediaPipeline.CreateBuilder()
                .Source(new FileSource(_fileItem.Path))
                .Transform(new PcmuTransform())
                .Transform(new StreamingTransform())
                .Sink(new EventSink())
                .Build();

            _pipeline.Start();
            IsPlaying = true;

            return Task.CompletedTask;
        }

        public override Task StopPlaying()
        {
            _pipeline.Stop();
            IsPlaying = false;

            return Task.CompletedTask;
        }
    }
}
