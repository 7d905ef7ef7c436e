using NAudio.Wave;
using Pelco.Media.Pipeline;
using System;
using System.IO;

namespace AudioOutputPlugin.Services.AudioService.Audio.Sinks
{
    class DesktopSink : SinkBase
    {
        /// <summary>
        /// File name holds the date and time to the second, so captures do not overwrite each other.
        /// </summary>
        string Desktop => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"{DateTime.Now:yyyyMMddHHmmss}.AudioOutputPlugin.wav");
        WaveFormat _outFormat;
        WaveFileWriter _waveFileWriter;

        public DesktopSink()
        {
            // Writes mu-law 8 kHz mono, matching PCMU data.
            _outFormat = WaveFormat.CreateMuLawFormat(8000, 1);
        }

        public override bool WriteBuffer(ByteBuffer buffer)
        {
            if (_waveFileWriter == null)
            {
                _waveFileWriter = new WaveFileWriter(Desktop, _outFormat);
            }

            var data = buffer.ReadBytes(buffer.Length);
            _waveFileWriter.Write(data, 0, data.Length);

            return true;
        }

        public override void Stop()
        {
            // No writer exists when no buffer was written.
            _waveFileWriter?.Flush();
            _waveFileWriter?.Dispose();
            base.Stop();
        }
    }
}
