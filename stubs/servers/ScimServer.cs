// Stand-in for the SCIM service that GarmeMex.SCIM.Client talks to. It keeps Users, Groups,
// SharedContact and Domains in memory, lists them by page, creates, patches and deletes them,
// and answers 401 to any request without the bearer token it was started with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarmeMex.Stubs
{
    public class ScimServer : StandInServer
    {
        private const string ListResponseSchema = "urn:ietf:params:scim:api:messages:2.0:ListResponse";
        private const string ErrorSchema = "urn:ietf:params:scim:api:messages:2.0:Error";
        private const string DomainSchema = "urn:ietf:params:scim:schemas:extension:yandex360:2.0:Domain";

        private readonly string _token;
        private readonly object _lock = new object();
        private readonly Dictionary<string, List<JObject>> _store = new Dictionary<string, List<JObject>>
        {
            { "Users", new List<JObject>() },
            { "Groups", new List<JObject>() },
            { "SharedContact", new List<JObject>() },
            { "Domains", new List<JObject>() },
        };

        public ScimServer(string prefix, string token, IEnumerable<string> domains)
            : base(prefix)
        {
            _token = token;
            foreach (var name in domains)
            {
                _store["Domains"].Add(new JObject
                {
                    ["id"] = Guid.NewGuid().ToString(),
                    ["name"] = name,
                    ["master"] = _store["Domains"].Count == 0,
                    ["schemas"] = new JArray(DomainSchema),
                });
            }
        }

        protected override void Fail(HttpListenerResponse response, Exception e)
        {
            Reply(response, 400, Error(400, e.Message));
        }

        protected override void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            if (request.Headers["Authorization"] != "Bearer " + _token)
            {
                Reply(response, 401, Error(401, "Authorization failure"));
                return;
            }

            var segments = Segments(request);
            if (segments.Length == 0 || segments.Length > 2 || !_store.ContainsKey(segments[0]))
            {
                Reply(response, 404, Error(404, "Unknown resource type"));
                return;
            }

            var type = segments[0];
            var id = segments.Length == 2 ? segments[1] : null;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            lock (_lock)
            {
                var resources = _store[type];
                if (request.HttpMethod == "GET" && id == null)
                {
                    // Only startIndex and count are read from the query; the SCIM protocol's
                    // filter and sortBy parameters are ignored here, and every stored resource of
                    // the type is listed.
                    int startIndex = Math.Max(1, int.Parse(request.QueryString["startIndex"] ?? "1"));
                    int count = int.Parse(request.QueryString["count"] ?? resources.Count.ToString());
                    var page = resources.Skip(startIndex - 1).Take(Math.Max(0, count)).ToList();
                    Reply(response, 200, new JObject
                    {
                        ["schemas"] = new JArray(ListResponseSchema),
                        ["totalResults"] = resources.Count,
                        ["startIndex"] = startIndex,
                        ["itemsPerPage"] = page.Count,
                        ["Resources"] = new JArray(page),
                    });
                }
                else if (request.HttpMethod == "POST" && id == null)
                {
                    var resource = JObject.Parse(body);
                    resource["id"] = Guid.NewGuid().ToString();
                    if (type == "Groups" && (resource["members"] == null || resource["members"].Type == JTokenType.Null))
                    {
                        resource["members"] = new JArray();
                    }
                    resources.Add(resource);
                    Reply(response, 201, resource);
                }
                else if ((request.HttpMethod == "PATCH" || request.HttpMethod == "DELETE") && id != null)
                {
                    var resource = resources.FirstOrDefault(r => (string)r["id"] == id);
                    if (resource == null)
                    {
                        Reply(response, 404, Error(404, $"Resource {id} not found"));
                    }
                    else if (request.HttpMethod == "DELETE")
                    {
                        resources.Remove(resource);
                        Reply(response, 204, null);
                    }
                    else
                    {
                        var patched = (JObject)resource.DeepClone();
                        foreach (JObject operation in JObject.Parse(body)["Operations"])
                        {
                            Apply(patched, (string)operation["op"], (string)operation["path"], operation["value"]);
                        }
                        resources[resources.IndexOf(resource)] = patched;
                        Reply(response, 200, patched);
                    }
                }
                else
                {
                    // A GET of one resource by its id, and any PUT, end here with 405, while the
                    // SCIM protocol serves a single resource at its id and replaces it with PUT.
                    Reply(response, 405, Error(405, "Method not allowed"));
                }
            }
        }

        /// <summary>
        /// Applies one PATCH operation. The path is a plain or dotted attribute name, or an
        /// extension schema URN followed by '.' and the attribute name.
        /// </summary>
        private static void Apply(JObject resource, string op, string path, JToken value)
        {
            // A path is required here, while the SCIM protocol lets add and replace omit it and
            // carry the attributes to set inside value.
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("Operation without path is not supported");
            }

            string[] names;
            if (path.StartsWith("urn:", StringComparison.OrdinalIgnoreCase))
            {
                int dot = path.IndexOf('.', path.LastIndexOf(':'));
                names = dot < 0 ? new[] { path } : new[] { path.Substring(0, dot), path.Substring(dot + 1) };
            }
            else
            {
                names = path.Split('.');
            }

            var parent = resource;
            foreach (var name in names.Take(names.Length - 1))
            {
                if (!(parent[name] is JObject child))
                {
                    if (op == "remove")
                    {
                        return;
                    }
                    child = new JObject();
                    parent[name] = child;
                }
                parent = child;
            }

            var last = names[names.Length - 1];
            switch (op)
            {
                case "replace":
                    parent[last] = value?.DeepClone();
                    break;
                case "add":
                    if (value is JArray added)
                    {
                        if (!(parent[last] is JArray target))
                        {
                            target = new JArray();
                            parent[last] = target;
                        }
                        foreach (var item in added.Where(a => !target.Any(t => SameItem(t, a))).ToList())
                        {
                            target.Add(item.DeepClone());
                        }
                    }
                    else
                    {
                        parent[last] = value?.DeepClone();
                    }
                    break;
                case "remove":
                    // The protocol's filtered paths such as members[value eq "x"] are not parsed.
                    // Such a path is taken as a literal attribute name.
                    if (value is JArray removed && parent[last] is JArray items)
                    {
                        foreach (var item in items.Where(t => removed.Any(r => SameItem(t, r))).ToList())
                        {
                            items.Remove(item);
                        }
                    }
                    else
                    {
                        parent.Remove(last);
                    }
                    break;
                default:
                    throw new InvalidOperationException($"Unknown operation '{op}'");
            }
        }

        /// <summary>
        /// Multi-valued items are the same when both carry the same "value", or else when they
        /// are equal as JSON.
        /// </summary>
        private static bool SameItem(JToken a, JToken b)
        {
            if (a is JObject objectA && b is JObject objectB && objectA["value"] != null && objectB["value"] != null)
            {
                return JToken.DeepEquals(objectA["value"], objectB["value"]);
            }
            return JToken.DeepEquals(a, b);
        }

        private static JObject Error(int status, string detail)
        {
            return new JObject
            {
                ["schemas"] = new JArray(ErrorSchema),
                ["status"] = status.ToString(),
                ["detail"] = detail,
            };
        }

        private static void Reply(HttpListenerResponse response, int status, JToken body)
        {
            Reply(response, status, "application/scim+json",
                body == null ? null : Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));
        }
    }
}
