/*
 * Pipeline source that decodes an MP3 file on a background task, resamples it to 8 kHz 16-bit mono
 * PCM, and pushes the whole file downstream as one buffer. The buffer carries its format and a 100
 * ms LocalFileDelayMs in BufferUserData, so later stages can tell file audio from live input.
 */
using AudioOutputPlugin.Extensions;
using AudioOutputPlugin.Services.AudioService.Audio.Types;
using NAudio.Wave;
using NLog;
using Pelco.Media.Pipeline;
using System;
using System.IO;
using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.AudioService.Audio.Sources
{
    class FileSource : SourceBase
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private string _path;

        public FileSource(string path)
        {
            if (!path.IsValid()) throw new ArgumentException("Must be valid file", nameof(path));

            _path = path;
        }

        public override void Start()
        {
            // Start returns at once; decoding runs on the thread pool and the buffer is pushed
            // when it finishes.
            Task.Run(ReadFile);
        }

        private void ReadFile()
        {
            var outFormat = new WaveFormat(8000, 16, 1);

            ByteBuffer buffer = new ByteBuffer();
            // Local files are played back with a delay to simulate live audio
            buffer.TimeReference = DateTime.Now;
            buffer.UserData = new BufferUserData() { LocalFileDelayMs = 100, CurrentFormat = outFormat };

            try
            {
                using (var reader = new Mp3FileReader(_path))
                using (var waveFormatConversionStream = new WaveFormatConversionStream(outFormat, reader))
                using (var memoryStream = new MemoryStream())
                {
                    waveFormatConversionStream.CopyTo(memoryStream);
                    // The entire converted file goes into this one buffer, so memory use grows
                    // with file length.
                    buffer.Write(memoryStream.ToArray(), 0, (int)memoryStream.Length);
                }

                // Rewinds the buffer so downstream readers start at the first byte rather than
                // after the written data.
                buffer.SetPosition(0, ByteBuffer.PositionOrigin.Begin);
            }
            catch (Exception error)
            {
                Log.Error(error, "Threw while attempting to create an audio file");
            }

            // A failed decode leaves the buffer empty, so nothing is pushed and playback yields no
            // audio.
            if (buffer.Length > 0)
            {
                PushBuffer(buffer);
            }
        }
    }
}
