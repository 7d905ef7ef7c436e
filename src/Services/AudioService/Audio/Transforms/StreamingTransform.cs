using AudioOutputPlugin.Services.AudioService.Audio.Types;
using Pelco.Media.Pipeline;
using System;
using System.Threading;

namespace AudioOutputPlugin.Services.AudioService.Audio.Transforms
{
    /// <summary>
    /// Plays a local file as if it were live: its buffer is cut into pieces of LocalFileDelayMs
    /// of audio, pushed one every LocalFileDelayMs. Live buffers pass through as they are.
    /// </summary>
    class StreamingTransform : TransformBase
    {
        private readonly ManualResetEventSlim _stopped = new ManualResetEventSlim();

        public override bool WriteBuffer(ByteBuffer buffer)
        {
            var userData = buffer.UserData as BufferUserData;

            if (userData == null || !userData.IsLocalFile)
            {
                return PushBuffer(buffer);
            }

            var data = buffer.ToArray();
            var pieceSize = userData.CurrentFormat.AverageBytesPerSecond * userData.LocalFileDelayMs / 1000;

            for (int offset = 0; offset < data.Length; offset += pieceSize)
            {
                var piece = new ByteBuffer(data, offset, Math.Min(pieceSize, data.Length - offset), true);
                piece.TimeReference = DateTime.Now;
                piece.UserData = userData;
                PushBuffer(piece);

                // Stop ends the wait at once, and with it the file.
                if (_stopped.Wait(userData.LocalFileDelayMs))
                {
                    break;
                }
            }

            return true;
        }

        public override void Stop()
        {
            _stopped.Set();
            base.Stop();
        }
    }
}
