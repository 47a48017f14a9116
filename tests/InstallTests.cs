/*
 * Exercises the path from release record to running program: the service checks and downloads,
 * then InstalledApp installs, finds, reads the version of and opens the program, each test inside
 * a fresh per-user folder from UserFolders. The tests expect Install to refuse an installer whose
 * record does not match it, to keep an installed program newer than the release, and to report the
 * installer's exit code when it fails. Find is expected to prefer the install location from the
 * program's uninstall entry in the current user's registry.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace Welberen.Loader.Tests
{
    public class InstallTests
    {
        [Fact]
        public async Task ChecksDownloadsInstallsAndOpensTheProgram()
        {
            using (var user = new UserFolders())
            using (var server = new ReleaseServer("0.6.1", Helpers.Installer))
            using (var service = new LoaderService())
            {
                // The per-user folder is new and empty here, so opening must fail with
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => InstalledApp.Open());
                ReleaseInfo release = await service.Check(CancellationToken.None);
                // A null progress is allowed; Download then skips reporting.
                string setup = await service.Download(release, null, CancellationToken.None);
                await InstalledApp.Install(setup, release);
                // The installer copies itself under LocalApplicationData, which on Mono follows
                // XDG_DATA_HOME, the variable UserFolders points at Root.
                Assert.Equal(user.Installed, InstalledApp.Find());
                Assert.Equal("0.6.1", InstalledApp.VersionOf(InstalledApp.Find()));
                // Installing the same version again runs past the check for the running program.
                await InstalledApp.Install(setup, release);
                InstalledApp.Open();
                string trace = Path.Combine(Path.GetDirectoryName(user.Installed), "ran.txt");
                // Open may return before the program writes its trace, so this polls up to 100
                // times at 100 ms, about ten seconds.
                for (int i = 0; i < 100 && !File.Exists(trace); i++) await Task.Delay(100);
                Assert.True(File.Exists(trace));
                // Download leaves its folder in place on success, so the test removes it.
                Directory.Delete(Path.GetDirectoryName(setup), true);
            }
        }

        [Fact]
        public async Task InstallerOfAnotherVersionIsRefused()
        {
            using (var user = new UserFolders())
            {
                // The same installer was accepted as 0.6.1 above, so a record naming 0.7.0 must be
                // refused and nothing installed.
                await Assert.ThrowsAsync<InvalidDataException>(() => InstalledApp.Install(Helpers.Installer, Helpers.RecordOf(Helpers.Installer, "0.7.0")));
                Assert.Null(InstalledApp.Find());
            }
        }

        [Fact]
        public async Task NewerInstalledProgramIsKept()
        {
            using (var user = new UserFolders())
            {
                // The test assembly's ProductVersion is 1.0.0.
                Directory.CreateDirectory(Path.GetDirectoryName(user.Installed));
                // A copy of the test assembly, version 1.0.0, sits where the program installs, so
                // the 0.6.1 release is older.
                File.Copy(typeof(InstallTests).Assembly.Location, user.Installed);
                await InstalledApp.Install(Helpers.Installer, Helpers.RecordOf(Helpers.Installer, "0.6.1"));
                // Install must leave the newer copy in place rather than overwrite it.
                Assert.Equal("1.0.0", InstalledApp.VersionOf(InstalledApp.Find()));
            }
        }

        [Fact]
        public async Task InstallerThatFailsIsReported()
        {
            using (var user = new UserFolders())
            {
                // A file where the programs folder belongs keeps the installer from writing.
                File.WriteAllText(Path.Combine(user.Root, "Programs"), "");
                // The installer exits 1 when it cannot create its folder; Install is expected to
                // put that code in parentheses in its message.
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => InstalledApp.Install(Helpers.Installer, Helpers.RecordOf(Helpers.Installer, "0.6.1")));
                Assert.Contains("(1)", error.Message);
            }
        }

        [Fact]
        public void FindUsesTheInstallLocationOfTheProgramsUninstallEntry()
        {
            using (var user = new UserFolders())
            {
                const string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
                // Both entries point at a folder holding the program under the same file name;
                // only the one whose DisplayName is the program's name should count.
                foreach (string name in new[] { "Other", "وتساب بلس SELTAVEX" })
                {
                    string folder = Path.Combine(user.Root, name);
                    Directory.CreateDirectory(folder);
                    File.Copy(Helpers.Installer, Path.Combine(folder, "وتساب بلس SELTAVEX.exe"));
                    using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(uninstall + name))
                    {
                        entry.SetValue("DisplayName", name);
                        entry.SetValue("InstallLocation", folder);
                    }
                }
                // Registry keys outlive the test's folder, so they are removed even when the
                // assertion fails.
                try { Assert.Equal(Path.Combine(user.Root, "وتساب بلس SELTAVEX", "وتساب بلس SELTAVEX.exe"), InstalledApp.Find()); }
                finally { Registry.CurrentUser.DeleteSubKeyTree(uninstall + "Other"); Registry.CurrentUser.DeleteSubKeyTree(uninstall + "وتساب بلس SELTAVEX"); }
            }
        }
    }
}
