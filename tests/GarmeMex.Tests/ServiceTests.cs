/*
 * Runs the service in-process through the same OnStart and OnStop calls the service host makes,
 * and judges it by what it writes to its log file. Each test starts with no settings file and no
 * log, and with its own pipe name, because the constructor deletes both default files and replaces
 * the static Service.PipeName. StartedService makes OnStart callable and signals an event once
 * OnStop has run, so tests can wait for shutdown. WaitForLog polls the log until a pattern has
 * matched enough times.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using GarmeMex.Stubs;
using Xunit;

namespace GarmeMex.Tests
{
    /// <summary>
    /// Service.OnStart and OnStop as the service host calls them. With no -c on the test host's
    /// command line, the service reads the default settings file.
    /// </summary>
    [Collection("ldap")]
    public class ServiceTests
    {
        /// <summary>
        /// Makes the protected OnStart callable from tests and records when the service has
        /// stopped.
        /// </summary>
        private class StartedService : Service
        {
            public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();

            public void Start() => OnStart(new string[0]);

            /// <summary>
            /// base.OnStop runs before the event is set, so a caller waiting on Stopped sees the
            /// base stop already finished.
            /// </summary>
            protected override void OnStop()
            {
                base.OnStop();
                Stopped.Set();
            }
        }

        private readonly LdapFixture _ldap;
        private readonly string _settingsPath = ServiceSettings.DefaultUsersConfigPath();
        private readonly string _logPath = ServiceSettings.DefaultLogPath();

        public ServiceTests(LdapFixture ldap)
        {
            _ldap = ldap;
            Directory.CreateDirectory(ServiceSettings.DefaultAppDataPath());
            File.Delete(_settingsPath);
            File.Delete(_logPath);
            // PipeName is static, so it is set again for every test instance; shutdown messages
            // then reach only this test's service.
            Service.PipeName = "GarmeMexTest" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Reads the whole log again every 200 ms and counts regex matches, returning true once
        /// there are at least count of them or false when the time runs out; count 2 with "Sync
        /// completed" waits for the second sync.
        /// </summary>
        private bool WaitForLog(string pattern, int count, int seconds)
        {
            for (var deadline = DateTime.Now.AddSeconds(seconds); DateTime.Now < deadline; Thread.Sleep(200))
            {
                // FileShare.ReadWrite lets the service keep writing while the log is read, and
                // OpenOrCreate makes a log not yet written read as empty instead of throwing.
                using (var reader = new StreamReader(new FileStream(_logPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
                {
                    if (Regex.Matches(reader.ReadToEnd(), pattern).Count >= count)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        [Fact]
        public void WithoutSettingsFileWritesStarterAndStaysUpUnconfigured()
        {
            var service = new StartedService();
            service.Start();

            // With no settings file, OnStart writes a starter file that contains a BearerToken
            // entry.
            Assert.Contains("BearerToken =", File.ReadAllText(_settingsPath));
            Assert.True(WaitForLog("The service is not configured properly and will not do anything", 1, 5));
            // The unconfigured service still runs, so Stopped must not be set until the shutdown
            // message arrives through the pipe.
            Assert.False(service.Stopped.IsSet);
            PipeClient.Send(Service.PipeName, Service.ShutdownMessage);
            Assert.True(service.Stopped.Wait(30000));
        }

        [Fact]
        public void ConfiguredServiceResyncsOnTimerAndStopsThroughPipe()
        {
            _ldap.Reset();
            var url = $"http://127.0.0.1:{SyncTests.FreePort()}/v2/";
            // UpdateEveryMins=1 makes the timer start a second sync inside the 90-second wait
            // below.
            File.WriteAllText(_settingsPath, $"LDAP={_ldap.LdapPath}\nDomainUrl={url}\nBearerToken=token\n" +
                "DryRun=false\nUpdateEveryMins=1\nAutoUpdate=false\n");
            using (var scim = new ScimServer(url, "token", new string[0]))
            {
                scim.Start();
                var service = new StartedService();
                service.Start();
                Assert.True(WaitForLog("Sync completed", 1, 30));

                _ldap.Modify("dn: cn=Ivan Ivanov,ou=Users,dc=garmemex,dc=local\nchangetype: modify\nreplace: title\ntitle: Lead\n");
                // The second "Sync completed" comes from the timer, after the title change made
                // above.
                Assert.True(WaitForLog("Sync completed", 2, 90));
                // One second is enough, because the update line is written before that sync's
                // completion line, which was already matched.
                Assert.True(WaitForLog(@"Update user: ivanov@garmemex.local \(title: Engineer -> Lead\)", 1, 1));

                // Stops the service by a path other than a direct pipe send, and the test then
                // waits for OnStop to run.
                ProjectInstaller.shutdownLaunchedProcess();
                Assert.True(service.Stopped.Wait(30000));
            }
        }

        [Fact]
        public void InstallRunsAsTheGivenAccountElseLocalSystem()
        {
            // The account is read after Install, so it shows the choice made from the Username and
            // Password context parameters.
            ServiceAccount AccountAfterInstall(params string[] parameters)
            {
                var installer = new ProjectInstaller { Context = new InstallContext(null, parameters) };
                // Mono's Installer.Install registers nothing; the account is chosen before it.
                installer.Install(new Hashtable());
                return installer.Installers.OfType<ServiceProcessInstaller>().Single().Account;
            }

            Assert.Equal(ServiceAccount.User, AccountAfterInstall("Username=svc", "Password=pw"));
            // Without Password, the account falls back to LocalSystem even though Username is
            // given.
            Assert.Equal(ServiceAccount.LocalSystem, AccountAfterInstall("Username=svc"));
        }
    }
}
