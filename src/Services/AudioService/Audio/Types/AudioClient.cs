using AudioOutputPlugin.Events;
using AudioOutputPlugin.Types;
using Pelco.Media.Pipeline;
using Pelco.Media.RTSP.Server;
using System;
using System.Net;
using System.Net.Sockets;

namespace AudioOutputPlugin.Services.AudioService.Audio.Types
{
    /// <summary>
    /// An RTSP session aimed at one UDP endpoint: while started, each audio event buffer goes to
    /// the target as one RTP packet with payload type 0 (PCMU).
    /// </summary>
    class AudioClient : RtspSessionBase, IAudioSession
    {
        #region Private fields
        private const int RtpHeaderSize = 12;
        private const byte PcmuPayloadType = 0;
        private readonly IPEndPoint _target;
        private readonly uint _ssrc = (uint)new Random().Next();
        private UdpClient _udp;
        private ushort _sequence;
        private uint _timestamp;
        #endregion

        #region Public functions
        public AudioClient(IPEndPoint target)
        {
            _target = target;
        }

        public override void Start()
        {
            lock (this)
            {
                if (_udp != null) return;

                _udp = new UdpClient();
                Utilities.I.EventAggregator.GetEvent<AudioEvent>().Subscribe(OnAudio);
            }
        }

        public override void Stop()
        {
            lock (this)
            {
                Utilities.I.EventAggregator.GetEvent<AudioEvent>().Unsubscribe(OnAudio);
                _udp?.Close();
                _udp = null;
            }
        }
        #endregion

        #region Private functions
        private void OnAudio(ByteBuffer buffer)
        {
            var payload = buffer.ToArray();
            var packet = new byte[RtpHeaderSize + payload.Length];

            lock (this)
            {
                if (_udp == null) return;

                packet[0] = 0x80;
                // The marker bit opens the talk spurt on the first packet.
                packet[1] = (byte)(_sequence == 0 ? 0x80 | PcmuPayloadType : PcmuPayloadType);
                packet[2] = (byte)(_sequence >> 8);
                packet[3] = (byte)_sequence;
                WriteUInt32(packet, 4, _timestamp);
                WriteUInt32(packet, 8, _ssrc);
                Buffer.BlockCopy(payload, 0, packet, RtpHeaderSize, payload.Length);

                // One PCMU byte is one sample at 8 kHz, so the timestamp moves on by the length.
                _sequence++;
                _timestamp += (uint)payload.Length;
                _udp.Send(packet, packet.Length, _target);
            }
        }

        private static void WriteUInt32(byte[] data, int offset, uint value)
        {
            // Network byte order: most significant byte first.
            for (int i = 0; i < 4; i++)
            {
                data[offset + i] = (byte)(value >> (24 - 8 * i));
            }
        }
        #endregion
    }
}
