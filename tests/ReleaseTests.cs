/*
 * Covers the service's release check and download against the python release server,
 * InstallerIntegrity's checks of a file against its record, and ReleasePolicy.Newer. The download
 * tests assert the exact bytes, a folder of its own directly under the temp folder, and a last
 * report of 100 percent; a cancelled download must throw and leave no setup.exe behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Welberen.Loader.Tests
{
    public class ReleaseTests
    {
        /// <summary>
        /// Reports at once, on the downloading thread.
        /// </summary>
        sealed class Reporter : IProgress<DownloadProgress>
        {
            /// <summary>
            /// Report calls this directly rather than posting to a captured context as
            /// Progress&lt;T&gt; may, so a cancel made here takes effect before Download's next
            /// read.
            /// </summary>
            public Action<DownloadProgress> Handler;
            public void Report(DownloadProgress value) { Handler(value); }
        }

        [Fact]
        public async Task CheckReturnsTheServedRecord()
        {
            using (var server = new ReleaseServer("0.6.1", Helpers.Installer))
            using (var service = new LoaderService())
            {
                ReleaseInfo release = await service.Check(CancellationToken.None);
                ReleaseInfo expected = Helpers.RecordOf(Helpers.Installer, "0.6.1");
                Assert.Equal(new[] { "0.6.1", expected.Sha256 }, new[] { release.Version, release.Sha256 });
                Assert.Equal(expected.Size, release.Size);
                // Check resolves the record's url against the record's address; the server is
                // expected to serve the installer under its file name beside release.json.
                Assert.Equal(Environment.GetEnvironmentVariable("LOADER_RELEASE_URL").Replace("release.json", "CampaignsStandIn.exe"), release.Url);
            }
        }

        [Fact]
        public async Task DownloadWritesTheInstallerIntoItsOwnFolder()
        {
            using (var server = new ReleaseServer("0.6.1", Helpers.Installer))
            using (var service = new LoaderService())
            {
                ReleaseInfo release = await service.Check(CancellationToken.None);
                var reports = new List<DownloadProgress>();
                string path = await service.Download(release, new Reporter { Handler = reports.Add }, CancellationToken.None);
                Assert.Equal(File.ReadAllBytes(Helpers.Installer), File.ReadAllBytes(path));
                // The folder holds only setup.exe, so deleting the whole folder removes nothing
                // else.
                Assert.Equal(new[] { path }, Directory.GetFileSystemEntries(Path.GetDirectoryName(path)));
                // GetTempPath ends with a separator and GetDirectoryName does not, hence the trim.
                Assert.Equal(Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar), Path.GetDirectoryName(Path.GetDirectoryName(path)));
                // Percent is bytes * 100 / Size capped at 100, so it reaches 100 only once all
                // Size bytes have arrived.
                Assert.Equal(100, reports.Last().Percent);
                Assert.Equal(release.Size, reports.Last().Bytes);
                InstallerIntegrity.Verify(path, release);
                Directory.Delete(Path.GetDirectoryName(path), true);
            }
        }

        [Fact]
        public async Task CancelledDownloadThrowsAndLeavesNoFile()
        {
            using (var server = new ReleaseServer("0.6.1", Helpers.Installer))
            using (var service = new LoaderService())
            using (var cancellation = new CancellationTokenSource())
            {
                ReleaseInfo release = await service.Check(CancellationToken.None);
                // Temp subfolders holding a setup.exe are counted before and after; parallel tests
                // are off, so no other test adds one meanwhile.
                Func<string[]> downloads = () => Directory.GetDirectories(Path.GetTempPath()).Where(d => File.Exists(Path.Combine(d, "setup.exe"))).ToArray();
                string[] before = downloads();
                // The first progress report cancels the token; Download's catch deletes its folder
                // and rethrows, and ThrowsAny also accepts TaskCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.Download(release, new Reporter { Handler = p => cancellation.Cancel() }, cancellation.Token));
                Assert.Equal(before, downloads());
            }
        }

        [Fact]
        public void VerifyRefusesAWrongFileOrAnInvalidRecord()
        {
            ReleaseInfo good = Helpers.RecordOf(Helpers.Installer, "0.6.1");
            InstallerIntegrity.Verify(Helpers.Installer, good);
            // Each record breaks one rule: size off by one, wrong hash, uppercase hex, a version
            // that does not parse, zero size, and no record at all.
            ReleaseInfo[] bad =
            {
                new ReleaseInfo { Version = "0.6.1", Size = good.Size + 1, Sha256 = good.Sha256 },
                new ReleaseInfo { Version = "0.6.1", Size = good.Size, Sha256 = new string('0', 64) },
                new ReleaseInfo { Version = "0.6.1", Size = good.Size, Sha256 = good.Sha256.ToUpperInvariant() },
                new ReleaseInfo { Version = "latest", Size = good.Size, Sha256 = good.Sha256 },
                new ReleaseInfo { Version = "0.6.1", Size = 0, Sha256 = good.Sha256 },
                null,
            };
            foreach (ReleaseInfo release in bad) Assert.Throws<InvalidDataException>(() => InstallerIntegrity.Verify(Helpers.Installer, release));
        }

        /// <summary>
        /// Version compares numerically by part, so 0.10.0 beats 0.9.0 though it sorts lower as
        /// text; equal versions are not newer, and a null b counts as oldest.
        /// </summary>
        [Theory]
        [InlineData("0.10.0", "0.9.0", true)]
        [InlineData("0.6.1", "0.6.1", false)]
        [InlineData("0.6.1", null, true)]
        [InlineData("beta", null, false)]
        public void NewerComparesVersionsAndTreatsUnreadableOnesAsOldest(string a, string b, bool newer)
        {
            Assert.Equal(newer, ReleasePolicy.Newer(a, b));
        }
    }
}
