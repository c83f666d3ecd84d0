/*
 * Runs the directory sync as a Windows service. OnStart creates the app data folder, starts
 * logging, and loads settings from the -c path or the default file, writing an empty default file
 * first if needed. It listens on a named pipe for a shutdown message and optionally starts the
 * update manager. It launches SyncCore only when a token and a domain are configured. Each
 * finished sync arms a one-shot timer, and the timer relaunches the sync, so this class never
 * starts overlapping runs. OnStop tears these parts down in reverse dependency order, with logging
 * last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using Timer = System.Timers.Timer;

namespace GarmeMex
{
    public class Service : ServiceBase
    {
        private static readonly Logger logger = new Logger("SERVICE");
        public static string PipeName = "GarmeMex{EC282457-0B98-42F9-8020-6D8B8B8BA21E}";
        public static string ShutdownMessage = "shutdown";
        
        private ADConfig _config;
        private PipeServer _pipeServer;
        private UpdateManager _updateManager;
        private SyncCore _syncCore;
        private Timer _retrySyncTimer;
        private IContainer components;

        public Service()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only -c and -l are recognised and any other argument is skipped, and a repeated flag
        /// keeps its last value. For example, ["svc.exe","-c","a.json","-l"] gives ConfigFilePath
        /// "a.json" and LogFilePath "".
        /// </summary>
        private class CommandLine
        {
            public string LogFilePath { get; }
            public string ConfigFilePath { get; }
            public CommandLine(IReadOnlyList<string> args)
            {
                for (int argIndex = 0; argIndex < args.Count; ++argIndex)
                {
                    string arg = args[argIndex];
                    switch(arg)
                    {
                        case "-c":
                            ConfigFilePath = getArgParameter(args, ref argIndex);
                            break;
                        case "-l":
                            LogFilePath = getArgParameter(args, ref argIndex);
                            break;
                    }
                }
            }

            /// <summary>
            /// The index moves past the value, so the loop doesn't read the value as a flag. A flag
            /// at the end yields "", which OnStart treats as not given.
            /// </summary>
            private static string getArgParameter(IReadOnlyList<string> args, ref int argIndex)
            {
                ++argIndex;
                if (argIndex >= args.Count)
                {
                    return "";
                }
                return args[argIndex];
            }
        }

        protected override void OnStart(string[] args)
        {
            Directory.CreateDirectory(ServiceSettings.DefaultAppDataPath());
            // Environment.GetCommandLineArgs returns the process command line, with the executable
            // at index 0. The args passed to OnStart are the service start parameters and are not
            // parsed here.
            var commandLine = new CommandLine(Environment.GetCommandLineArgs());
            LogManager.Init(
                string.IsNullOrEmpty(commandLine.LogFilePath) ? ServiceSettings.DefaultLogPath() : commandLine.LogFilePath);

            ServiceSettings.LoadInstallId();
            logger.Info("Starting ({0})...", ServiceSettings.Version());

            _pipeServer = new PipeServer(PipeName);
            _pipeServer.PipeMessage += OnPipeServerMessage;

            _config = new ADConfig();

            string configFilePath = commandLine.ConfigFilePath;
            // Without -c, the default path is always used, and an empty settings file is written
            // first when it is absent, so the load below has a file to read.
            if (string.IsNullOrEmpty(configFilePath))
            {
                string path = ServiceSettings.DefaultUsersConfigPath();
                if (File.Exists(path))
                {
                    logger.Info("There is no config file path. Will be used default file: " + path);
                    configFilePath = path;
                }
                else
                {
                    ADConfig.SaveToFile(path, "");
                    configFilePath = path;
                }
            }

            if (string.IsNullOrEmpty(configFilePath))
            {
                logger.Info("There is no config file. Will be used default settings");
            }
            else
            {
                _config = ADConfig.LoadFromFile(configFilePath);
            }

            // The verbose flag is applied right after loading, so every later message follows it.
            LogManager.VerboseLog = _config.VerboseLog_;

            if (_config.AutoUpdate_)
            {
                _updateManager = new UpdateManager(_config.AllowAlphaBuilds_, _config.UpdateUrl_, null);
                _updateManager.AppUpdateAvailable += OnAppUpdateAvailable;
                _updateManager.Start();
            }

            // Because && binds tighter than ||, the service needs a bearer token plus either a
            // domain id or a domain URL. For example, a token with an empty id and a set URL
            // proceeds. Returning early leaves the pipe listener and the updater running.
            if (string.IsNullOrEmpty(_config.BearerToken_) ||
                string.IsNullOrEmpty(_config.DomainId_) && string.IsNullOrEmpty(_config.DomainUrl_))
            {
                logger.Error("The service is not configured properly and will not do anything");
                return;
            }

            _syncCore = new SyncCore(_config);
            _syncCore.SyncFinished += OnSyncFinished;
            _syncCore.Launch();
            logger.Verbose("service started");
        }

        /// <summary>
        /// The timer is disposed first so it can't relaunch a sync during shutdown. Logging shuts
        /// down last so the earlier steps can still log.
        /// </summary>
        protected override void OnStop()
        {
            _retrySyncTimer?.Dispose();
            _syncCore?.Shutdown();
            _syncCore?.Dispose();
            _updateManager?.Dispose();
            _pipeServer?.Dispose();
            LogManager.Shutdown();
        }

        /// <summary>
        /// Drives OnStart outside the service control manager. The loop yields with Sleep(0), and
        /// OnStop is reached only after an exception escapes it.
        /// </summary>
        internal void TestStartupAndStop(string[] args)
        {
            this.OnStart(args);
            try
            {
                while (true)
                {
                    System.Threading.Thread.Sleep(0);
                }
            }
            catch (Exception e)
            {
                logger.Error("exception: " + e.Message);
            }
            this.OnStop();
        }

        /// <summary>
        /// The payload must match ShutdownMessage exactly. Stop goes through ServiceBase, so OnStop
        /// runs.
        /// </summary>
        private void OnPipeServerMessage(object sender, PipeMessageArgs args)
        {
            if (args.Data == ShutdownMessage)
            {
                Stop();
            }
        }

        /// <summary>
        /// The msiexec arguments install the package with no UI (/qn) and no reboot (/norestart),
        /// and write a verbose log to the installer log path. The process is not waited on. A
        /// Win32Exception, raised when msiexec cannot be launched, is logged instead of thrown.
        /// </summary>
        private void OnAppUpdateAvailable(object sender, AppUpdateAvailableArgs e)
        {
            try
            {
                var installerArgs = "/i \"" + e.InstallerPath + "\" /norestart /qn /L*V \"" + ServiceSettings.DefaultInstallerLogPath() + "\"";
                logger.Info("starting: Msiexec.exe " + installerArgs);
                Process.Start("Msiexec.exe", installerArgs);
                logger.Info("installing update...");
            }
            catch (Win32Exception ex)
            {
                logger.Error("update install error: " + ex.Message);
            }
        }

        /// <summary>
        /// Any previous timer is closed before a new one replaces it. AutoReset false makes the
        /// timer fire once, so the next wait starts only when the next sync finishes. For example,
        /// UpdateEveryMins_ = 15 gives 900000 ms.
        /// </summary>
        private void OnSyncFinished(object sender, EventArgs e)
        {
            _retrySyncTimer?.Close();
            TimeSpan period = TimeSpan.FromMinutes(_config.UpdateEveryMins_);
            _retrySyncTimer = new Timer(period.TotalMilliseconds);
            _retrySyncTimer.AutoReset = false;
            _retrySyncTimer.Elapsed += OnRetrySyncTimer;
            _retrySyncTimer.Start();
        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread, so the relaunch happens off the thread that
        /// raised SyncFinished.
        /// </summary>
        private void OnRetrySyncTimer(object sender, EventArgs e)
        {
            _retrySyncTimer.Stop();
            _syncCore.Launch();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "GarmeMex";
        }
    }
}
