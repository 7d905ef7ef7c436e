/*
 * Publishes the playing audio over RTSP. Start builds one RequestHandler and maps two paths to it,
 * creates the library RTSP server on the configured port, and initialises the handler before the
 * server starts. It then builds the advertised EndPoint URI from a local IPv4 address.
 * RequestHandler answers SETUP only while the audio service is playing, and only for UDP with
 * client ports. It registers an RtspSession aimed at the requesting host. CreateSDP offers a
 * single PCMU audio track. Stop closes the handler and the server and clears EndPoint.
 */
using AudioOutputPlugin.Extensions;
using AudioOutputPlugin.Services.AudioService;
using AudioOutputPlugin.Services.AudioService.Audio.Types;
using AudioOutputPlugin.Types;
using NLog;
using Pelco.Media.Common;
using Pelco.Media.RTSP;
using Pelco.Media.RTSP.SDP;
using Pelco.Media.RTSP.Server;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ConnectionInfo = Pelco.Media.RTSP.SDP.ConnectionInfo;
using TransportType = Pelco.Media.RTSP.TransportType;

namespace AudioOutputPlugin.Services.Rtsp.Server
{
    class RtspServer : IRtspServer
    {
        /// <summary>
        /// Both are created in Start and stay null until then, which is why Stop uses
        /// null-conditional calls.
        /// </summary>
        private Pelco.Media.RTSP.Server.RtspServer _server;
        private RequestHandler _handler;
        private IAudioService _audioSvc;
        
        public Uri EndPoint { get; private set; }
        
        public RtspServer(IAudioService audioSvc) {
            _audioSvc = audioSvc;
        }

        public Task Start() {
            // The port comes from Utilities.I and is used both to bind the server and to build
            // EndPoint, so the two always agree.
            int port = Utilities.I.RtspPort();

            _handler = new RequestHandler(_audioSvc);

            DefaultRequestDispatcher dispatcher = new DefaultRequestDispatcher();
            // Both paths go to the same handler: the base URL and the "/stream/audio" path that
            // the SDP control value "audio" points to under "/stream".
            dispatcher.RegisterHandler("/stream", _handler);
            dispatcher.RegisterHandler("/stream/audio", _handler);

            //  Create Server and start accepting requests
            _server = new Pelco.Media.RTSP.Server.RtspServer(port, dispatcher);

            // Init runs before Start, so the handler is set up before the server begins accepting
            // requests.
            _handler.Init();
            _server.Start();

            string myIp = IpV4Address();

            // When the lookup finds no usable address, the host part becomes the literal text
            // NotFound, so a URI is still built.
            if(!myIp.IsValid()) {
                myIp = "NotFound";
            }

            EndPoint = new Uri($"rtsp://{myIp}:{port}/stream");

            return Task.CompletedTask;
        }

        public Task Stop() {
            Log.Info("Stopping Rtsp Server");

            _handler?.Close();
            _server?.Stop();
            // A null EndPoint marks the server as not running; Stop is harmless when Start was
            // never called.
            EndPoint = null;

            Log.Info("Stopped Rtsp Server");

            return Task.CompletedTask;
        }
        private string IpV4Address() {
            string ip = String.Empty;
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

            foreach (IPAddress address in host.AddressList) {
                if (address.AddressFamily == AddressFamily.InterNetwork) {
                    if (Utilities.I.SettingsModel.ManualNetworkEnabled) {
                        if (!address.ToString().Contains(Utilities.I.SettingsModel.ManualNetwork)) {
                            continue;
                        }
                    }

                    ip = address.ToString();

                    break;
                }
            }

            return ip;
        }

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    }

    class RequestHandler : DefaultRequestHandler
    {
        /// <summary>
        /// Used both as the SDP format number and in the rtpmap attribute, so the two stay
        /// consistent.
        /// </summary>
        private const int PcmuPayloadType = 0;
        private IAudioService _audioSvc;

        public RequestHandler(IAudioService audioSvc) {
            _audioSvc = audioSvc;
        }

        /// <summary>
        /// Checks run in this order: not playing (404), no Transport header (400), non-UDP
        /// (unsupported transport), then missing client ports (400). Success registers a session
        /// and returns 200 with Transport and Session headers.
        /// </summary>
        public override RtspResponse SetUp(RtspRequest request) {
            RtspResponse.Builder response = RtspResponse.CreateBuilder();

            if (!_audioSvc.IsPlaying) {
                return response.Status(RtspResponse.Status.NotFound).Build();
            }

            TransportHeader tport = request.Transport;
            if (tport == null) {
                return response.Status(RtspResponse.Status.BadRequest).Build();
            }
            if (tport.Type != TransportType.UDP) {
                return response.Status(RtspResponse.Status.UnsupportedTransport).Build();
            }

            if (tport.ClientPorts == null || !tport.ClientPorts.IsSet) {
                return response.Status(RtspResponse.Status.BadRequest).Build();
            }

            // Only the RTP port is used; the client's RTCP port plays no part in the session
            // endpoint.
            int clientRtpPort = tport.ClientPorts.RtpPort;

            //  Media is only ever sent back to the host that requested it
            IPAddress destAddr = request.RemoteEndpoint.Address;

            RtspSession session = new RtspSession(new IPEndPoint(destAddr, clientRtpPort));

            // _sessionManager is inherited from DefaultRequestHandler; a refused registration
            // becomes a 500 with a plain-text body.
            if (!_sessionManager.RegisterSession(session)) {
                return response.Status(RtspResponse.Status.InternalServerError).
                    AddHeader(RtspHeaders.Names.CONTENT_TYPE, "text/plain").
                    Body("Unable to register Rtsp session with system").
                    Build();
            }

            // The Session header carries the new session id and the library's standard session
            // timeout.
            Session sessionHeader = Session.FromParts(session.Id, RtspSessionBase.RTSP_SESSION_TIMEOUT);

            //  Strip out the ssrc from the response headers
            tport = TransportHeader.CreateBuilder().Type(TransportType.UDP).ClientPorts(tport.ClientPorts).Build();

            return response.Status(RtspResponse.Status.Ok)
                    .AddHeader(RtspHeaders.Names.TRANSPORT, tport.ToString())
                    .AddHeader(RtspHeaders.Names.SESSION, sessionHeader.ToString())
                    .Build();
        }

        /// <summary>
        /// The offer is fixed: one audio track, payload 0 at 8000 Hz, with port 0 in the media
        /// line. The format string yields "0 &lt;subtype&gt;/8000".
        /// </summary>
        protected override SessionDescription CreateSDP(RtspRequest request) {
            // IETF RFC 5391 states PCMU should use a "payload type of 0 and a sampling rate of 8000 Hz".
            // These must be used in the SDP offer regardless of given capabilities
            MimeType mediaFormat = MimeType.PCMU_AUDIO;

            SessionDescription desc = new SessionDescription();
            desc.SessionInformation = "Pelco AudioOutput Session";

            MediaDescription audio = MediaDescription.CreateBuilder()
                .MediaType(MediaType.Audio)
                .Port(0)
                .Protocol(TransportProtocol.RTP_AVP)
                .AddFormat(PcmuPayloadType)
                .AddAttribute(new Pelco.Media.RTSP.SDP.Attribute(AttributeConstants.CONTROL, "audio"))
                .AddAttribute(new Pelco.Media.RTSP.SDP.Attribute(AttributeConstants.RTP_MAP,
                        string.Format("{0} {1}/8000", PcmuPayloadType, mediaFormat.Subtype)))
                .Build();

            audio.Connection = ConnectionInfo.CreateBuilder()
                .NetType(NetworkType.Internet)
                .AddrType(AddressType.IP4)
                .Address("0.0.0.0")
                .Build();

            desc.MediaDescriptions.Add(audio);

            return desc;
        }
    }

    /// <summary>
    /// An AudioClient aimed at the client's RTP endpoint; it adds no behaviour of its own.
    /// </summary>
    class RtspSession : AudioClient
    {
        public RtspSession(IPEndPoint target) : base(target) {
        }
    }
}
