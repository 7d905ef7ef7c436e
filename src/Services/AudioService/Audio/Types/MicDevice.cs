using NAudio.CoreAudioApi;

namespace AudioOutputPlugin.Services.AudioService.Audio.Types
{
    /// <summary>
    /// A capture device with its index among the active capture devices, used as the WaveIn and
    /// mixer device number.
    /// </summary>
    class MicDevice
    {
        public MMDevice RawDevice { get; }
        public int Idx { get; }

        public MicDevice(MMDevice rawDevice, int idx)
        {
            RawDevice = rawDevice;
            Idx = idx;
        }
    }
}
