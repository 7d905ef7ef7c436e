// Stand-in for the Pelco.Media library: a blocking RTSP client over one TCP connection.
using Pelco.Media.Common;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Pelco.Media.RTSP.Client
{
    public class RtspClient : IDisposable
    {
        private readonly Uri _uri;
        private readonly Credentials _credentials;
        private TcpClient _tcp;
        private int _cseq;

        public RtspClient(Uri uri, Credentials credentials)
        {
            _uri = uri;
            _credentials = credentials;
        }

        public RtspResponse Send(RtspRequest request)
        {
            lock (this)
            {
                try
                {
                    if (_tcp == null)
                    {
                        _tcp = new TcpClient { ReceiveTimeout = 10000, SendTimeout = 10000 };
                        _tcp.Connect(_uri.Host, _uri.Port > 0 ? _uri.Port : 554);
                    }
                    var stream = _tcp.GetStream();
                    request.Headers[RtspHeaders.Names.CSEQ] = (++_cseq).ToString();
                    if (!string.IsNullOrEmpty(_credentials?.Username))
                    {
                        string pair = _credentials.Username + ":" + _credentials.Password;
                        request.Headers[RtspHeaders.Names.AUTHORIZATION] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(pair));
                    }
                    RtspWire.Write(stream, request.Method + " " + request.URI.AbsoluteUri + " RTSP/1.0", request.Headers, null);
                    var response = new RtspResponse();
                    string statusLine = RtspWire.Read(stream, response.Headers, out var body);
                    if (statusLine == null)
                        throw new EndOfStreamException("The RTSP server closed the connection");
                    response.ResponseStatus = (RtspResponse.Status)int.Parse(statusLine.Split(' ')[1]);
                    response.Body = body;
                    response.RemoteEndpoint = (IPEndPoint)_tcp.Client.RemoteEndPoint;
                    return response;
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                _tcp?.Close();
                _tcp = null;
            }
        }
    }
}
