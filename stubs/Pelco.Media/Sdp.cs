// Stand-in for the Pelco.Media library: SDP session descriptions, written and parsed as text.
using System;
using System.Collections.Generic;
using System.Text;

namespace Pelco.Media.RTSP.SDP
{
    public enum MediaType { Audio, Video, Application }

    public enum TransportProtocol { RTP_AVP }

    public enum NetworkType { Internet }

    public enum AddressType { IP4, IP6 }

    public static class AttributeConstants
    {
        public const string CONTROL = "control";
        public const string RTP_MAP = "rtpmap";
        public const string SEND_ONLY = "sendonly";
    }

    public class Attribute
    {
        public Attribute(string name, string value = null)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }

        public override string ToString() => Value == null ? "a=" + Name : "a=" + Name + ":" + Value;
    }

    public class ConnectionInfo
    {
        public NetworkType NetType { get; set; }
        public AddressType AddrType { get; set; }
        public string Address { get; set; }

        public override string ToString() => "IN " + AddrType + " " + Address;

        public static Builder CreateBuilder() => new Builder();

        public class Builder
        {
            private readonly ConnectionInfo _info = new ConnectionInfo();

            public Builder NetType(NetworkType type) => this.Then(() => _info.NetType = type);

            public Builder AddrType(AddressType type) => this.Then(() => _info.AddrType = type);

            public Builder Address(string address) => this.Then(() => _info.Address = address);

            public ConnectionInfo Build() => _info;
        }
    }

    public class MediaDescription
    {
        public MediaType Media { get; set; }
        public int Port { get; set; }
        public TransportProtocol Protocol { get; set; }
        public List<int> Formats { get; } = new List<int>();
        public List<Attribute> Attributes { get; } = new List<Attribute>();
        public ConnectionInfo Connection { get; set; }

        public override string ToString() => "m=" + Media.ToString().ToLowerInvariant() + " " + Port + " RTP/AVP " + string.Join(" ", Formats);

        public static Builder CreateBuilder() => new Builder();

        public class Builder
        {
            private readonly MediaDescription _media = new MediaDescription();

            public Builder MediaType(MediaType type) => this.Then(() => _media.Media = type);

            public Builder Port(int port) => this.Then(() => _media.Port = port);

            public Builder Protocol(TransportProtocol protocol) => this.Then(() => _media.Protocol = protocol);

            public Builder AddFormat(int format) => this.Then(() => _media.Formats.Add(format));

            public Builder AddAttribute(Attribute attribute) => this.Then(() => _media.Attributes.Add(attribute));

            public MediaDescription Build() => _media;
        }
    }

    public class SessionDescription
    {
        public string SessionInformation { get; set; }
        public List<MediaDescription> MediaDescriptions { get; } = new List<MediaDescription>();

        public override string ToString()
        {
            var text = new StringBuilder("v=0\r\no=- 0 0 IN IP4 0.0.0.0\r\ns=-\r\n");
            if (SessionInformation != null)
                text.Append("i=" + SessionInformation + "\r\n");
            text.Append("t=0 0\r\n");
            foreach (var media in MediaDescriptions)
            {
                text.Append(media + "\r\n");
                if (media.Connection != null)
                    text.Append("c=" + media.Connection + "\r\n");
                media.Attributes.ForEach(a => text.Append(a + "\r\n"));
            }
            return text.ToString();
        }

        // Lines of a media section with an unknown media type are dropped with it.
        public static SessionDescription Parse(string text)
        {
            var sdp = new SessionDescription();
            MediaDescription media = null;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim(), value = line.Length > 1 && line[1] == '=' ? line.Substring(2) : string.Empty;
                string[] parts = value.Split(' ');
                int colon = value.IndexOf(':');
                if (line.StartsWith("i="))
                    sdp.SessionInformation = value;
                else if (line.StartsWith("m="))
                {
                    media = new MediaDescription();
                    if (Enum.TryParse(parts[0], true, out MediaType type))
                        sdp.MediaDescriptions.Add(media);
                    media.Media = type;
                    int.TryParse(parts.Length > 1 ? parts[1].Split('/')[0] : null, out int port);
                    media.Port = port;
                    for (int i = 3; i < parts.Length; i++)
                    {
                        if (int.TryParse(parts[i], out int format))
                            media.Formats.Add(format);
                    }
                }
                else if (line.StartsWith("c=") && media != null && parts.Length > 2 && Enum.TryParse(parts[1], true, out AddressType addrType))
                    media.Connection = new ConnectionInfo { NetType = NetworkType.Internet, AddrType = addrType, Address = parts[2] };
                else if (line.StartsWith("a=") && media != null)
                    media.Attributes.Add(colon < 0 ? new Attribute(value) : new Attribute(value.Substring(0, colon), value.Substring(colon + 1)));
            }
            return sdp;
        }
    }
}
