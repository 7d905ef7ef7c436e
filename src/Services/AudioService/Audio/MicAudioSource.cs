/*
 * Wraps one capture device as a live audio source. Starting builds a pipeline that reads PCM from
 * MicSource, converts it with PcmuTransform and splits it through a TeeSink into two branches. One
 * branch republishes buffers through EventSink. The other uses each buffer only as a tick to
 * sample the device's peak meter on the UI thread and update LiveInputLevel. Volume is read from
 * and written to the device mixer rather than stored in the base field.
 */
using AudioOutputPlugin.Services.AudioService.Audio.Sinks;
using AudioOutputPlugin.Services.AudioService.Audio.Sources;
using AudioOutputPlugin.Services.AudioService.Audio.Transforms;
using AudioOutputPlugin.Services.AudioService.Audio.Types;
using AudioOutputPlugin.Types;
using Pelco.Media.Pipeline;
using Pelco.Media.Pipeline.Sinks;
using System;
using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.AudioService.Audio
{
    class MicAudioSource : AudioSourceBase
    {
        MicDevice _device;
        MicSource _source;
        MediaPipeline _pipeline;

        public MicAudioSource(MicDevice device)
        {
            _device = device ?? throw new ArgumentException("device must not be null");
            _source = new MicSource(_device);
            FriendlyName = _device.RawDevice.FriendlyName;
            // Only microphone sources set IsLive among the shown sources.
            IsLive = true;
        }

        /// <summary>
        /// The value lives on the device mixer, not in a backing field, so there is nothing for
        /// SetProperty to compare and the change is raised every time.
        /// </summary>
        public override int LiveInputVolume
        {
            get
            {
                return _source.VolumePercent;
            }
            set
            {
                _source.VolumePercent = value;
                RaisePropertyChanged(nameof(LiveInputVolume));
            }
        }

        public override Task StartPlaying()
        {
            // Two sources are taken from the tee, and each feeds one of the branches built below.
            var tee = new TeeSink(100);
            var toDesktop = tee.CreateSource();
            var toEvent = tee.CreateSource();

            _pipeline = MediaPipeline.CreateBuilder()
                .Source(_source)
                .Transform(new PcmuTransform())
                .Sink(tee)
                .Source(toDesktop)
                .Sink(new ActionSink(buff =>
                                        {
                                            // The buffer contents are ignored; the level update
                                            // touches a bound property, so it is marshalled onto
                                            // the UI thread.
                                            Utilities.I.RunOnUi(() =>
                                            {
                                                OnInputLevel();
                                            });
                                        }))
                .Source(toEvent)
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

        private void OnInputLevel()
        {
            // MasterPeakValue ranges from 0.0 to 1.0, so a peak of 0.437 becomes Math.Round(43.7)
            // = 44 on a 0 to 100 scale.
            LiveInputLevel = (int)Math.Round(_device.RawDevice.AudioMeterInformation.MasterPeakValue * 100);
        }
    }
}
