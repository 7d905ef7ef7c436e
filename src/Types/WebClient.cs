/*
 * A System.Net.WebClient whose requests time out after 10000 ms.
 */
using System;
using System.Net;

namespace AudioOutputPlugin.Types
{
    internal class WebClient : System.Net.WebClient
    {
        public const int TimeoutMs = 10000;

        protected override WebRequest GetWebRequest(Uri uri)
        {
            var result = base.GetWebRequest(uri);
            result.Timeout = TimeoutMs;
            return result;
        }
    }
}
