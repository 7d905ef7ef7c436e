// Stand-in for the Pelco.Media library: RTSP server, request dispatching/handling and sessions.
using Pelco.Media.RTSP.SDP;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Method = Pelco.Media.RTSP.RtspRequest.RtspMethod;
using Names = Pelco.Media.RTSP.RtspHeaders.Names;
using Status = Pelco.Media.RTSP.RtspResponse.Status;

namespace Pelco.Media.RTSP.Server
{
    public abstract class RtspSessionBase
    {
        public const int RTSP_SESSION_TIMEOUT = 60;

        protected RtspSessionBase()
        {
            Id = Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public string Id { get; }

        public abstract void Start();

        public abstract void Stop();
    }

    public class RtspSessionManager
    {
        private readonly ConcurrentDictionary<string, RtspSessionBase> _sessions = new ConcurrentDictionary<string, RtspSessionBase>();

        public bool RegisterSession(RtspSessionBase session) => _sessions.TryAdd(session.Id, session);

        public RtspSessionBase GetSession(string id) => id != null && _sessions.TryGetValue(id, out var session) ? session : null;

        public RtspSessionBase RemoveSession(string id) => id != null && _sessions.TryRemove(id, out var session) ? session : null;

        public void Clear()
        {
            foreach (string id in _sessions.Keys)
                RemoveSession(id)?.Stop();
        }
    }

    public interface IRequestDispatcher
    {
        RtspResponse Dispatch(RtspRequest request);
    }

    public interface IRequestHandler
    {
        RtspResponse Handle(RtspRequest request);
    }

    public class DefaultRequestDispatcher : IRequestDispatcher
    {
        private readonly ConcurrentDictionary<string, IRequestHandler> _handlers = new ConcurrentDictionary<string, IRequestHandler>();

        public void RegisterHandler(string path, IRequestHandler handler)
        {
            _handlers[path.TrimEnd('/')] = handler;
        }

        public RtspResponse Dispatch(RtspRequest request)
        {
            return _handlers.TryGetValue(request.URI.AbsolutePath.TrimEnd('/'), out var handler)
                ? handler.Handle(request)
                : RtspResponse.CreateBuilder().Status(Status.NotFound).Build();
        }
    }

    public class DefaultRequestHandler : IRequestHandler
    {
        protected RtspSessionManager _sessionManager;

        public DefaultRequestHandler()
        {
            _sessionManager = new RtspSessionManager();
        }

        public virtual void Init()
        {
        }

        public virtual void Close()
        {
            _sessionManager.Clear();
        }

        public RtspResponse Handle(RtspRequest request)
        {
            var ok = RtspResponse.CreateBuilder();
            var missing = RtspResponse.CreateBuilder().Status(Status.SessionNotFound).Build();
            string id = request.Session?.ID;
            var session = request.Method == Method.TEARDOWN ? _sessionManager.RemoveSession(id) : _sessionManager.GetSession(id);
            switch (request.Method)
            {
                case Method.OPTIONS:
                    return ok.AddHeader("Public", "OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN, GET_PARAMETER").Build();
                case Method.DESCRIBE:
                    return ok.AddHeader(Names.CONTENT_TYPE, "application/sdp")
                        .AddHeader(Names.CONTENT_BASE, request.URI.AbsoluteUri.TrimEnd('/') + "/")
                        .Body(CreateSDP(request).ToString())
                        .Build();
                case Method.SETUP:
                    return SetUp(request);
                case Method.PLAY:
                    session?.Start();
                    return session == null ? missing : ok.AddHeader(Names.SESSION, Session.FromParts(id, RtspSessionBase.RTSP_SESSION_TIMEOUT).ToString()).Build();
                case Method.TEARDOWN:
                    session?.Stop();
                    return session == null ? missing : ok.Build();
                case Method.GET_PARAMETER:
                    return id != null && session == null ? missing : ok.Build();
            }
            return ok.Status(Status.NotImplemented).Build();
        }

        public virtual RtspResponse SetUp(RtspRequest request) => RtspResponse.CreateBuilder().Status(Status.NotImplemented).Build();

        protected virtual SessionDescription CreateSDP(RtspRequest request) => new SessionDescription();
    }

    public class RtspServer
    {
        private readonly int _port;
        private readonly IRequestDispatcher _dispatcher;
        private readonly ConcurrentDictionary<TcpClient, bool> _connections = new ConcurrentDictionary<TcpClient, bool>();
        private TcpListener _listener;

        public RtspServer(int port, IRequestDispatcher dispatcher)
        {
            _port = port;
            _dispatcher = dispatcher;
        }

        public void Start()
        {
            var listener = new TcpListener(IPAddress.Any, _port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            _listener = listener;
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener?.Stop();
            _listener = null;
            foreach (var connection in _connections.Keys)
                connection.Close();
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    _connections[client] = true;
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var remote = (IPEndPoint)client.Client.RemoteEndPoint;
                var request = new RtspRequest { RemoteEndpoint = remote };
                string line;
                while ((line = RtspWire.Read(stream, request.Headers, out _)) != null)
                {
                    var response = Respond(request, line.Split(' '));
                    string cseq = RtspWire.Get(request.Headers, Names.CSEQ);
                    if (cseq != null)
                        response.Headers[Names.CSEQ] = cseq;
                    var status = response.ResponseStatus;
                    string reason = status == Status.Ok ? "OK" : Regex.Replace(status.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
                    RtspWire.Write(stream, "RTSP/1.0 " + (int)status + " " + reason, response.Headers, response.Body);
                    request = new RtspRequest { RemoteEndpoint = remote };
                }
            }
            catch (Exception)
            {
                // The connection failed or was closed by Stop.
            }
            _connections.TryRemove(client, out _);
            client.Close();
        }

        private RtspResponse Respond(RtspRequest request, string[] parts)
        {
            var response = RtspResponse.CreateBuilder();
            if (parts.Length < 3 || !Uri.TryCreate(parts[1], UriKind.Absolute, out var uri))
                return response.Status(Status.BadRequest).Build();
            if (!Enum.TryParse(parts[0], out Method method))
                return response.Status(Status.NotImplemented).Build();
            request.URI = uri;
            request.Method = method;
            try
            {
                return _dispatcher.Dispatch(request) ?? response.Status(Status.InternalServerError).Build();
            }
            catch (Exception)
            {
                return response.Status(Status.InternalServerError).Build();
            }
        }
    }
}
