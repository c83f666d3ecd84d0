/*
 * Derives the executable location and version from the running assembly, and builds the users
 * config, log and installer log paths under one folder inside the machine-wide common application
 * data directory. An install ID is read from a file in that folder, or generated and saved there
 * once. InstallId and UserAgent both report it, so LoadInstallId has to run before either of them
 * is used.
 */
using System;
using System.IO;
using System.Reflection;

namespace GarmeMex
{
    public class ServiceSettings
    {
        static string installId = "";

        public static string CurrentExePath()
        {
            return Assembly.GetExecutingAssembly().Location;
        }

        public static string CurrentExeFolderPath()
        {
            return Path.GetDirectoryName(ServiceSettings.CurrentExePath());
        }

        public static Version Version()
        {
            return Assembly.GetExecutingAssembly().GetName().Version;
        }

        public static string DefaultUsersConfigPath()
        {
            return Path.Combine(DefaultAppDataPath(), @"AD_Users.config");
        }

        public static string DefaultLogPath()
        {
            return Path.Combine(DefaultAppDataPath(), @"GarmeMex.log");
        }

        public static string DefaultInstallerLogPath()
        {
            return Path.Combine(DefaultAppDataPath(), @"GarmeMexSetup.log");
        }

        public static string DefaultAppDataPath()
        {
            var commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(Path.Combine(commonAppDataPath, @"Yandex"), @"GarmeMex");
        }

        public static string InstallId()
        {
            return installId;
        }

        public static string UserAgent()
        {
            return String.Format("GarmeMex/{0} ({1})", ServiceSettings.Version(), installId);
        }
        
        public static void LoadInstallId()
        {
            const string uiFileName = "ui";
            var uiPath = Path.Combine(DefaultAppDataPath(), uiFileName);

            if (File.Exists(uiPath))
            {
                // Trimming spaces, tabs and line breaks means a hand-edited file with a trailing
                // newline still gives the same ID.
                installId = File.ReadAllText(uiPath).Trim(' ', '\r', '\n', '\t');

                return;
            }

            // A new ID is a GUID with its dashes removed, which leaves 32 hex digits.
            // File.WriteAllText needs the folder to exist already.
            installId = Guid.NewGuid().ToString();
            installId = installId.Replace("-", "");

            File.WriteAllText(uiPath, installId);
        }
    }
}
