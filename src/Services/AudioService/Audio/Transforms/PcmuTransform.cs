using AudioOutputPlugin.Services.AudioService.Audio.Types;
using NAudio.Codecs;
using NAudio.Wave;
using Pelco.Media.Pipeline;

namespace AudioOutputPlugin.Services.AudioService.Audio.Transforms
{
    /// <summary>
    /// Encodes 16-bit PCM buffers to G.711 mu-law (PCMU), one byte a sample, and marks the new
    /// format in the buffer's user data.
    /// </summary>
    class PcmuTransform : TransformBase
    {
        public override bool WriteBuffer(ByteBuffer buffer)
        {
            var pcm = buffer.ToArray();
            var pcmu = new byte[pcm.Length / 2];

            for (int i = 0; i < pcmu.Length; i++)
            {
                // Samples are little-endian.
                pcmu[i] = MuLawEncoder.LinearToMuLawSample((short)(pcm[2 * i] | pcm[2 * i + 1] << 8));
            }

            var userData = buffer.UserData as BufferUserData ?? new BufferUserData();
            userData.CurrentFormat = WaveFormat.CreateMuLawFormat(userData.CurrentFormat?.SampleRate ?? 8000, 1);

            var result = new ByteBuffer(pcmu, 0, pcmu.Length, true);
            result.TimeReference = buffer.TimeReference;
            result.UserData = userData;

            return PushBuffer(result);
        }
    }
}
