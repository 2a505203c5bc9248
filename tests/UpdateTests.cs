/*
 * Drives the update path end to end against a TestServer. It fetches Update.json with
 * DownloadManager.DownloadString, parses it with JsonParser, downloads the zip named under
 * download_url_x86, and extracts it with ZipStorer over an older copy of the file. A second test
 * checks that a missing resource gives null from DownloadString and false from the download's
 * completion callback.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Updater.Compression;
using Updater.HTTP;
using Updater.Json;
using Xunit;

namespace Updater.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Wraps DownloadFileAsync's callbacks in a Task: the completion bool resolves the Task.
        /// Progress values are added under a lock because the test reads the same list from its own
        /// thread while the callbacks add to it.
        /// </summary>
        private static Task<bool> Download(string url, string zipPath, List<int> progress)
        {
            var finished = new TaskCompletionSource<bool>();
            DownloadManager.DownloadFileAsync(url, zipPath, p => { lock (progress) progress.Add(p); }, finished.SetResult);
            return finished.Task;
        }

        private static byte[] BuildZip()
        {
            using (var stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    // An explicit folder entry, whose name ends in a slash, exercises the
                    // directory branch of the extraction loop.
                    archive.CreateEntry("sub/");
                    using (var writer = new StreamWriter(archive.CreateEntry("sub/player.dll").Open()))
                    {
                        writer.Write("new version");
                    }
                }

                return stream.ToArray();
            }
        }

        [Fact]
        public async Task UpdateDownloadsAndExtractsTheZipNamedInUpdateJson()
        {
            var files = new Dictionary<string, byte[]> { ["/u.zip"] = BuildZip() };
            using (var server = new TestServer(files))
            {
                files["/Update.json"] = Encoding.UTF8.GetBytes(
                    "{\"version\": \"2.0\", \"download_url_x86\": \"" + server.Url + "u.zip\"}");
                var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
                Directory.CreateDirectory(Path.Combine(folder, "sub"));
                // The old content is longer than the new, so if extraction did not truncate the
                // file, a leftover tail would make the final assertion fail.
                File.WriteAllText(Path.Combine(folder, "sub", "player.dll"), "old version, longer than the new one");
                var zipTemp = Path.Combine(folder, "Update.zip");

                var json = DownloadManager.DownloadString(server.Url + "Update.json");
                var data = (Dictionary<string, object>) JsonParser.ParseValue(json);
                var progress = new List<int>();
                Assert.True(await Download((string) data["download_url_x86"], zipTemp, progress));
                // The progress events are posted apart from the completion, so they may come after it.
                Assert.True(SpinWait.SpinUntil(() => { lock (progress) return progress.Contains(100); }, 5000));

                using (var zip = ZipStorer.Open(zipTemp, FileAccess.Read))
                {
                    foreach (var entry in zip.ReadCentralDir())
                    {
                        var target = Path.Combine(folder, entry.FileNameInZip);
                        // Folder entries end in a slash and are only created, never passed to
                        // ExtractFile.
                        if (target.EndsWith("/"))
                            Directory.CreateDirectory(target);
                        else
                            zip.ExtractFile(entry, target);
                    }
                }

                Assert.Equal("new version", File.ReadAllText(Path.Combine(folder, "sub", "player.dll")));
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task DownloadErrorsGiveNullOrUnfinished()
        {
            using (var server = new TestServer(new Dictionary<string, byte[]>()))
            {
                var zipTemp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Assert.Null(DownloadManager.DownloadString(server.Url + "missing.json"));
                // An empty URL must also finish with false instead of throwing.
                Assert.False(await Download("", zipTemp, new List<int>()));
                Assert.False(await Download(server.Url + "missing.zip", zipTemp, new List<int>()));
                // A failed download may still leave a file at zipTemp, so it is removed;
                // File.Delete does nothing when no file exists.
                File.Delete(zipTemp);
            }
        }
    }
}
