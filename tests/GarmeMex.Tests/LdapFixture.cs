using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarmeMex.Tests
{
    /// <summary>
    /// Runs the Active Directory stand-in (stubs/ldap/ldap.sh: slapd with the seed tree
    /// dc=garmemex,dc=local) on 127.0.0.1, port 3890 or GARMEMEX_LDAP_PORT, for one collection of
    /// tests. Anonymous binds read it; Modify writes as cn=admin,dc=garmemex,dc=local.
    /// </summary>
    public class LdapFixture : IDisposable
    {
        /// <summary>
        /// Found once, on first use of the type; if no folder up the tree has stubs, the
        /// DirectoryNotFoundException surfaces as a TypeInitializationException.
        /// </summary>
        public static string StubsDir { get; } = FindStubsDir();

        /// <summary>
        /// An unset or non-numeric variable gives 3890.
        /// </summary>
        public static int Port =>
            int.TryParse(Environment.GetEnvironmentVariable("GARMEMEX_LDAP_PORT"), out int port) ? port : 3890;

        public string LdapPath => $"LDAP://127.0.0.1:{Port}/dc=garmemex,dc=local";

        public LdapFixture()
        {
            Reset();
        }

        /// <summary>
        /// Restarts the stand-in with a fresh copy of the seed.
        /// </summary>
        public void Reset()
        {
            Run("bash", $"\"{Path.Combine(StubsDir, "ldap", "ldap.sh")}\" start");
        }

        /// <summary>
        /// Applies LDIF changes (changetype: add/modify/delete ...) as the admin.
        /// </summary>
        public void Modify(string ldif)
        {
            // -x makes a simple bind with the admin DN and password; the LDIF goes in on standard
            // input.
            Run("ldapmodify", $"-x -H ldap://127.0.0.1:{Port}/ -D cn=admin,dc=garmemex,dc=local -w secret", ldif);
        }

        public void Dispose()
        {
            Run("bash", $"\"{Path.Combine(StubsDir, "ldap", "ldap.sh")}\" stop");
        }

        private static void Run(string file, string arguments, string input = "")
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                // Reading stderr asynchronously while stdout is read to the end keeps the child
                // from blocking on a full stderr pipe.
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(input);
                // Closing stdin gives the tool end of input; with the default empty input, ldap.sh
                // gets an empty stdin.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(
                        $"{file} {arguments} exited with {process.ExitCode}: {error.Result}{output}");
                }
            }
        }

        private static string FindStubsDir()
        {
            // Walks from the test binaries' folder up to the root and takes the nearest ancestor
            // that contains a stubs folder.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                {
                    return Path.Combine(dir.FullName, "stubs");
                }
            }
            throw new DirectoryNotFoundException("no stubs folder above " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }

    [CollectionDefinition("ldap")]
    public class LdapCollection : ICollectionFixture<LdapFixture>
    {
    }
}
