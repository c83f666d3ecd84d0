/*
 * Adapts HttpWebRequest and HttpWebResponse to the IHttpRequest and IHttpResponse interfaces.
 * CreateRequest builds a request whose properties read and write the underlying HttpWebRequest
 * directly. GetResponse sends it and wraps the answer in a disposable response object.
 */
using System;
using System.IO;
using System.Net;

namespace GarmeMex
{
    /// <summary>
    /// IHttpClient over HttpWebRequest. A non-2xx answer throws WebException, as HttpWebRequest does.
    /// </summary>
    public class HttpClient : IHttpClient
    {
        public IHttpRequest CreateRequest(string url)
        {
            // The cast holds for http and https URLs. For other schemes WebRequest.Create returns
            // another request type, and the cast throws InvalidCastException.
            return new HttpRequest((HttpWebRequest)WebRequest.Create(url));
        }

        private class HttpRequest : IHttpRequest
        {
            private readonly HttpWebRequest _request;

            public HttpRequest(HttpWebRequest request)
            {
                _request = request;
            }

            public Uri Address => _request.Address;
            public string Method { get => _request.Method; set => _request.Method = value; }
            public string UserAgent { get => _request.UserAgent; set => _request.UserAgent = value; }
            public string ContentType { get => _request.ContentType; set => _request.ContentType = value; }
            public WebHeaderCollection Headers { get => _request.Headers; set => _request.Headers = value; }
            public Version ProtocolVersion { get => _request.ProtocolVersion; set => _request.ProtocolVersion = value; }

            public Stream GetRequestStream() => _request.GetRequestStream();

            /// <summary>
            /// Sends the request and blocks until the answer arrives. The returned wrapper owns the
            /// HttpWebResponse, and disposing it releases the connection.
            /// </summary>
            public IHttpResponse GetResponse() => new HttpResponse((HttpWebResponse)_request.GetResponse());
        }

        private class HttpResponse : IHttpResponse
        {
            private readonly HttpWebResponse _response;

            public HttpResponse(HttpWebResponse response)
            {
                _response = response;
            }

            public HttpStatusCode StatusCode => _response.StatusCode;

            public Stream GetResponseStream() => _response.GetResponseStream();

            public void Dispose() => _response.Dispose();
        }
    }
}
