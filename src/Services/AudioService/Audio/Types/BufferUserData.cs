using NAudio.Wave;

namespace AudioOutputPlugin.Services.AudioService.Audio.Types
{
    class BufferUserData
    {
        /// <summary>
        /// Each ByteBuffer should be examined and nominated as to whether the buffer's data is live or not.
        /// Please also look at the FileSource.cs class to see how the local file is let off with intentional delay
        /// (to simulate live).
        /// </summary>
        public bool IsLocalFile => LocalFileDelayMs != 0;
        /// <summary>
        /// Set to 100 by FileSource; 0 means live input.
        /// </summary>
        public int LocalFileDelayMs { get; set; }
        /// <summary>
        /// Format of the sample data in the buffer, e.g. 8 kHz 16-bit mono PCM from the sources.
        /// </summary>
        public WaveFormat CurrentFormat { get; set; }
    }
}
