/*
 * Runs a self-updating program over three launches, chosen by command-line arguments. Started with
 * neither argument, it copies its own executable to a fixed file in the temp folder, relaunches
 * that copy with -Update and the original path, and exits. The -Update run checks that the
 * original folder is writable and relaunches itself elevated if it is not. It then fetches an
 * update manifest, downloads the zip the manifest names and extracts it beside the original
 * executable. It finishes by starting the original with -Clean, which deletes the temp copy and
 * starts the player executable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Updater.Compression;
using Updater.Extensions;
using Updater.HTTP;
using Updater.Json;

namespace Updater
{
    public partial class MainWindow
    {
        /// <summary>
        /// Captured in the constructor on the thread that creates the window, so CheckInvokeOnUI
        /// can send work back to it from download threads.
        /// </summary>
        private readonly Dispatcher _dispatcher;

        public MainWindow()
        {
            InitializeComponent();
            _dispatcher = Dispatcher.CurrentDispatcher;

            var tempFolder = Path.GetTempPath();
            // Fixed names in the temp folder are shared by all launches, so each run can find the
            // copy and the zip made by an earlier one.
            TempUpdater = Path.Combine(tempFolder, "Updater.exe");
            ZipTemp = Path.Combine(tempFolder, "Update.zip");
        }

        private string TempUpdater { get; set; }
        private string ZipTemp { get; set; }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            string path = null;
            var update = false;
            var clean = false;

            var args = ((App) Application.Current).StartupArgs;
            // Falls back to the process's own arguments when App stored none.
            if (args.Length == 0)
            {
                args = Environment.GetCommandLineArgs();
            }

            // The first argument containing Update or Clean decides the mode and ends the scan.
            // For "-Update C:\App\Updater.exe", path becomes the next argument. A trailing
            // "-Update" with nothing after it leaves update false and falls through to RunCopy.
            for (var i = 0; i < args.Length; i++)
            {
                if (!args[i].Contains("Update"))
                {
                    if (!args[i].Contains("Clean"))
                    {
                        continue;
                    }

                    clean = true;
                    break;
                }

                if (i + 1 < args.Length)
                {
                    path = args[i + 1];
                }

                update = !path.IsNullOrEmpty();
                break;
            }

            if (update)
            {
                RunUpdate(path);
            }
            else
            {
                if (clean)
                {
                    RunClean();
                }
                else
                {
                    RunCopy();
                }
            }
        }

        private void RunUpdate(string path)
        {
            CheckInvokeOnUI(() => { CurrentText.Text = "Downloading Update"; });
            // Write access is tested on the folder holding the target executable, since extraction
            // writes there.
            if (!FileEx.CheckWriteAccess(Path.GetDirectoryName(path)))
            {
                // Without access, the work passes to an elevated copy of this process and this one
                // closes.
                RunAsAdmin(path);
                return;
            }

            Update(path);
        }

        private void RunCopy()
        {
            if (File.Exists(TempUpdater))
            {
                File.Delete(TempUpdater);
            }

            // Running the update from a temp copy means the executable in the program folder is
            // not the running image, so extraction can replace it.
            var currentFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe");
            File.Copy(currentFile, TempUpdater, true);
            Process.Start(TempUpdater, $"-Update \"{currentFile}\"");

            // Environment.Exit ends the process at once, without the normal window shutdown.
            Environment.Exit(0);
        }

        private void RunClean()
        {
            // The run that started this one may still hold the file, so an access error is
            // ignored; RunCopy deletes any leftover copy on a later run.
            if (File.Exists(TempUpdater))
            {
                try
                {
                    File.Delete(TempUpdater);
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // Looks for the first file in the program folder whose name ends with player.exe,
            // ignoring case; if none exists, the window just closes.
            var app = Directory.EnumerateFiles(AppDomain.CurrentDomain.BaseDirectory, "*.*").FirstOrDefaultEnumerable(x =>
                x.EndsWith("player.exe", StringComparison.InvariantCultureIgnoreCase));

            if (!app.IsNullOrEmpty())
            {
                Process.Start(app);
            }

            Close();
        }

        private void RunAsAdmin(string path)
        {
            // BaseDirectory is this process's own folder, so in the -Update run this relaunches
            // the temp copy with the same target path.
            var currentFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe");
            var args = $"-Update \"{path}\"";
            // The runas verb with UseShellExecute asks Windows for elevation; declining the prompt
            // raises Win32Exception, which is swallowed so this window still closes.
            try
            {
                new Process
                {
                    StartInfo =
                    {
                        FileName = currentFile,
                        Arguments = args,
                        Verb = "runas",
                        UseShellExecute = true
                    }
                }.Start();
            }
            catch (Win32Exception)
            {
            }

            Thread.Sleep(500);
            Close();
        }


        private void Update(string path)
        {
            Activate();
            // Network, parsing and download setup run on a thread-pool thread so the window stays
            // responsive; UI changes go through CheckInvokeOnUI.
            Task.Run(() =>
            {
                var json = DownloadManager.DownloadString("https://updates.example/player/main/Update.json");
                // A second manifest location is tried when the first returns nothing or text that
                // does not start with '{'.
                if (string.IsNullOrEmpty(json) || json[0] != '{')
                {
                    json = DownloadManager.DownloadString("https://updates.example/player/master/Update.json");
                }

                if (!string.IsNullOrEmpty(json))
                {
                    var data = JsonParser.ParseValue(json) as Dictionary<string, object>;

                    if (data is not null && data.TryGetValue("download_url_x86", out var urlObj))
                    {
                        // A zip left over from an earlier run is removed before the new download
                        // writes to the same path.
                        if (File.Exists(ZipTemp))
                        {
                            File.Delete(ZipTemp);
                        }

                        if (urlObj is string url && !url.IsNullOrEmpty() &&
                            url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        {

                            DownloadManager.DownloadFileAsync(url, ZipTemp, ProgressChanged,
                             finished =>
                             {
                                 if (finished)
                                 {
                                     DownloadCompleted(path);
                                 }
                                 else
                                 {
                                     CheckInvokeOnUI(() => { CurrentText.Text = "Update failed"; });
                                 }
                             });
                            // Returning here shows the failure message below only when no download
                            // started; after this, the callbacks report the result.
                            return;
                        }
                    }
                }

                CheckInvokeOnUI(() => { CurrentText.Text = "Update failed"; });
            });
        }

        /// <summary>
        /// Called from the download's completion callback, which may run off the UI thread, so each
        /// UI change here is marshalled.
        /// </summary>
        private void DownloadCompleted(string path)
        {
            CheckInvokeOnUI(() => { CurrentText.Text = "Extracting update"; });
            var extractFolderPath = Path.GetDirectoryName(path);

            if (extractFolderPath == null)
            {
                // GetDirectoryName returns null for a root or null path, which leaves no folder to
                // extract into.
                throw new ArgumentNullException("ExtractFolderPath");
            }

            using (var zip = ZipStorer.Open(ZipTemp, FileAccess.Read))
            {
                foreach (var entry in zip.ReadCentralDir())
                {
                    var pathWithExtractFolderPath = Path.Combine(extractFolderPath, entry.FileNameInZip);
                    // Entries whose resolved path falls outside the target folder, for example
                    // through .. segments, are skipped rather than written.
                    if (!IsInsideFolder(extractFolderPath, pathWithExtractFolderPath))
                    {
                        continue;
                    }

                    // Zip directory entries end with '/', so they become folders instead of
                    // extracted files.
                    if (pathWithExtractFolderPath.EndsWith("/"))
                    {
                        Directory.CreateDirectory(pathWithExtractFolderPath);
                    }
                    else
                    {
                        zip.ExtractFile(entry, pathWithExtractFolderPath);
                    }
                }
            }


            File.Delete(ZipTemp);
            
            // Relaunches the installed executable in clean mode, which removes the temp copy and
            // starts the player.
            Process.Start(path, "-Clean");

            CheckInvokeOnUI(Close);
        }

        /// <summary>
        /// The trailing separator stops a sibling folder with the same prefix from passing: with
        /// root C:\App\, the candidate C:\AppData\x fails while C:\App\x passes.
        /// </summary>
        private static bool IsInsideFolder(string folder, string candidate)
        {
            var root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            // GetFullPath resolves . and .. segments first, and the comparison ignores case.
            var fullPath = Path.GetFullPath(candidate);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void ProgressChanged(int progress)
        {
            CheckInvokeOnUI(() =>
            {
                StatsText.Text = progress + "%";
                Progress.Value = progress;
            });
        }

        /// <summary>
        /// Runs the action inline on the UI thread, or when no dispatcher exists; otherwise Invoke
        /// blocks the caller until the UI thread has run it.
        /// </summary>
        private void CheckInvokeOnUI(Action action)
        {
            if (_dispatcher is null || _dispatcher.CheckAccess())
            {
                action();
                return;
            }

            _dispatcher.Invoke(action);
        }
    }
}
