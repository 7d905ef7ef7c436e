/*
 * Pipeline source that records from one wave-in device as 8 kHz 16-bit mono PCM and pushes each
 * captured chunk downstream with a timestamp and its format. The WaveIn recorder is created on
 * Start and disposed when NAudio raises RecordingStopped; a lock guards the shared _source field
 * across those paths. VolumePercent reads and writes the device's wave-in mixer volume control
 * when one exists.
 */
using AudioOutputPlugin.Services.AudioService.Audio.Types;
using NAudio.CoreAudioApi;
using NAudio.Mixer;
using NAudio.Wave;
using Pelco.Media.Pipeline;
using System;
using System.Linq;

namespace AudioOutputPlugin.Services.AudioService.Audio.Sources
{
    class MicSource : SourceBase
    {
        MicDevice _device;
        WaveIn _source;
        WaveFormat _pcmFormat;

        public MicSource(MicDevice device)
        {
            _device = device;
            _pcmFormat = new WaveFormat(8000, 16, 1);
        }

        public int VolumePercent
        {
            get
            {
                // Reports 0 when the device exposes no unsigned volume control.
                return (int)(GetVolumeMixer()?.Percent ?? 0);
            }
            set
            {
                var mixer = GetVolumeMixer();

                if (mixer != null)
                {
                    mixer.Percent = value;
                }
            }
        }

        public override void Start()
        {
            lock (this)
            {
                // A recorder that still exists is reused, so repeated starts do not open the
                // device twice.
                if (_source == null)
                {
                    _source = new WaveIn();
                    _source.DeviceNumber = _device.Idx;
                    _source.WaveFormat = _pcmFormat;
                    _source.DataAvailable += DataAvailable;
                    _source.RecordingStopped += RecordingStopped;
                    _source.StartRecording();
                }
            }
        }

        public override void Stop()
        {
            lock (this)
            {
                // This only requests the stop; disposal and clearing happen in RecordingStopped
                // once NAudio raises it.
                _source?.StopRecording();
            }

            base.Stop();
        }

        private void RecordingStopped(object sender, StoppedEventArgs e)
        {
            lock (this)
            {
                _source?.Dispose();
                _source = null;
            }
        }

        private void DataAvailable(object sender, WaveInEventArgs e)
        {
            // Only the first BytesRecorded bytes of e.Buffer hold captured audio, so the buffer is
            // limited to that count.
            var buffer = new ByteBuffer(e.Buffer, 0, e.BytesRecorded, true);
            buffer.TimeReference = DateTime.Now;
            buffer.UserData = new BufferUserData() { CurrentFormat = _pcmFormat };
            PushBuffer(buffer);
        }

        private UnsignedMixerControl GetVolumeMixer()
        {
            UnsignedMixerControl result = null;
            // Opens a new MixerLine on each call, addressing the mixer by the device's index.
            var line = new MixerLine((IntPtr)_device.Idx, 0, MixerFlags.WaveIn);
            var volumeControl = line.Controls.Where(ctrl => ctrl.ControlType == MixerControlType.Volume).FirstOrDefault();

            // A volume control of any other type is ignored and yields null.
            if (volumeControl is UnsignedMixerControl volumeMixer)
            {
                result = volumeMixer;
            }

            return result;
        }
    }
}
