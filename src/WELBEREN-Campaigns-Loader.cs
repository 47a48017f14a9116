/*
 * Verifies and installs a downloaded desktop installer, then locates and launches the installed
 * program. Install runs the steps in order: it checks the release record and the file's size and
 * SHA-256, matches the installer's version to the release, and skips the install if
 * ReleasePolicy.Newer accepts the installed version. It then refuses while the installed
 * executable is running, runs the installer silently and re-checks what ended up installed. Find
 * is shared by Install and Open, and Main loads the window from an embedded XAML resource.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using Microsoft.Win32;

namespace Welberen.Loader
{
    public static class InstallerIntegrity
    {
        /// <summary>
        /// Runs ReleasePolicy.ValidateDownload first, then compares the size and the hash; a wrong
        /// size short-circuits before the file is hashed.
        /// </summary>
        public static void Verify(string path, ReleaseInfo release)
        {
            ReleasePolicy.ValidateDownload(release);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                // The hash becomes dashless lowercase hex and is compared exactly, so
                // release.Sha256 must be lowercase; bytes AB 01 give "AB-01", then "ab01".
                if (stream.Length != release.Size || BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != release.Sha256) throw new InvalidDataException("بصمة الملف أو حجمه غير مطابقين؛ لن يتم تثبيته.");
            }
        }
    }

    public static class InstalledApp
    {
        /// <summary>
        /// Checks the default per-user folder first, then the InstallLocation of every current-user
        /// uninstall entry with the matching display name. Returns the first candidate whose
        /// executable exists, or null.
        /// </summary>
        public static string Find()
        {
            List<string> roots = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "whatsappplus-company") };
            using (RegistryKey uninstall = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (uninstall != null) foreach (string name in uninstall.GetSubKeyNames())
                    using (RegistryKey item = uninstall.OpenSubKey(name))
                    {
                        // A missing or non-string DisplayName fails the comparison and is skipped.
                        if (item == null || item.GetValue("DisplayName", "") as string != "وتساب بلس SELTAVEX") continue;
                        string loc = item.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrWhiteSpace(loc)) roots.Add(loc);
                    }
            }
            return roots.Select(p => Path.Combine(p, "وتساب بلس SELTAVEX.exe")).FirstOrDefault(File.Exists);
        }

        public static string VersionOf(string path)
        {
            // A null path passes through as null, and ProductVersion itself may be null.
            return path == null ? null : FileVersionInfo.GetVersionInfo(path).ProductVersion;
        }

        public static async Task Install(string setup, ReleaseInfo release)
        {
            // This handle stays open through verification and launch; sharing only Read refuses
            // writers meanwhile.
            using (FileStream preverifiedHandle = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                InstallerIntegrity.Verify(setup, release);
                string expected = release.Version;
                Version expectedVersion, installerVersion;
                if (!Version.TryParse(expected, out expectedVersion) || !Version.TryParse(FileVersionInfo.GetVersionInfo(setup).ProductVersion, out installerVersion) || expectedVersion.Major != installerVersion.Major || expectedVersion.Minor != installerVersion.Minor || expectedVersion.Build != installerVersion.Build) throw new InvalidDataException("نسخة ملف التثبيت لا تطابق الإصدار المطلوب.");
                string current = Find();
                if (current != null && ReleasePolicy.Newer(VersionOf(current), expected)) return;
                if (current != null)
                    foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("وتساب بلس SELTAVEX.exe")))
                        using (process)
                        {
                            try
                            {
                                // The exception thrown here is caught by the
                                // InvalidOperationException handler below and rethrown, because
                                // the process has not exited.
                                if (!process.HasExited && string.Equals(process.MainModule.FileName, current, StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidOperationException("أغلق برنامج الحملات أولاً ثم أعد التثبيت.");
                            }
                            catch (Win32Exception) { if (!process.HasExited) throw new InvalidOperationException("أغلق برنامج الحملات أولاً ثم أعد التثبيت."); }
                            catch (InvalidOperationException) { if (!process.HasExited) throw; }
                        }
                Process p = Process.Start(new ProcessStartInfo(setup, "/S /currentuser") { UseShellExecute = true });
                // Shell-executed starts can return null instead of a process.
                if (p == null) throw new InvalidOperationException("تعذر بدء التثبيت.");
                using (p)
                {
                    // Waits on a pool thread; after ConfigureAwait(false), the remaining code may
                    // not run on the UI thread.
                    await Task.Run(() => p.WaitForExit()).ConfigureAwait(false);
                    if (p.ExitCode != 0) throw new InvalidOperationException("لم يكتمل التثبيت (" + p.ExitCode + "). أعد المحاولة.");
                }
                current = Find();
                // Re-locates the executable, because installing can change which candidate exists.
                if (current == null || ReleasePolicy.Newer(expected, VersionOf(current))) throw new InvalidOperationException("لم نتأكد من تثبيت الإصدار المطلوب؛ أعد التثبيت.");
            }
        }

        public static void Open()
        {
            string path = Find();
            if (path == null) throw new InvalidOperationException("البرنامج غير مثبت بعد.");
            // Throws when nothing is installed rather than starting nothing.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }

    public static class Entry
    {
        /// <summary>
        /// WPF needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application app = new Application();
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Loader.xaml"))
            {
                Window window = (Window)XamlReader.Load(stream);
                // Preview mode needs exactly one argument, equal to "--preview".
                new LoaderWindow(window, args.Length == 1 && args[0] == "--preview");
                app.Run(window);
            }
        }
    }
}
