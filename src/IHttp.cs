using System;
using System.IO;
using System.Net;

namespace GarmeMex
{
    /// <summary>
    /// Interface to encapsulate creating requests, used for abstracting away the concrete implementation.
    /// Allows easier testing.
    /// </summary>
    public interface IHttpClient
    {
        IHttpRequest CreateRequest(string url);
    }

    /// <summary>
    /// Interface to encapsulate creating HttpWebRequests, used for abstracting away the concrete implementation.
    /// Allows easier testing.
    /// </summary>
    public interface IHttpRequest
    {
        Uri Address { get; }
        string Method { get; set; }
        string UserAgent { get; set; }
        string ContentType { get; set; }
        WebHeaderCollection Headers { get; set; }
        Version ProtocolVersion { get; set; }
        Stream GetRequestStream();
        IHttpResponse GetResponse();
    }

    /// <summary>
    /// Interface to encapsulate receiving responses to HttpWebRequests, used for abstracting away the concrete implementation.
    /// Allows easier testing.
    /// </summary>
    public interface IHttpResponse : IDisposable
    {
        Stream GetResponseStream();
        HttpStatusCode StatusCode { get; }
    }
}
