/*
 * Runs an update check when the window is created. It reads the local version from version.txt and
 * fetches the server's version string. It then either launches VDM.Manager_V3.exe after two
 * seconds, or first downloads and unpacks a zip into the application directory. HttpGetAsync
 * stores the server reply in launch_version, which CheckForUpdate writes to version.txt after
 * extraction, so the version request must come before the download. Download progress drives the
 * progress bar, extraction passes each entry through ResolveEntryPath, and each successful path
 * ends in StartExeAndClose.
 */
using SharpCompress.Common;
using SharpCompress.Readers;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using VDM.Properties;
using Microsoft.Win32;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;

namespace VDM
{
    public partial class MainWindow : Window
    {
        private string url;
        /// <summary>
        /// Server version text, set by HttpGetAsync and written to version.txt only after a
        /// successful update.
        /// </summary>
        private string launch_version;
        /// <summary>
        /// Raw contents of version.txt, compared verbatim with the server reply, so any extra
        /// whitespace or newline makes them differ and triggers a download.
        /// </summary>
        private string current_version;

        string version_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "version.txt");
        string launch_path = AppDomain.CurrentDomain.BaseDirectory;
        string exe_name = "VDM.Manager_V3.exe";
        string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VDMManager.zip");
        string updateFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VDMUpdate.zip");
        public MainWindow()
        {
            InitializeComponent();

            url = Properties.Resources.Url;

            CheckForUpdate();
        }

        /// <summary>
        /// Started from the constructor without being awaited; because it is async void, the catch
        /// below is the only place its failures are handled.
        /// </summary>
        private async void CheckForUpdate()
        {
            try
            {
                // 读取当前版本号
                current_version = File.ReadAllText(version_path);

                string api = url + "/api/Update/Version";
                string version = await HttpGetAsync(api);

                // An exact string match means no update is needed: wait two seconds, then hand off
                // to the manager.
                if (current_version == version)
                {
                    await Task.Delay(2000);
                    StartExeAndClose();

                }
                else
                {
                    update_window.Opacity = 1;
                    progressBar.Visibility = Visibility.Visible;

                    status_txt.Text = "正在下载...";

                    // A stored version of "0.0.0" selects the full package VDMManager.zip; any
                    // other mismatching version fetches VDMUpdate.zip instead.
                    if (current_version == "0.0.0")
                    {
                        await DownloadFileAsync(url + "/api/Update/Download", fileName);
                    }
                    else
                    {
                        await DownloadFileAsync(url + "/api/Update/DownloadUpdate", updateFileName);
                    }

                    if (!Directory.Exists(launch_path))
                    {
                        Directory.CreateDirectory(launch_path);
                    }
                    // 解压ZIP文件
                    if (current_version == "0.0.0")
                    {
                        ExtractZipFile(fileName, launch_path);
                        File.Delete(fileName);
                    }
                    else
                    {
                        ExtractZipFile(updateFileName, launch_path);
                        File.Delete(updateFileName);
                    }
                    // The server version is recorded only after download and extraction succeed,
                    // so an exception here leaves the old version in place and the update runs
                    // again on the next start.
                    File.WriteAllText(version_path, launch_version);

                    status_txt.Text = "下载完成";
                    await Task.Delay(2000);
                    StartExeAndClose();
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing version.txt or a failed request, shows its
                // message. The manager is still launched if its executable exists; otherwise the
                // window stays open until close_btn is used.
                update_window.Opacity = 1;
                status_txt.Text = ex.Message;
                if (File.Exists(Path.Combine(launch_path, exe_name)))
                {
                    await Task.Delay(2000);
                    StartExeAndClose();
                }
            }

        }

        /// <summary>
        /// A non-success status throws from EnsureSuccessStatusCode into CheckForUpdate's catch.
        /// The whole response body becomes the version string.
        /// </summary>
        private async Task<string> HttpGetAsync(string url)
        {
            using (HttpClient client = new HttpClient())
            {
                HttpResponseMessage resp = await client.GetAsync(url);
                resp.EnsureSuccessStatusCode();
                launch_version = await resp.Content.ReadAsStringAsync();
                return launch_version;
            }
        }

        private async Task DownloadFileAsync(string url, string fileName)
        {
            using (WebClient client = new WebClient())
            {
                // The handler is attached before the download starts so every progress report
                // reaches the bar.
                client.DownloadProgressChanged += progressChanged;
                await client.DownloadFileTaskAsync(new Uri(url), fileName);
            }
        }

        private void progressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs from 0 to 100, so Maximum is fixed at 100; for example, 4 MB
            // of 8 MB received gives 50 and shows "50%".
            progressBar.Maximum = 100;
            progressBar.Value = e.ProgressPercentage;
            progress_txt.Text = $"{e.ProgressPercentage}%";
        }



        /// <summary>
        /// Entries whose key is empty or resolves outside the destination are skipped. File entries
        /// get their parent folders created first and then overwrite any existing file.
        /// </summary>
        private void ExtractZipFile(string zipFileName, string destination)
        {
            using (ZipArchive archive = ZipArchive.Open(zipFileName))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string entryPath = ResolveEntryPath(destination, entry.Key);
                    if (entryPath == null)
                    {
                        continue;
                    }

                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(entryPath);
                    }
                    else
                    {
                        string directory = Path.GetDirectoryName(entryPath);
                        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }

                        entry.WriteToFile(entryPath, new ExtractionOptions() { ExtractFullPath = true, Overwrite = true });
                    }
                }

            }
        }


        /// <summary>
        /// Returns the absolute target for an entry, or null for an empty key or one that leaves
        /// the destination. For example, destination C:\App with key ..\x.dll resolves to C:\x.dll,
        /// which lacks the C:\App\ prefix and is rejected.
        /// </summary>
        private static string ResolveEntryPath(string destination, string entryKey)
        {
            if (string.IsNullOrEmpty(entryKey))
            {
                return null;
            }

            string root = Path.GetFullPath(destination);
            // The trailing separator keeps a sibling such as C:\AppOther from passing the prefix
            // test against C:\App.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(Path.Combine(root, entryKey));
            // The comparison ignores case, so C:\APP\x and C:\App\ still match.
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return fullPath;
        }

        private void StartExeAndClose()
        {
            // Starts the manager with the single argument VDMManager, then ends this application.
            Process.Start(Path.Combine(launch_path, exe_name), "VDMManager");
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Scans the native and WOW6432Node uninstall lists under HKLM for entries whose
        /// DisplayName is exactly "VDM". Where such an entry has an empty InstallLocation, it fills
        /// in this application's directory.
        /// </summary>
        private void RegeditPath()
        {
            string[] registryKeys =
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (string key in registryKeys)
            {
                using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (uninstallKey != null)
                    {
                        foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = uninstallKey.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    // 尝试读取软件名称
                                    string displayName = subKey.GetValue("DisplayName") as string;

                                    if (!string.IsNullOrEmpty(displayName) && displayName.Equals("VDM"))
                                    {
                                        string installLocation = subKey.GetValue("InstallLocation") as string;

                                        if (string.IsNullOrEmpty(installLocation))
                                        {
                                            // A second handle is opened with write access because
                                            // subKey was opened read-only and cannot be written.
                                            using (RegistryKey writableKey = uninstallKey.OpenSubKey(subKeyName, true))
                                            {
                                                writableKey.SetValue("InstallLocation", AppDomain.CurrentDomain.BaseDirectory, RegistryValueKind.String);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lets the user dismiss the window, for instance when an error left no executable to
        /// launch.
        /// </summary>
        private void close_btn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
