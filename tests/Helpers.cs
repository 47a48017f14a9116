using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Win32;
using Welberen.Loader;
using Xunit;

// The tests change environment variables of the process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welberen.Loader.Tests
{
    static class Helpers
    {
        public static readonly string Installer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CampaignsStandIn.exe");

        public static ReleaseInfo RecordOf(string path, string version)
        {
            using (SHA256 sha = SHA256.Create())
                return new ReleaseInfo { Version = version, Size = new FileInfo(path).Length, Sha256 = string.Concat(sha.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2"))) };
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Runs stubs/release_server.py for the installer and points LOADER_RELEASE_URL at it.
    /// </summary>
    sealed class ReleaseServer : IDisposable
    {
        private readonly Process process;

        public ReleaseServer(string version, string installer)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(root, "stubs", "release_server.py") + "\" 0 " + version + " \"" + installer + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Environment.SetEnvironmentVariable("LOADER_RELEASE_URL", process.StandardOutput.ReadLine());
        }

        public void Dispose() { process.Kill(); process.Dispose(); }
    }

    /// <summary>
    /// Gives a test its own per-user data folder, and the test run its own registry.
    /// </summary>
    sealed class UserFolders : IDisposable
    {
        public readonly string Root = Helpers.NewFolder();

        static UserFolders()
        {
            // Mono keeps the current user's registry under the home folder it read at start.
            Type handler = typeof(RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler");
            if (handler != null) handler.GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Helpers.NewFolder());
        }

        public UserFolders() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root); }

        public string Installed { get { return Path.Combine(Root, "Programs", "whatsappplus-company", "وتساب بلس SELTAVEX.exe"); } }

        public void Dispose() { Directory.Delete(Root, true); }
    }
}
