// Stand-in for the Pelco.Media library: RTSP requests, responses, header values and wire format.
using Pelco.Media.RTSP.SDP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelco.Media.RTSP
{
    public static class RtspHeaders
    {
        public static class Names
        {
            public const string ACCEPT = "Accept";
            public const string AUTHORIZATION = "Authorization";
            public const string CONTENT_BASE = "Content-Base";
            public const string CONTENT_LENGTH = "Content-Length";
            public const string CONTENT_TYPE = "Content-Type";
            public const string CSEQ = "CSeq";
            public const string SESSION = "Session";
            public const string TRANSPORT = "Transport";
            public const string WWW_AUTHENTICATE = "WWW-Authenticate";
        }
    }

    public class RtspRequest
    {
        public enum RtspMethod { OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN, GET_PARAMETER }

        public RtspMethod Method { get; set; }
        public Uri URI { get; set; }
        public Dictionary<string, string> Headers { get; } = RtspWire.NewHeaders();
        public TransportHeader Transport => TransportHeader.Parse(RtspWire.Get(Headers, RtspHeaders.Names.TRANSPORT));
        public Session Session => Session.Parse(RtspWire.Get(Headers, RtspHeaders.Names.SESSION));
        public IPEndPoint RemoteEndpoint { get; set; }

        public class Builder
        {
            private readonly RtspRequest _request = new RtspRequest();

            public Builder Uri(Uri uri) => this.Then(() => _request.URI = uri);

            public Builder Method(RtspMethod method) => this.Then(() => _request.Method = method);

            public Builder AddHeader(string name, string value) => this.Then(() => _request.Headers[name] = value);

            public RtspRequest Build() => _request;
        }
    }

    public class RtspResponse
    {
        public enum Status
        {
            Ok = 200, BadRequest = 400, Unauthorized = 401, NotFound = 404, SessionNotFound = 454,
            UnsupportedTransport = 461, InternalServerError = 500, NotImplemented = 501
        }

        public Status ResponseStatus { get; internal set; } = Status.Ok;
        public Dictionary<string, string> Headers { get; } = RtspWire.NewHeaders();
        public string Body { get; set; }
        public Session Session => Session.Parse(RtspWire.Get(Headers, RtspHeaders.Names.SESSION));
        public TransportHeader Transport => TransportHeader.Parse(RtspWire.Get(Headers, RtspHeaders.Names.TRANSPORT));
        public IPEndPoint RemoteEndpoint { get; set; }

        public SessionDescription GetBodyAsSdp() => SessionDescription.Parse(Body ?? string.Empty);

        public static Builder CreateBuilder() => new Builder();

        public class Builder
        {
            private readonly RtspResponse _response = new RtspResponse();

            public Builder Status(Status status) => this.Then(() => _response.ResponseStatus = status);

            public Builder AddHeader(string name, string value) => this.Then(() => _response.Headers[name] = value);

            public Builder Body(string body) => this.Then(() => _response.Body = body);

            public RtspResponse Build() => _response;
        }
    }

    public enum TransportType { UDP, TCP }

    public class PortPair
    {
        public PortPair(int rtpPort, int rtcpPort)
        {
            RtpPort = rtpPort;
            RtcpPort = rtcpPort;
        }

        public int RtpPort { get; set; }
        public int RtcpPort { get; set; }
        public bool IsSet => RtpPort > 0 && RtcpPort > 0;

        internal static PortPair Parse(string text, string name)
        {
            var match = Regex.Match(text, name + @"\s*=\s*(\d+)(?:-(\d+))?", RegexOptions.IgnoreCase);
            if (!match.Success)
                return null;
            int rtp = int.Parse(match.Groups[1].Value);
            return new PortPair(rtp, match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : rtp + 1);
        }

        public override string ToString() => RtpPort + "-" + RtcpPort;
    }

    public class TransportHeader
    {
        public TransportType Type { get; set; }
        public PortPair ClientPorts { get; set; }
        public PortPair ServerPorts { get; set; }

        public static TransportHeader Parse(string text)
        {
            if (text == null)
                return null;
            text = text.Split(',')[0];
            return new TransportHeader
            {
                Type = text.Split(';')[0].Trim().ToUpperInvariant().EndsWith("/TCP") ? TransportType.TCP : TransportType.UDP,
                ClientPorts = PortPair.Parse(text, "client_port"),
                ServerPorts = PortPair.Parse(text, "server_port")
            };
        }

        public override string ToString() => (Type == TransportType.TCP ? "RTP/AVP/TCP;unicast" : "RTP/AVP;unicast")
            + (ClientPorts?.IsSet == true ? ";client_port=" + ClientPorts : "") + (ServerPorts?.IsSet == true ? ";server_port=" + ServerPorts : "");

        public static Builder CreateBuilder() => new Builder();

        public class Builder
        {
            private readonly TransportHeader _header = new TransportHeader();

            public Builder Type(TransportType type) => this.Then(() => _header.Type = type);

            public Builder ClientPorts(PortPair ports) => this.Then(() => _header.ClientPorts = ports);

            public Builder ServerPorts(PortPair ports) => this.Then(() => _header.ServerPorts = ports);

            public TransportHeader Build() => _header;
        }
    }

    public class Session
    {
        public string ID { get; set; }
        public int Timeout { get; set; }

        public static Session FromParts(string id, int timeout) => new Session { ID = id, Timeout = timeout };

        public static Session Parse(string text)
        {
            if (text == null)
                return null;
            var match = Regex.Match(text, @"timeout\s*=\s*(\d+)", RegexOptions.IgnoreCase);
            return FromParts(text.Split(';')[0].Trim(), match.Success ? int.Parse(match.Groups[1].Value) : 0);
        }

        public override string ToString() => Timeout > 0 ? ID + ";timeout=" + Timeout : ID;
    }

    internal static class RtspWire
    {
        internal static T Then<T>(this T builder, Action set)
        {
            set();
            return builder;
        }

        internal static Dictionary<string, string> NewHeaders() => new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal static string Get(Dictionary<string, string> headers, string name) => headers.TryGetValue(name, out var value) ? value : null;

        internal static void Write(Stream stream, string startLine, Dictionary<string, string> headers, string body)
        {
            if (!string.IsNullOrEmpty(body))
                headers[RtspHeaders.Names.CONTENT_LENGTH] = Encoding.UTF8.GetByteCount(body).ToString();
            var text = new StringBuilder(startLine + "\r\n");
            foreach (var header in headers)
                text.Append(header.Key + ": " + header.Value + "\r\n");
            byte[] message = Encoding.UTF8.GetBytes(text.Append("\r\n" + body).ToString());
            stream.Write(message, 0, message.Length);
        }

        // Reads one message into headers; returns its start line, or null at end of stream.
        internal static string Read(Stream stream, Dictionary<string, string> headers, out string body)
        {
            body = null;
            string start, line;
            while ((start = ReadLine(stream)) == string.Empty)
            {
            }
            while (start != null && (line = ReadLine(stream)) != string.Empty)
            {
                if (line == null)
                    throw new EndOfStreamException();
                int colon = line.IndexOf(':');
                if (colon > 0)
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            int read = 0, n;
            if (start == null || !int.TryParse(Get(headers, RtspHeaders.Names.CONTENT_LENGTH), out var length))
                return start;
            var data = new byte[length];
            for (; read < length; read += n)
            {
                if ((n = stream.Read(data, read, length - read)) <= 0)
                    throw new EndOfStreamException();
            }
            body = Encoding.UTF8.GetString(data);
            return start;
        }

        private static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0)
                    return null;
                if (b != '\r')
                    bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }
}
