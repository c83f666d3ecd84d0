using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using GarmeMex;
using Xunit;

namespace GarmeMex.Tests
{
    public class UpdateManagerTests
    {
        /// <summary>
        /// Port 1 is never dialed; FakeHttp answers every address.
        /// </summary>
        private const string UpdateUrl = "http://127.0.0.1:1/update/";
        private const string FileUrl = "http://127.0.0.1:1/update/GarmeMexSetup.msi";

        /// <summary>
        /// Answers each address from a table; one object serves as both request and response.
        /// </summary>
        private sealed class FakeHttp : IHttpClient
        {
            /// <summary>
            /// Answers holds the status and body for each full URL; Requested logs URLs in the
            /// order they were asked for.
            /// </summary>
            public readonly Dictionary<string, (int Status, string Body)> Answers = new Dictionary<string, (int, string)>();
            public readonly List<string> Requested = new List<string>();

            public IHttpRequest CreateRequest(string url)
            {
                Requested.Add(url);
                // A URL missing from Answers throws KeyNotFoundException, so an unexpected request
                // fails the test.
                return new Exchange(url, Answers[url]);
            }
        }

        /// <summary>
        /// One object plays both roles: GetResponse returns itself, and the status and body come
        /// from the table entry.
        /// </summary>
        private sealed class Exchange : IHttpRequest, IHttpResponse
        {
            private readonly (int Status, string Body) _answer;

            public Exchange(string url, (int, string) answer)
            {
                Address = new Uri(url);
                _answer = answer;
            }

            public Uri Address { get; }
            public string Method { get; set; }
            public string UserAgent { get; set; }
            public string ContentType { get; set; }
            public WebHeaderCollection Headers { get; set; } = new WebHeaderCollection();
            public Version ProtocolVersion { get; set; }
            /// <summary>
            /// Anything written as a request body is thrown away.
            /// </summary>
            public Stream GetRequestStream() => new MemoryStream();
            public IHttpResponse GetResponse() => this;
            /// <summary>
            /// Each call returns a new stream over the body, so the body can be read more than
            /// once.
            /// </summary>
            public Stream GetResponseStream() => new MemoryStream(Encoding.UTF8.GetBytes(_answer.Body));
            public HttpStatusCode StatusCode => (HttpStatusCode)_answer.Status;
            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Returns every event raised during one CheckUpdate call; an empty list means nothing was
        /// announced.
        /// </summary>
        private static List<AppUpdateAvailableArgs> Check(bool alpha, FakeHttp http)
        {
            var raised = new List<AppUpdateAvailableArgs>();
            var manager = new UpdateManager(alpha, UpdateUrl, http);
            manager.AppUpdateAvailable += (sender, args) => raised.Add(args);
            manager.CheckUpdate();
            return raised;
        }

        [Theory]
        [InlineData(false, "stable")]
        [InlineData(true, "alpha")]
        public void NewerVersionIsDownloadedAndAnnounced(bool alpha, string build)
        {
            var http = new FakeHttp();
            // The build name goes into the query string: stable when alpha is false, alpha when it
            // is true.
            http.Answers[UpdateUrl + "?build=" + build] = (200, "{\"version\":\"2.0.0.0\",\"file\":\"" + FileUrl + "\"}");
            http.Answers[FileUrl] = (200, "installer " + build);

            var raised = Check(alpha, http);

            var args = Assert.Single(raised);
            Assert.Equal(new Version(2, 0, 0, 0), args.Version);
            Assert.Equal(UpdateManager.TargetFilePath, args.InstallerPath);
            // The downloaded file holds the body served at the file URL, so it is different for
            // each build.
            Assert.Equal("installer " + build, File.ReadAllText(args.InstallerPath));
        }

        [Theory]
        [InlineData(200, "{\"version\":\"1.5.0.0\",\"file\":\"" + FileUrl + "\"}", 200)]
        [InlineData(200, "{\"version\":\"2.0.0.0\"}", 200)]
        [InlineData(200, "{\"file\":\"" + FileUrl + "\"}", 200)]
        [InlineData(200, "{\"version\":\"two\",\"file\":\"" + FileUrl + "\"}", 200)]
        [InlineData(503, "{\"version\":\"2.0.0.0\",\"file\":\"" + FileUrl + "\"}", 200)]
        [InlineData(200, "{\"version\":\"2.0.0.0\",\"file\":\"" + FileUrl + "\"}", 404)]
        public void NothingIsAnnouncedForNoNewerVersionOrFailedAnswer(int status, string body, int fileStatus)
        {
            var http = new FakeHttp();
            http.Answers[UpdateUrl + "?build=stable"] = (status, body);
            http.Answers[FileUrl] = (fileStatus, "no installer");

            var raised = Check(false, http);

            Assert.Empty(raised);
            // Only a newer version in a good answer goes on to the download.
            Assert.Equal(fileStatus == 404 ? 2 : 1, http.Requested.Count);
        }
    }
}
