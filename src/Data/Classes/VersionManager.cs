using FenroTor.Data.Modules;
using System;
using System.Reflection;
using Version = FenroTor.Data.Classes.Version;

namespace FenroTor.Data.Classes
{
    class VersionManager
    {
        // Singleton instance
        private static readonly Lazy<VersionManager> _instance = new Lazy<VersionManager>(() => new VersionManager());

        public static VersionManager Instance => _instance.Value;

        // Current application version (read-only)
        private readonly Version _currentVersion = ReadAssemblyVersion();

        private VersionManager() { }

        private static Version ReadAssemblyVersion()
        {
            System.Version _Version = Assembly.GetExecutingAssembly().GetName().Version;
            return new Version(_Version.Major, _Version.Minor, _Version.Build, _Version.Revision);
        }

        // Returns current assembly version
        public Version GetCurrentVersion()
        {
            return _currentVersion;
        }

        // Returns current assembly version as string
        public string GetCurrentVersionString()
        {
            return _currentVersion.ToString();
        }

        // Compares remote version with current assembly version
        bool IsNewerVersion(Version p_RemoteVersion)
        {
            // Treat null remote version as not newer, but don't throw
            if (p_RemoteVersion == null)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "VersionManager. Remote version is null.", true));
                return false;
            }

            bool _Result = p_RemoteVersion > _currentVersion;
            Logger.Instance.Log(new LogMessage(LogTypes.Debug, "VersionManager. Comparing Versions " + (_Result ? "update available" : "up to date"), true));
            return _Result;
        }

        // Parses remote version string and compares with current assembly version
        public bool IsNewerVersion(string p_RemoteVersion)
        {
            if (String.IsNullOrWhiteSpace(p_RemoteVersion))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "VersionManager. Remote version string is null or empty.", true));
                return false;
            }

            if (!Version.TryParse(p_RemoteVersion, out Version _RemoteVersion))
            {
                // If parsing fails, treat as not newer and avoid throwing
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "VersionManager. Failed to parse remote version: \"" + p_RemoteVersion + "\"", true));
                return false;
            }

            // Delegate comparison to existing implementation
            return IsNewerVersion(_RemoteVersion);
        }
    }
}
