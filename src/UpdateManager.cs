/*
 * Checks a REST endpoint for a newer release, downloads its installer and announces it through
 * AppUpdateAvailable. Start creates a task queue and queues DoStart, which runs a first
 * CheckUpdate. DoStart then starts an hourly timer whose ticks queue further checks on the same
 * queue. Each check asks for the alpha or stable channel and pulls the version and file URL out of
 * the reply text. Only when that version is newer than the running one does it save the file to
 * TargetFilePath and raise the event.
 */
using System;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;

namespace GarmeMex
{
    /// <summary>
    /// Carries the downloaded version and the installer's local path to subscribers.
    /// </summary>
    public sealed class AppUpdateAvailableArgs : EventArgs
    {
        public Version Version { get; set; }
        public string InstallerPath { get; set; }
    }

    public sealed class UpdateManager : IDisposable
    {
        public static string TempFolder = Path.Combine(Path.GetTempPath(), "A30F01C0-637B-47CC-9E3B-DB50E0967B5B");
        /// <summary>
        /// Built once from TempFolder when the type is initialized.
        /// </summary>
        public static readonly string TargetFilePath = Path.Combine(TempFolder, "GarmeMexSetup.msi");
        private static readonly Logger logger = new Logger("UPDATE_MANAGER");

        private readonly bool _allowAlphaBuilds;
        private readonly IHttpClient _httpClient;
        private readonly string _restUrlForUpdate;

        private SimpleTaskQueue _taskQueue;
        private System.Timers.Timer _updateCheckTimer;

        public event EventHandler<AppUpdateAvailableArgs> AppUpdateAvailable;

        public UpdateManager(bool allowAlphaBuilds, string restUrlForUpdate, IHttpClient httpClient = null)
        {
            _restUrlForUpdate = restUrlForUpdate;
            _httpClient = httpClient ?? new HttpClient();
            _allowAlphaBuilds = allowAlphaBuilds;
        }

        /// <summary>
        /// Returns at once if the queue already exists, so repeated calls start only one checking
        /// cycle.
        /// </summary>
        public void Start()
        {
            if (_taskQueue != null)
                return;

            _taskQueue = new SimpleTaskQueue("UpdateManager.Work");
            _taskQueue.AddTask(DoStart);
        }

        public void Dispose()
        {
            // Null-conditional calls let Dispose run before Start, or before DoStart has created
            // the timer.
            _taskQueue?.Dispose();
            _updateCheckTimer?.Stop();
            _updateCheckTimer?.Close();
        }

        private void DoStart()
        {
            Thread.Sleep(250);

            CheckUpdate();

            // 3600 * 1000 ms is one hour; AutoReset makes the timer fire repeatedly, and it is
            // created only after the first check returns.
            _updateCheckTimer = new System.Timers.Timer(3600 * 1000);
            _updateCheckTimer.Elapsed += OnUpdateCheckTimeout;
            _updateCheckTimer.AutoReset = true;
            _updateCheckTimer.Enabled = true;
        }

        private void OnUpdateCheckTimeout(Object source, System.Timers.ElapsedEventArgs e)
        {
            // The tick runs on a timer thread and only enqueues, so the check itself runs on the
            // task queue.
            _taskQueue.AddTask(CheckUpdate);
        }

        /// <summary>
        /// Logs and returns on every failure, including any exception. Success is signalled only by
        /// the AppUpdateAvailable event.
        /// </summary>
        public void CheckUpdate()
        {
            var url = $"{_restUrlForUpdate}?build={(_allowAlphaBuilds ? "alpha" : "stable")}";
            var request = _httpClient.CreateRequest(url);
            request.UserAgent = ServiceSettings.UserAgent();
            request.Method = "GET";

            try
            {
                string body;
                using (var response = request.GetResponse())
                {
                    body = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    int httpStatus = (int)response.StatusCode;
                    if (httpStatus < 200 || httpStatus > 299)
                    {
                        logger.Error(string.Format(
                            "Wrong http-status code: {0}; body: {1}",
                            httpStatus,
                            body));
                        return;
                    }
                }

                logger.Verbose("Response is successful");

                // Reads values with a regex, not a JSON parser. In {"version":"2.1.0"} it finds
                // 2.1.0, but a space after the colon or a non-string value gives no match.
                string version = ExtractDataRudely(body, "version");
                string downloadUrl = ExtractDataRudely(body, "file");

                if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(downloadUrl))
                {
                    logger.Error("Version and file URL can't be extracted from response");
                    return;
                }

                // TryParse needs two to four numeric parts, so "2.1" parses but "v2.1" fails.
                if (!System.Version.TryParse(version, out var newVersion))
                {
                    logger.Error("Invalid value of 'Version' property");
                    return;
                }

                // Only a strictly newer version goes on; an equal or older one ends the check
                // without logging.
                if (ServiceSettings.Version() >= newVersion)
                {
                    return;
                }

                logger.Info($"A new version has been found: {newVersion}");
                logger.Verbose("Downloading...");

                Directory.CreateDirectory(TempFolder);

                request = _httpClient.CreateRequest(downloadUrl);
                request.Method = "GET";
                using (var response = request.GetResponse())
                {
                    var httpStatus = (int)response.StatusCode;
                    if (httpStatus < 200 || httpStatus > 299)
                    {
                        logger.Error("File can't be downloaded. " + string.Format(
                            "Wrong http-status code: {0}; body: {1}",
                            httpStatus,
                            body));
                        return;
                    }

                    logger.Verbose(string.Format("Status: {0}", httpStatus));
                    try
                    {
                        using (var input = response.GetResponseStream())
                        using (var output = File.Open(TargetFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            input.CopyTo(output);
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("File can't be downloaded. Error: " + e.Message);
                        return;
                    }
                }

                logger.Info("File downloaded to " + TargetFilePath);
                // Raised with a null sender on the thread running the check.
                AppUpdateAvailable?.Invoke(null, new AppUpdateAvailableArgs()
                {
                    InstallerPath = TargetFilePath,
                    Version = newVersion
                });
            }
            catch (Exception e)
            {
                logger.Error("Failed to check for update: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the captured string when the pattern matches exactly once, and "" for zero or
        /// several matches, e.g. when a key appears twice.
        /// </summary>
        private static string ExtractDataRudely(string data, string key)
        {
            var pattern = $"\"{key}\":\"([^\"]*)\"";
            var matches = Regex.Matches(data, pattern);
            if (matches.Count != 1)
            {
                return "";
            }

            var groups = matches[0].Groups;
            // One capture group makes Count 2: the whole match plus the captured value.
            if (groups.Count == 2)
            {
                return groups[1].Value;
            }

            return "";
        }
    }
}
