/*
 * Sends SCIM requests through an IHttpClient and turns the JSON replies into the SCIM model types.
 * Each call resolves its path against ClientOptions.BaseUri and stamps headers with AddHeaders.
 * When verbose logging is on, it also logs a readable copy of the request built by ToString, with
 * the bearer token masked. GetResourcesPage reads one page and retries on 500 and 502 replies. The
 * create, update and delete calls catch every exception and report failure as default(T) or false,
 * and with DryRun set they log the request and return before anything is sent.
 */
using System;
using System.Web;
using System.Net;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarmeMex.SCIM
{
    public class Client
    {
        private readonly ClientOptions _options;
        private readonly IHttpClient _httpClient;

        public Client(ClientOptions options, IHttpClient httpClient = null)
        {
            _httpClient = httpClient ?? new HttpClient();
            _options = options;
        }

        /// <summary>
        /// Fetches one page of a list endpoint and parses it with ListResponse&lt;T&gt;.Parse. Only
        /// 500 and 502 protocol errors are retried, immediately, up to MaxRetryCount attempts in
        /// total. With MaxRetryCount 3, failures on attempts 1 and 2 retry and a third failure
        /// throws; a value of 0 or 1 allows a single attempt. Every other error propagates to the
        /// caller.
        /// </summary>
        public ListResponse<T> GetResourcesPage<T>(string path, int startIndexParam, int count)
        {
            var failedAttempts = 0;
            while (true)
            {
                try
                {
                    // An empty parsed collection renders as an encoded query string, e.g.
                    // startIndex=1&count=100.
                    var parameters = HttpUtility.ParseQueryString(string.Empty);
                    parameters.Add("startIndex", startIndexParam.ToString());
                    parameters.Add("count", count.ToString());
                    // A relative path replaces everything after the last slash of BaseUri, so the
                    // base must end with a slash for its final segment to be kept.
                    var uri = new Uri(_options.BaseUri, $"{path}?{parameters}");
                    var request = _httpClient.CreateRequest(uri.AbsoluteUri);
                    request.Method = "GET";
                    // Called inside the loop, so each retry gets its own X-Request-ID.
                    AddHeaders(request, false);
                    if (LogManager.VerboseLog)
                    {
                        logger.Verbose($"GET {path}: startIndex={startIndexParam}, " +
                                       $"count={count}" + ToString(request, ""));
                    }

                    string body = "";
                    using (var response = request.GetResponse())
                    {
                        // The body is read before the status check so the error text can include
                        // it.
                        body = new StreamReader(response.GetResponseStream()).ReadToEnd();
                        var httpStatus = (int)response.StatusCode;
                        if (httpStatus < 200 || httpStatus > 299)
                        {
                            // A plain Exception does not match the WebException filter below, so a
                            // non-2xx reply that reaches here is thrown without retry.
                            throw new Exception($"Error http-status code: {httpStatus}; body: {body}");
                        }
                    }
                    // Re-serializes the body without indentation for the log; a body that is not a
                    // JSON object throws here and reaches the caller.
                    string formatted = JObject.Parse(body).ToString(Formatting.None);
                    logger.Info("GET " + path + ": Response is successful: " + formatted);
                    return ListResponse<T>.Parse(body, logger);
                }
                catch (WebException exc) when (exc.Status == WebExceptionStatus.ProtocolError)
                {
                    // Null when the response is not an HttpWebResponse, which then falls into the
                    // rethrow branch.
                    var statusCode = (exc.Response as HttpWebResponse)?.StatusCode;
                    if (statusCode != HttpStatusCode.InternalServerError &&
                        statusCode != HttpStatusCode.BadGateway)
                    {
                        throw;
                    }

                    exc.Response.Dispose();
                    logger.Error($"GET {path}: " + exc.Message.TrimEnd());
                    failedAttempts++;
                    if (failedAttempts < _options.MaxRetryCount)
                    {
                        logger.Verbose($"GET {path}: Retrying...");
                        continue;
                    }
                    throw new Exception($"Operation aborted after {failedAttempts} failed attempts");
                }
            }
        }

        /// <summary>
        /// POSTs the serialized resource to path and returns the server's copy deserialized as T.
        /// Returns default(T) (null for reference types) on dry run, on a non-2xx status or on any
        /// exception, so a null result does not tell these cases apart.
        /// </summary>
        public T CreateResource<T>(string path, T resource)
        {
            try
            {
                string data = JsonConvert.SerializeObject(resource);
                var uri = new Uri(_options.BaseUri, path);
                var request = _httpClient.CreateRequest(uri.AbsoluteUri);
                request.Method = "POST";
                AddHeaders(request, true);
                if (LogManager.VerboseLog)
                {
                    logger.Verbose($"Add {path}: " + ToString(request, data));
                }

                // Checked after the verbose log, so a dry run still records the request it would
                // send.
                if (_options.DryRun)
                {
                    return default(T);
                }

                // The body must be written before GetResponse; disposing the writer closes the
                // request stream.
                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(data);
                }

                using (var response = request.GetResponse())
                {
                    var body = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    int httpStatus = (int)response.StatusCode;
                    if (httpStatus < 200 || httpStatus > 299)
                    {
                        logger.Error($"Add {path}: Error http-status code: {httpStatus}; body: {body}");
                        return default(T);
                    }

                    // Formatted only for the verbose log; a parse failure lands in the catch below
                    // and yields default(T).
                    string formatted = JObject.Parse(body).ToString(Formatting.None);

                    logger.Verbose($"Add {path}: Result code: {httpStatus}; body: {formatted}");
                    return JsonConvert.DeserializeObject<T>(body);
                }
            }
            catch (Exception exc)
            {
                logger.Error($"Add {path}: Exception: " + exc.Message.TrimEnd());
                return default(T);
            }
        }

        /// <summary>
        /// PATCHes path/resourceId with the serialized operations. Returns true on a 2xx reply, on
        /// dry run, or when there is nothing to send. Any exception, including one from a null
        /// patch, returns false.
        /// </summary>
        public bool UpdateResource(string path, string resourceId, PatchOp patch)
        {
            try
            {
                // An empty operation list skips the request entirely and counts as success.
                if (patch.Operations.Count == 0)
                {
                    return true;
                }

                string data = JsonConvert.SerializeObject(patch);
                var uri = new Uri(_options.BaseUri, path + "/" + resourceId);
                var request = _httpClient.CreateRequest(uri.AbsoluteUri);
                request.Method = "PATCH";
                AddHeaders(request, true);
                if (LogManager.VerboseLog)
                {
                    logger.Verbose($"Update {path}: " + ToString(request, data));
                }

                if (_options.DryRun)
                {
                    return true;
                }

                using (var writer = new StreamWriter(request.GetRequestStream()))
                {
                    writer.Write(data);
                }

                using (var response = request.GetResponse())
                {
                    var body = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    int httpStatus = (int)response.StatusCode;
                    if (httpStatus < 200 || httpStatus > 299)
                    {
                        logger.Error($"Update {path}: Error http-status code: {httpStatus}; body: {body}");
                        return false;
                    }

                    string formatted = JObject.Parse(body).ToString(Formatting.None);

                    logger.Verbose($"Update {path}: Result code: {httpStatus}; body: {formatted}");
                }

                return true;
            }
            catch (Exception exc)
            {
                logger.Error($"Update {path}: Exception: " + exc.Message.TrimEnd());
                return false;
            }
        }

        /// <summary>
        /// DELETEs path/resourceId; unlike create and update, the reply body is only logged, never
        /// parsed as JSON.
        /// </summary>
        public bool DeleteResource(string path, string resourceId)
        {
            try
            {
                var uri = new Uri(_options.BaseUri, path + "/" + resourceId);
                var request = _httpClient.CreateRequest(uri.AbsoluteUri);
                request.Method = "DELETE";
                AddHeaders(request, false);
                if (LogManager.VerboseLog)
                {
                    logger.Verbose($"Delete {path}: " + ToString(request, ""));
                }

                if (_options.DryRun)
                {
                    return true;
                }

                using (var response = request.GetResponse())
                {
                    var body = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    int httpStatus = (int)response.StatusCode;
                    if (httpStatus < 200 || httpStatus > 299)
                    {
                        logger.Error($"Delete {path}: Error http-status code: {httpStatus}; body: {body}");
                        return false;
                    }

                    logger.Verbose($"Delete {path}: Result code: {httpStatus}; body: {body}");
                }

                return true;
            }
            catch (Exception exc)
            {
                logger.Error($"Delete {path}: Exception: " + exc.Message.TrimEnd());
                return false;
            }
        }

        /// <summary>
        /// Sets the user agent, the bearer token and a fresh GUID as X-Request-ID on every request;
        /// Content-Type is set only for calls that write a JSON body.
        /// </summary>
        private void AddHeaders(IHttpRequest request, bool setContentType)
        {
            request.UserAgent = ServiceSettings.UserAgent();
            request.Headers["Authorization"] = "Bearer " + _options.Token;
            request.Headers["X-Request-ID"] = Guid.NewGuid().ToString();
            if (setContentType)
            {
                request.ContentType = "application/json";
            }
        }

        /// <summary>
        /// Renders the request as log text: a request line, a Host line and one line per header,
        /// each prefixed with "&gt; ", then the body if it is non-empty.
        /// </summary>
        private static string ToString(IHttpRequest request, string body)
        {
            var sb = new StringBuilder();
            sb.Append(Environment.NewLine);
            sb.AppendFormat("> {0} {1} HTTP/{2}",
                request.Method,
                request.Address.PathAndQuery,
                request.ProtocolVersion);
            sb.Append(Environment.NewLine);
            sb.AppendFormat("> Host: {0}", request.Address.Host);
            var headers = request.Headers;
            foreach (var key in headers.AllKeys)
            {
                sb.Append(Environment.NewLine);
                var value = headers.Get(key);
                // Matched case-insensitively, and the token value is replaced by a marker saying
                // only whether one is present.
                if (key.ToLower() == "authorization")
                {
                    value = string.IsNullOrEmpty(value) ? "<empty>" : "<not empty>";
                }
                sb.AppendFormat("> {0}: {1}", key, value);
            }
            if (!string.IsNullOrEmpty(body))
            {
                sb.Append(Environment.NewLine);
                sb.Append(body);
            }
            return sb.ToString();
        }

        private static readonly Logger logger = new Logger("SCIM");
    }
}
