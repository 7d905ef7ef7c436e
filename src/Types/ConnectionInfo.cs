/*
 * Holds a server address, given either as a Uri or as an IPEndPoint, together with credentials,
 * and converts between the two forms on read. When a Uri was supplied, it wins in both getters;
 * otherwise the IPEndPoint is used. With neither set, both getters return null.
 */
using System;
using System.Net;

namespace AudioOutputPlugin.Types
{
    internal class ConnectionInfo
    {
        #region Private fields
        private Uri _endpointUri;

        private IPEndPoint _endpoint;
        #endregion

        public NetworkCredential Credentials { get; set; }

        public IPEndPoint Endpoint
        {
            get
            {
                IPEndPoint endpoint = null;
                // The Uri's Host goes through IPAddress.Parse, so only a literal IP host works
                // here; a host name makes Parse throw FormatException.
                if (_endpointUri != default(Uri))
                {
                    endpoint = new IPEndPoint(IPAddress.Parse(_endpointUri.Host), _endpointUri.Port);
                }
                else if (_endpoint != null)
                {
                    endpoint = _endpoint;
                }
                return endpoint;
            }
        }

        public Uri EndpointUri
        {
            get
            {
                Uri endpoint = null;
                if (_endpointUri != default(Uri))
                {
                    endpoint = _endpointUri;
                }
                else if (_endpoint != null)
                {
                    endpoint = new Uri($"http://{_endpoint.ToString()}");
                }
                return endpoint;
            }
        }
        #region Public functions
        private ConnectionInfo()
        {
            // Every public constructor chains here, so Credentials starts as an empty
            // NetworkCredential unless an overload replaces it.
            Credentials = new NetworkCredential();
        }

        public ConnectionInfo(Uri endpointUri) : this()
        {
            _endpointUri = endpointUri;
        }

        public ConnectionInfo(Uri endpointUri, NetworkCredential networkCredential) : this(endpointUri)
        {
            Credentials = networkCredential;
        }

        public ConnectionInfo(IPEndPoint endpoint) : this()
        {
            _endpoint = endpoint;
        }

        public ConnectionInfo(IPEndPoint endpoint, NetworkCredential networkCredential) : this(endpoint)
        {
            Credentials = networkCredential;
        }
        #endregion
    }
}
