// Stand-in for a network camera: Basic-auth HTTP API (audio output, ONVIF device service),
// an RTSP audio back channel and one UDP port counting the RTP audio that arrives.
using Pelco.Media.RTSP;
using Pelco.Media.RTSP.Client;
using Pelco.Media.RTSP.SDP;
using Pelco.Media.RTSP.Server;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using static Pelco.Media.RTSP.RtspHeaders.Names;
using Method = Pelco.Media.RTSP.RtspRequest.RtspMethod;

namespace Camera
{
    public class NetworkCamera : IDisposable
    {
        private const string Challenge = "Basic realm=\"camera\"";
        private readonly string _ip;
        private readonly int _rtspPort;
        private readonly int _udpPort;
        private readonly string _ports;
        private readonly string _auth;
        private readonly bool _takesAudio;
        private HttpListener _http;
        private RtspServer _server;
        private UdpClient _udp;
        private RtspClient _pull;
        private RtspRequest _teardown;
        private long _audioBytes;
        private int _keepAlives;
        private int _teardowns;

        public NetworkCamera(string ip, int rtspPort, string user, string password, bool takesAudio = true)
        {
            _ip = ip;
            _rtspPort = rtspPort;
            _udpPort = rtspPort + 2;
            _ports = _udpPort + "-" + (_udpPort + 1);
            _auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            _takesAudio = takesAudio;
        }

        public long AudioBytes => Interlocked.Read(ref _audioBytes);
        public int KeepAlives => _keepAlives;
        public int Teardowns => _teardowns;

        public void Start()
        {
            var udp = _udp = new UdpClient(new IPEndPoint(IPAddress.Any, _udpPort));
            Run(() =>
            {
                IPEndPoint from = null;
                Interlocked.Add(ref _audioBytes, udp.Receive(ref from).Length - 12);
            });
            _server = new RtspServer(_rtspPort, new BackChannel(this));
            _server.Start();
            var http = _http = new HttpListener();
            http.Prefixes.Add("http://" + _ip + ":80/");
            http.Start();
            Run(() =>
            {
                var context = http.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context.Request, context.Response));
            });
        }

        public void Dispose()
        {
            _http?.Close();
            _server?.Stop();
            _udp?.Close();
            _pull?.Dispose();
        }

        // Repeats step on a background thread until it throws (Dispose closed its socket).
        private static void Run(Action step)
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                        step();
                }
                catch
                {
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(HttpListenerRequest request, HttpListenerResponse response)
        {
            string method = request.HttpMethod, path = request.Url.AbsolutePath, body = null;
            bool audio = path == "/audio/output", onvif = path == "/onvif/device_service";
            int status = 200;
            try
            {
                string input = new StreamReader(request.InputStream).ReadToEnd();
                if (request.Headers["Authorization"] != _auth)
                {
                    status = 401;
                    response.AddHeader("WWW-Authenticate", Challenge);
                }
                else if (audio && method == "GET")
                    body = _takesAudio ? "true" : "false";
                else if (audio && method == "PUT")
                    status = !_takesAudio ? 404 : Pull(new Uri(input.Trim())) ? 200 : 502;
                else if (audio && method == "DELETE")
                    StopPull();
                else if (onvif && method == "POST" && (body = Soap(input)) != null)
                    response.ContentType = "application/soap+xml; charset=utf-8";
                else
                    status = onvif ? 400 : 404;
            }
            catch
            {
                status = 500;
            }
            response.StatusCode = status;
            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }

        private string Soap(string input)
        {
            string inner = input.Contains("GetProfiles")
                ? "<trt:GetProfilesResponse><trt:Profiles token=\"profile_1\" fixed=\"true\"><tt:Name>main</tt:Name></trt:Profiles></trt:GetProfilesResponse>"
                : input.Contains("GetStreamUri")
                    ? "<trt:GetStreamUriResponse><trt:MediaUri><tt:Uri>rtsp://" + _ip + ":" + _rtspPort + "/onvif</tt:Uri></trt:MediaUri></trt:GetStreamUriResponse>"
                    : null;
            return inner == null ? null : "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\""
                + " xmlns:trt=\"http://www.onvif.org/ver10/media/wsdl\" xmlns:tt=\"http://www.onvif.org/ver10/schema\"><s:Body>" + inner + "</s:Body></s:Envelope>";
        }

        private bool Pull(Uri uri)
        {
            lock (this)
            {
                StopPull();
                var client = new RtspClient(uri, null);
                try
                {
                    var describe = client.Send(Request(Method.DESCRIBE, uri, ACCEPT, "application/sdp"));
                    string control = describe.GetBodyAsSdp().MediaDescriptions[0].Attributes.First(a => a.Name == "control").Value, root;
                    var target = new Uri(describe.Headers.TryGetValue(CONTENT_BASE, out root) ? new Uri(root) : uri, control);
                    var setup = client.Send(Request(Method.SETUP, target, TRANSPORT, "RTP/AVP;unicast;client_port=" + _ports));
                    var play = client.Send(Request(Method.PLAY, uri, SESSION, setup.Session.ID));
                    if (new[] { describe, setup, play }.Any(r => r.ResponseStatus != RtspResponse.Status.Ok))
                        throw new IOException("The stream source refused the pull");
                    _teardown = Request(Method.TEARDOWN, uri, SESSION, setup.Session.ID);
                    _pull = client;
                    return true;
                }
                catch
                {
                    client.Dispose();
                    return false;
                }
            }
        }

        private void StopPull()
        {
            lock (this)
            {
                if (_pull == null)
                    return;
                Interlocked.Increment(ref _teardowns);
                try
                {
                    _pull.Send(_teardown);
                }
                catch
                {
                }
                _pull.Dispose();
                _pull = null;
            }
        }

        private static RtspRequest Request(Method method, Uri uri, string header, string value)
        {
            return new RtspRequest.Builder().Method(method).Uri(uri).AddHeader(header, value).Build();
        }

        // Dispatcher (credentials, counters) in front of a default one, and the handler behind it.
        private class BackChannel : DefaultRequestHandler, IRequestDispatcher
        {
            private readonly NetworkCamera _camera;
            private readonly DefaultRequestDispatcher _inner = new DefaultRequestDispatcher();

            public BackChannel(NetworkCamera camera)
            {
                _camera = camera;
                _inner.RegisterHandler("/onvif", this);
                _inner.RegisterHandler("/onvif/backchannel", this);
            }

            public RtspResponse Dispatch(RtspRequest request)
            {
                string auth;
                if (!request.Headers.TryGetValue(AUTHORIZATION, out auth) || auth != _camera._auth)
                    return RtspResponse.CreateBuilder().Status(RtspResponse.Status.Unauthorized).AddHeader(WWW_AUTHENTICATE, Challenge).Build();
                if (request.Method == Method.GET_PARAMETER)
                    Interlocked.Increment(ref _camera._keepAlives);
                if (request.Method == Method.TEARDOWN)
                    Interlocked.Increment(ref _camera._teardowns);
                return _inner.Dispatch(request);
            }

            public override RtspResponse SetUp(RtspRequest request)
            {
                var session = new BackChannelSession();
                _sessionManager.RegisterSession(session);
                var ports = request.Transport?.ClientPorts;
                return RtspResponse.CreateBuilder()
                    .AddHeader(TRANSPORT, "RTP/AVP;unicast;" + (ports != null ? "client_port=" + ports + ";" : "") + "server_port=" + _camera._ports)
                    .AddHeader(SESSION, session.Id + ";timeout=" + RtspSessionBase.RTSP_SESSION_TIMEOUT).Build();
            }

            protected override SessionDescription CreateSDP(RtspRequest request)
            {
                return SessionDescription.Parse(_camera._takesAudio
                    ? "m=audio 0 RTP/AVP 0\na=control:backchannel\na=rtpmap:0 PCMU/8000\na=sendonly"
                    : "m=video 0 RTP/AVP 26\na=recvonly\na=control:video");
            }
        }

        private class BackChannelSession : RtspSessionBase
        {
            public bool Playing;

            public override void Start() => Playing = true;

            public override void Stop() => Playing = false;
        }
    }
}
