/*
 * An AudioClient bound to the device's back-channel RTP endpoint, adding no behavior of its own.
 */
using AudioOutputPlugin.Services.AudioService.Audio.Types;
using System.Net;

namespace AudioOutputPlugin.Services.Rtsp.Client.Types
{
    class BackchannelSession : AudioClient
    {
        public BackchannelSession(IPEndPoint endpoint) : base(endpoint)
        {
        }
    }
}
