/*
 * Drives each audio transform through a small Pelco.Media pipeline: a test source pushes byte
 * buffers tagged with BufferUserData, the transform re-encodes or splits them, and a sink records
 * every buffer it receives. Pipeline must run before any push, since it wires source, transform
 * and sink together and starts them. The assertions right after Push rely on the push only
 * returning once the sink holds its buffers, which the timing check in the streaming test also
 * requires.
 */
using AudioOutputPlugin.Services.AudioService.Audio.Transforms;
using AudioOutputPlugin.Services.AudioService.Audio.Types;
using NAudio.Wave;
using Pelco.Media.Pipeline;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace AudioOutputPlugin.Tests
{
    public class AudioTransformTests
    {
        class PushSource : SourceBase
        {
            public void Push(byte[] data, BufferUserData userData)
            {
                PushBuffer(new ByteBuffer(data, 0, data.Length, true) { UserData = userData });
            }
        }

        class CollectingSink : SinkBase
        {
            public List<ByteBuffer> Buffers { get; } = new List<ByteBuffer>();

            public override bool WriteBuffer(ByteBuffer buffer)
            {
                Buffers.Add(buffer);
                return true;
            }
        }

        private readonly PushSource _source = new PushSource();
        private readonly CollectingSink _sink = new CollectingSink();

        private MediaPipeline Pipeline(TransformBase transform)
        {
            var pipeline = MediaPipeline.CreateBuilder().Source(_source).Transform(transform).Sink(_sink).Build();
            pipeline.Start();
            return pipeline;
        }

        [Fact]
        public void PcmuTransformEncodesSamplesAsMuLaw()
        {
            Pipeline(new PcmuTransform());
            // Five 16-bit samples become ten bytes in machine byte order, little-endian on common
            // platforms.
            var pcm = new short[] { 0, 1000, -1000, 32767, -32767 }.SelectMany(BitConverter.GetBytes).ToArray();

            _source.Push(pcm, new BufferUserData { CurrentFormat = new WaveFormat(8000, 16, 1) });

            // Each sample becomes one G.711 mu-law byte: silence gives 0xFF, full-scale positive
            // 0x80 and full-scale negative 0x00, so five samples give five bytes.
            Assert.Equal(new byte[] { 0xFF, 0xCE, 0x4E, 0x80, 0x00 }, _sink.Buffers.Single().ToArray());
            // The format tag must change to mu-law as well, so later stages read the new encoding.
            Assert.Equal(WaveFormatEncoding.MuLaw, ((BufferUserData)_sink.Buffers[0].UserData).CurrentFormat.Encoding);
        }

        [Fact]
        public void StreamingTransformPacesAFileInPiecesAndPassesLiveAudio()
        {
            Pipeline(new StreamingTransform());
            var format = WaveFormat.CreateMuLawFormat(8000, 1);
            var started = DateTime.Now;

            // LocalFileDelayMs marks the buffer as file audio to be paced; at 8000 one-byte mu-law
            // samples a second, 800 bytes are 100 ms, so 2000 bytes come out as 800, 800 and 400.
            _source.Push(new byte[2000], new BufferUserData { LocalFileDelayMs = 100, CurrentFormat = format });

            Assert.Equal(new[] { 800, 800, 400 }, _sink.Buffers.Select(b => b.Length));
            // The pieces hold 100, 100 and 50 ms of audio, so pacing makes the push take at least
            // their total of 250 ms.
            Assert.True(DateTime.Now - started >= TimeSpan.FromMilliseconds(250));

            // Without LocalFileDelayMs the buffer counts as live audio and must pass through
            // whole.
            _source.Push(new byte[2000], new BufferUserData { CurrentFormat = format });
            Assert.Equal(2000, _sink.Buffers.Last().Length);
        }

        [Fact]
        public async Task StoppingTheStreamingTransformEndsTheFile()
        {
            var pipeline = Pipeline(new StreamingTransform());
            // Task.Run is needed because the push blocks while the file is paced; 8000 bytes are
            // one second of audio, ten pieces of 100 ms.
            var file = Task.Run(() => _source.Push(new byte[8000], new BufferUserData { LocalFileDelayMs = 100, CurrentFormat = WaveFormat.CreateMuLawFormat(8000, 1) }));

            await Task.Delay(150);
            // Stopping at 150 ms, partway through the file, must end the paced push early.
            pipeline.Stop();
            await file;

            // From 1 to 3 pieces allows for timing around the stop, while delivery of all ten
            // pieces would fail the test.
            Assert.InRange(_sink.Buffers.Count, 1, 3);
        }
    }
}
