/*
 * The client of the company's update service. Check reads the release record (JSON with the keys
 * version, size, sha256 and url) from the address in LOADER_RELEASE_URL, or the company's default,
 * and validates it with ReleasePolicy. Download streams the installer into a new folder of its own
 * under the temp folder, reports progress, and removes what it wrote when it fails or is cancelled.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Welberen.Loader
{
    [DataContract]
    public sealed class ReleaseInfo
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        /// <summary>
        /// The installer's address; Check resolves a relative one against the record's address.
        /// </summary>
        [DataMember(Name = "url")] public string Url { get; set; }
    }

    public sealed class DownloadProgress
    {
        public int Percent { get; set; }
        public long Bytes { get; set; }
        public long Total { get; set; }
    }

    public static class ReleasePolicy
    {
        public static void ValidateDownload(ReleaseInfo release)
        {
            Version version;
            if (release == null || !Version.TryParse(release.Version, out version) || release.Size <= 0 || release.Sha256 == null || !Regex.IsMatch(release.Sha256, @"\A[0-9a-f]{64}\z"))
                throw new InvalidDataException("بيانات الإصدار من خادم الشركة غير صالحة؛ لن يتم التنزيل.");
        }

        /// <summary>
        /// A version a that does not parse is never newer; a parsed a is newer than a b that is null
        /// or does not parse.
        /// </summary>
        public static bool Newer(string a, string b)
        {
            Version left, right;
            if (!Version.TryParse(a, out left)) return false;
            return !Version.TryParse(b, out right) || left > right;
        }
    }

    public sealed class LoaderService : IDisposable
    {
        /// <summary>
        /// A request, or a download that receives nothing, for this long ends as cancelled.
        /// </summary>
        private static readonly TimeSpan Stall = TimeSpan.FromSeconds(30);
        private readonly Uri address = new Uri(Environment.GetEnvironmentVariable("LOADER_RELEASE_URL") ?? "https://company.example/loader/latest.json");
        private readonly HttpClient client = new HttpClient { Timeout = Stall };

        public async Task<ReleaseInfo> Check(CancellationToken token)
        {
            using (HttpResponseMessage response = await client.GetAsync(address, token))
            {
                ReleaseInfo release = (ReleaseInfo)new DataContractJsonSerializer(typeof(ReleaseInfo)).ReadObject(await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync());
                ReleasePolicy.ValidateDownload(release);
                release.Url = new Uri(address, release.Url).AbsoluteUri;
                return release;
            }
        }

        public async Task<string> Download(ReleaseInfo release, IProgress<DownloadProgress> progress, CancellationToken token)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), path = Path.Combine(folder, "setup.exe");
            Directory.CreateDirectory(folder);
            using (CancellationTokenSource stall = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                try
                {
                    stall.CancelAfter(Stall);
                    using (HttpResponseMessage response = await client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, stall.Token))
                    // A read that hangs may ignore the token, so cancelling also closes the response.
                    using (stall.Token.Register(response.Dispose))
                    using (Stream source = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
                    using (FileStream target = File.Create(path))
                    {
                        byte[] buffer = new byte[81920];
                        long bytes = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, stall.Token)) > 0)
                        {
                            stall.CancelAfter(Stall);
                            await target.WriteAsync(buffer, 0, read, stall.Token);
                            bytes += read;
                            if (progress != null) progress.Report(new DownloadProgress { Bytes = bytes, Total = release.Size, Percent = (int)Math.Min(100, bytes * 100 / release.Size) });
                        }
                    }
                    stall.Token.ThrowIfCancellationRequested();
                    return path;
                }
                catch (Exception error)
                {
                    Directory.Delete(folder, true);
                    if (stall.IsCancellationRequested && !(error is OperationCanceledException)) throw new OperationCanceledException(stall.Token);
                    throw;
                }
            }
        }

        public void Dispose() { client.Dispose(); }
    }
}
