/*
 * Negotiates an ONVIF audio back channel with an RTSP device and keeps it open. Starting sends
 * DESCRIBE, SETUP and PLAY in that order, each carrying the back-channel Require header, and gives
 * up at the first failed or non-OK reply by disposing the client. On success it opens a
 * BackchannelSession toward the device's RTP port and enables a timer that sends GET_PARAMETER on
 * the session. Stopping sends TEARDOWN and clears the client, target and session id; the session
 * field doubles as the started flag.
 */
using AudioOutputPlugin.Extensions;
using AudioOutputPlugin.Services.AudioService.Audio.Transforms;
using AudioOutputPlugin.Services.AudioService.Audio.Types;
using AudioOutputPlugin.Services.Rtsp.Client.Types;
using AudioOutputPlugin.Types;
using NLog;
using Pelco.Media.Pipeline;
using Pelco.Media.Pipeline.Sinks;
using Pelco.Media.RTSP;
using Pelco.Media.RTSP.Client;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.Rtsp.Client
{
    class RtspClient : IRtspClient, IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private Pelco.Media.RTSP.Client.RtspClient _client;
        private IAudioSession _backChannelSession;
        private string _sessionId;
        private ConnectionInfo _target;

        private bool _disposedValue;
        private KeepAliveTimer _keepAliveTimer;

        /// <summary>
        /// The session object is assigned only after PLAY succeeds, so it marks a fully established
        /// channel.
        /// </summary>
        public bool OnvifBackChannelStarted => _backChannelSession != null;

        public RtspClient()
        {
            // The timer runs KeepAliveTimer_Elapsed; StartOnvifBackChannel switches it on, and
            // StopOnvifBackChannel and Dispose switch it off.
            _keepAliveTimer = new KeepAliveTimer(KeepAliveTimer_Elapsed, 60);
        }

        /// <summary>
        /// Probes with a throwaway client: support means an OK DESCRIBE reply whose SDP has at
        /// least one media description with the Const.SendOnly attribute. Send errors are logged
        /// and count as unsupported.
        /// </summary>
        public async Task<bool> IsOnvifBackChannelSupported(ConnectionInfo target)
        {
            var supported = false;

            using (var client = new Pelco.Media.RTSP.Client.RtspClient(target.EndpointUri, target.ToPelcoMediaCredentials()))
            {
                var request = new RtspRequest.Builder()
                    .Uri(target.EndpointUri)
                    .Method(RtspRequest.RtspMethod.DESCRIBE)
                    .AddHeader(RtspHeaders.Names.ACCEPT, Const.Sdp)
                    .AddHeader(Const.Require, Const.OnvifBackchannel)
                    .Build();

                RtspResponse response = null;

                try
                {
                    response = await Task.Run(() => client.Send(request));
                }
                catch (Exception error)
                {
                    Log.Error(error, "Threw while sending an RTSP request");
                }

                supported = response != null;
                // The short-circuit keeps ResponseStatus from being read on a null response.
                supported = supported && response.ResponseStatus == RtspResponse.Status.Ok;

                if (supported)
                {
                    var sendOnly = response.GetBodyAsSdp().MediaDescriptions.FirstOrDefault(md => md.Attributes.FirstOrDefault(a => a.Name == Const.SendOnly) != null);
                    supported = supported && sendOnly != null;
                }
            }

            return supported;
        }

        public async Task<bool> StartOnvifBackChannel(ConnectionInfo target)
        {
            bool success = false;

            // A second start tears down the existing channel first, so each instance holds one
            // session at a time.
            if (OnvifBackChannelStarted)
            {
                await StopOnvifBackChannel();
            }

            _target = target;
            _client = new Pelco.Media.RTSP.Client.RtspClient(_target.EndpointUri, _target.ToPelcoMediaCredentials());

            RtspRequest request = new RtspRequest.Builder()
                .Uri(_target.EndpointUri)
                .Method(RtspRequest.RtspMethod.DESCRIBE)
                .AddHeader(RtspHeaders.Names.ACCEPT, Const.Sdp)
                .AddHeader(Const.Require, Const.OnvifBackchannel)
                .Build();

            RtspResponse response = await this.Send(request);

            // A failed send returns null, and null?.ResponseStatus is not Ok, so failures end here
            // too.
            if (response?.ResponseStatus != RtspResponse.Status.Ok)
            {
                _client.Dispose();
                return success;
            }

            var controlAttribute = string.Empty;

            var sendOnlyMediaDescriptor = response.GetBodyAsSdp().MediaDescriptions
                .FirstOrDefault(md => md.Attributes.FirstOrDefault(a => a.Name == Const.SendOnly) != null);

            if (sendOnlyMediaDescriptor != null)
            {
                // The send-only media must carry a control attribute; First throws otherwise.
                controlAttribute = sendOnlyMediaDescriptor.Attributes.First(a => a.Name == Const.Control).Value;

                // A value without Const.Rtsp is concatenated directly onto the Content-Base
                // header, so that header must be present and end where the relative part begins.
                if (!controlAttribute.Contains(Const.Rtsp))
                {
                    // This is a relative URI, just tack it onto the RTSP URI
                    controlAttribute = response.Headers.First(h => h.Key == RtspHeaders.Names.CONTENT_BASE).Value + controlAttribute;
                }
            }
            else
            {
                _client.Dispose();
                return success;
            }

            // SETUP goes to the back-channel track's control URI, not the endpoint URI, and asks
            // for RTP unicast transport.
            request = new RtspRequest.Builder()
                .Uri(new Uri(controlAttribute))
                .Method(RtspRequest.RtspMethod.SETUP)
                .AddHeader(Const.Require, Const.OnvifBackchannel)
                .AddHeader(RtspHeaders.Names.TRANSPORT, Const.RtpUnicast)
                .Build();

            response = await this.Send(request);

            if (response?.ResponseStatus != RtspResponse.Status.Ok)
            {
                _client.Dispose();
                return success;
            }

            // The session id from SETUP must accompany PLAY, GET_PARAMETER and TEARDOWN.
            _sessionId = response.Session.ID;
            // Only the server RTP port is kept from SETUP; the device address is taken from the
            // PLAY response.
            var rtpPort = response.Transport.ServerPorts.RtpPort;

            request = new RtspRequest.Builder()
                .Uri(_target.EndpointUri)
                .Method(RtspRequest.RtspMethod.PLAY)
                .AddHeader(Const.Require, Const.OnvifBackchannel)
                .AddHeader(RtspHeaders.Names.SESSION, _sessionId)
                .Build();

            response = await this.Send(request);

            if (response?.ResponseStatus != RtspResponse.Status.Ok)
            {
                _client.Dispose();
                return success;
            }

            // Audio is sent to the address that answered PLAY, combined with the RTP port from
            // SETUP.
            _backChannelSession = new BackchannelSession(new IPEndPoint(response.RemoteEndpoint.Address, rtpPort));
            _backChannelSession.Start();
            _keepAliveTimer.Enable(true);
            success = true;
            return success;
        }

        public async Task StopOnvifBackChannel()
        {
            // Returns when nothing was started, which also keeps the null _target and _sessionId
            // from being read.
            if (!OnvifBackChannelStarted) return;

            var request = new RtspRequest.Builder()
                            .Uri(_target.EndpointUri)
                            .Method(RtspRequest.RtspMethod.TEARDOWN)
                            .AddHeader(Const.Require, Const.OnvifBackchannel)
                            .AddHeader(RtspHeaders.Names.SESSION, _sessionId)
                            .Build();

            // The TEARDOWN reply is ignored, so local teardown runs even if the device does not
            // answer.
            await this.Send(request);

            _keepAliveTimer.Enable(false);
            _backChannelSession.Stop();
            _client.Dispose();
            _backChannelSession = null;
            _client = null;
            _target = null;
            _sessionId = null;
        }

        /// <summary>
        /// Runs the blocking client send on the thread pool; any exception is logged and turned
        /// into a null response, which every caller treats as failure.
        /// </summary>
        private async Task<RtspResponse> Send(RtspRequest request)
        {
            RtspResponse response = null;

            try
            {
                response = await Task.Run(() => _client.Send(request));
            }
            catch (Exception error)
            {
                Log.Error(error, "Threw while sending an RTSP request");
            }

            return response;
        }

        /// <summary>
        /// A GET_PARAMETER carrying the session id serves as the RTSP keep-alive while the channel
        /// is open.
        /// </summary>
        private async Task KeepAliveTimer_Elapsed()
        {
            var request = new RtspRequest.Builder()
                            .Uri(_target.EndpointUri)
                            .Method(RtspRequest.RtspMethod.GET_PARAMETER)
                            .AddHeader(Const.Require, Const.OnvifBackchannel)
                            .AddHeader(RtspHeaders.Names.SESSION, _sessionId)
                            .Build();

            await this.Send(request);
        }

        /// <summary>
        /// Guarded by _disposedValue so repeated calls do nothing; unlike StopOnvifBackChannel it
        /// sends no TEARDOWN before releasing the session and client.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _keepAliveTimer.Enable(false);
                    _keepAliveTimer.Dispose();
                    _backChannelSession?.Stop();
                    _client?.Dispose();
                    _keepAliveTimer = null;
                    _backChannelSession = null;
                    _client = null;
                    _target = null;
                    _sessionId = null;
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
