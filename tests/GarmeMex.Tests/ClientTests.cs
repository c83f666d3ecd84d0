using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarmeMex.SCIM;
using GarmeMex.Stubs;
using Xunit;

namespace GarmeMex.Tests
{
    public class ClientTests
    {
        [Theory]
        [InlineData(500, 2, true, 3)]
        [InlineData(502, 5, false, 3)]
        [InlineData(404, 5, false, 1)]
        public void ReadsRetryOn500And502UpToMaxRetryCount(int status, int failures, bool succeeds, int expectedRequests)
        {
            var url = $"http://127.0.0.1:{SyncTests.FreePort()}/v2/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            int requests = 0;
            // The loop serves requests until Close: the first `failures` requests get `status`,
            // later ones get 200, and `requests` counts every request seen.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    context.Response.StatusCode = ++requests <= failures ? status : 200;
                    var body = Encoding.UTF8.GetBytes("{\"totalResults\":0,\"Resources\":[]}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            // MaxRetryCount 3 caps the total at three requests. For 500 with 2 failures, the third
            // request succeeds; for 502 with 5 failures, all three fail and the call throws; 404
            // is not retried, so there is one request and an error.
            var client = new Client(new ClientOptions { DomainUrl = url, Token = "t", MaxRetryCount = 3 });

            try
            {
                Exception error = Record.Exception(() => client.GetResourcesPage<User>("Users", 1, 10));
                Assert.Equal(succeeds, error == null);
                Assert.Equal(expectedRequests, requests);
            }
            finally
            {
                // Closing the listener makes the pending GetContext throw, which ends the
                // background loop.
                listener.Close();
            }
        }

        [Fact]
        public void FailedWriteIsLoggedAndVerboseDumpMasksToken()
        {
            var url = $"http://127.0.0.1:{SyncTests.FreePort()}/v2/";
            var log = Path.GetTempFileName();
            using (var scim = new ScimServer(url, "right-token", new string[0]))
            {
                scim.Start();
                LogManager.Init(log);
                LogManager.VerboseLog = true;
                var client = new Client(new ClientOptions { DomainUrl = url, Token = "wrong-token", MaxRetryCount = 3 });

                // The server expects right-token, so the create fails, and CreateResource gives
                // null instead of throwing.
                Assert.Null(client.CreateResource("Users", new User { UserName = "a@b.c" }));
                LogManager.VerboseLog = false;
                LogManager.Shutdown();
            }

            var text = File.ReadAllText(log);
            Assert.Contains("> Authorization: <not empty>", text);
            Assert.DoesNotContain("wrong-token", text);
            Assert.Contains("[ERROR] [SCIM] Add Users: Exception:", text);
        }
    }
}
