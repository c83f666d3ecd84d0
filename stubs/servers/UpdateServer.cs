// Stand-in for the update server that GarmeMex.UpdateManager asks for new installers. GET
// {prefix}?build=stable or ?build=alpha answers {"version":"...","file":"..."} for the newest
// installer in {folder}/{build}/ (the version is the last '-' part of the file name, as in
// GarmeMexSetup-2.0.0.0.msi), and GET {prefix}{build}/{file name} serves that file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarmeMex.Stubs
{
    /// <summary>
    /// Handle answers only GET: a bare prefix with a known build channel gives the newest installer
    /// as JSON, two segments naming a channel and an existing file give that file's bytes, and
    /// anything else gets 404. Other methods get 405, and an exception thrown while handling
    /// becomes a 500 that carries its message.
    /// </summary>
    public class UpdateServer : StandInServer
    {
        private static readonly string[] Channels = { "stable", "alpha" };

        private readonly Uri _prefix;
        private readonly string _folder;

        public UpdateServer(string prefix, string folder)
            : base(prefix)
        {
            _prefix = new Uri(prefix);
            _folder = folder;
        }

        protected override void Fail(HttpListenerResponse response, Exception e)
        {
            Reply(response, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message));
        }

        protected override void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var segments = Segments(request);
            if (request.HttpMethod != "GET")
            {
                Reply(response, 405, "text/plain", Encoding.UTF8.GetBytes("Method not allowed"));
            }
            else if (segments.Length == 0 && Channels.Contains(request.QueryString["build"]))
            {
                var channel = request.QueryString["build"];
                var newest = Directory.GetFiles(Path.Combine(_folder, channel))
                    .Select(file => new { Name = Path.GetFileName(file), Version = VersionOf(file) })
                    .Where(file => file.Version != null)
                    .OrderByDescending(file => file.Version)
                    .FirstOrDefault();
                if (newest == null)
                {
                    Reply(response, 404, "text/plain", Encoding.UTF8.GetBytes("No installer for " + channel));
                    return;
                }

                var answer = new JObject
                {
                    ["version"] = newest.Version.ToString(),
                    ["file"] = new Uri(_prefix, channel + "/" + Uri.EscapeDataString(newest.Name)).AbsoluteUri,
                };
                Reply(response, 200, "application/json", Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)));
            }
            else if (segments.Length == 2 && Channels.Contains(segments[0]) &&
                     File.Exists(Path.Combine(_folder, segments[0], segments[1])))
            {
                Reply(response, 200, "application/octet-stream", File.ReadAllBytes(Path.Combine(_folder, segments[0], segments[1])));
            }
            else
            {
                Reply(response, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
            }
        }

        /// <summary>
        /// GarmeMexSetup-2.0.0.0.msi gives 2.0.0.0; a name without a version after its last '-'
        /// gives null.
        /// </summary>
        private static Version VersionOf(string file)
        {
            var name = Path.GetFileNameWithoutExtension(file);
            return Version.TryParse(name.Substring(name.LastIndexOf('-') + 1), out var version) ? version : null;
        }
    }
}
