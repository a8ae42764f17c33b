/*
 * Starts the WPF app in one of two modes. With "--generate-update" it hashes program files under
 * the working directory into a version.json manifest and exits. Otherwise it opens the per-user
 * settings file and may run the self-updater, then shows the main window. The updater downloads
 * the remote manifest and compares each listed file with the local copy by file version and MD5
 * hex. It moves outdated files aside as ".old", downloads replacements under a progress dialog and
 * relaunches the program; the next start deletes the ".old" files.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using Newtonsoft.Json;

namespace StreamOverlay
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Base for both the manifest request and each file download; a name or escaped relative
        /// path is appended directly, so it must end with a slash.
        /// </summary>
        internal static String UpdateUriBase = "https://updates.example/Projects/StreamOverlay/";
        /// <summary>
        /// Set once at startup; the app shuts down before any window opens if it cannot be loaded.
        /// </summary>
        public static Configuration Configuration { get; private set; }

        /// <summary>
        /// Order matters: manifest mode returns before the config is touched, and the config must
        /// be loaded before the update check reads UpdateCheck.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Contains("--generate-update"))
            {
                VersionData data = new VersionData();
                var md5 = System.Security.Cryptography.MD5.Create();
                var files = new List<VersionData.FileVersionData>();
                foreach (var fullpath in System.IO.Directory.EnumerateFiles(".", "*", System.IO.SearchOption.AllDirectories))
                {
                    // EnumerateFiles(".") yields paths such as ".\sub\a.dll"; dropping the first
                    // two characters and switching separators gives "sub/a.dll", the form Update
                    // later splits into URL segments.
                    string file = fullpath.Remove(0, 2).Replace('\\', '/');
                    // Anything under OverlayExample is recorded by hash only. Dlls and exes,
                    // except ".vshost.exe", also get their file version. Any other file is left
                    // out of the manifest.
                    if (file.StartsWith("OverlayExample"))
                    {
                        byte[] hash;
                        using (var stream = System.IO.File.OpenRead(file))
                        {
                            hash = md5.ComputeHash(stream);
                        }
                        // Each byte becomes two uppercase hex digits, e.g. 0x0A, 0xFF gives
                        // "0AFF"; Update builds the same form, so plain string comparison works.
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < hash.Length; ++i)
                        {
                            sb.Append(hash[i].ToString("X2"));
                        }
                        files.Add(new VersionData.FileVersionData()
                        {
                            Name = file,
                            MD5 = sb.ToString(),
                        });
                    }
                    else if (file.EndsWith(".dll")
                    || (file.EndsWith(".exe") && !file.EndsWith(".vshost.exe")))
                    {
                        // FileVersion is null for a file without a version resource; the entry
                        // then has no version, and Update falls back to comparing its hash.
                        var verInfo = FileVersionInfo.GetVersionInfo(file);
                        byte[] hash;
                        using (var stream = System.IO.File.OpenRead(file))
                        {
                            hash = md5.ComputeHash(stream);
                        }
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < hash.Length; ++i)
                        {
                            sb.Append(hash[i].ToString("X2"));
                        }
                        files.Add(new VersionData.FileVersionData()
                        {
                            Name = file,
                            Version = verInfo.FileVersion,
                            MD5 = sb.ToString(),
                        });
                    }
                }
                data.Files = files.ToArray();
                // The note is the argument right after the flag, e.g. --generate-update "Bug
                // fixes" gives "Bug fixes"; if the flag is last, this is null and the note is left
                // out of the JSON.
                var note = e.Args.SkipWhile(f => f != "--generate-update").Skip(1).FirstOrDefault();
                data.Note = note;
                // FileMode.Create truncates any existing version.json.
                using (var stream = System.IO.File.Open("version.json", System.IO.FileMode.Create))
                {
                    using (var writer = new System.IO.StreamWriter(stream))
                    {
                        using (var jwriter = new Newtonsoft.Json.JsonTextWriter(writer))
                        {
                            new Newtonsoft.Json.JsonSerializer().Serialize(jwriter, data);
                        }
                    }
                }
                // Returning right after Shutdown keeps this mode from loading settings or creating
                // a window.
                Shutdown();
                return;
            }

            // Cleared first so the property stays null if opening fails.
            Configuration = null;
            try
            {
                // Settings live in AppData\StreamOverlay\Settings.xml, opened as a mapped exe
                // configuration rather than the config file beside the executable.
                Configuration = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap()
                {
                    ExeConfigFilename = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StreamOverlay", "Settings.xml"),
                }, ConfigurationUserLevel.None);
                // First run: no section exists yet, so a default one is added and saved in full,
                // which writes its default values to disk. ForceSave makes it save even though
                // nothing was changed.
                if (Configuration.Sections["StreamOverlaySettings"] == null)
                {
                    var settings = new StreamOverlaySettings();
                    settings.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToLocalUser;
                    settings.SectionInformation.ForceSave = true;
                    Configuration.Sections.Add("StreamOverlaySettings", settings);
                    Configuration.Save(ConfigurationSaveMode.Full);
                }
            }
            catch (Exception ex)
            {
                // Any load failure, such as malformed XML, ends the app after the message.
                MessageBox.Show("Failed to load the config file.\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                return;
            }
            // Every other part of the program reads settings through this shared instance.
            StreamOverlaySettings.CurrentSettings = Configuration.GetSection("StreamOverlaySettings") as StreamOverlaySettings;

            // The check runs without a debugger, or under one when "-u" is passed; "-s" or
            // "--skip-updates" suppress it. A null UpdateCheck counts as enabled.
            if (!Debugger.IsAttached || e.Args.Contains("-u"))
            {
                if (!e.Args.Contains("-s") && !e.Args.Contains("--skip-updates"))
                {
                    if (StreamOverlaySettings.CurrentSettings.UpdateCheck ?? true)
                    {
                        if (Update(e))
                        {
                            // Finds the loaded assembly with an entry point whose
                            // "<AssemblyName>.App" type derives from Application, to get the
                            // executable path for the relaunch.
                            var assembly = AppDomain.CurrentDomain.GetAssemblies().Where(item => item.EntryPoint != null)
                                .Select(item => new { item = item, applicationType = item.GetType(item.GetName().Name + ".App", false) })
                                .Where(a => a.applicationType != null && typeof(Application).IsAssignableFrom(a.applicationType))
                                .Select(a => a.item).FirstOrDefault();

                            // The relaunch goes through a hidden cmd: pinging localhost twice
                            // waits about a second so this process can exit first. The new process
                            // gets --skip-check, so it only deletes the ".old" files.
                            Shutdown();
                            Process.Start(new ProcessStartInfo()
                            {
                                Arguments = "/C ping 127.0.0.1 -n 2 && \"" + assembly.Location + "\" --skip-check",
                                WindowStyle = ProcessWindowStyle.Hidden,
                                CreateNoWindow = true,
                                FileName = "cmd.exe"
                            });
                            return;
                        }
                    }
                }
            }

            // Reached when updates were skipped, declined, unneeded or failed.
            MainWindow mainWindow = new MainWindow();
            mainWindow.Show();
        }

        /// <summary>
        /// Returns true only when files were replaced and the caller must restart. Declining the
        /// prompt, finding nothing to update, --skip-check or any error all give false.
        /// </summary>
        private bool Update(StartupEventArgs e)
        {
            // UpdateCheck is turned off only in memory here, which stops later update attempts in
            // this process.
            if (!HasWritePermissionOnDir(Environment.CurrentDirectory))
            {
                MessageBox.Show("You do not have write permissions to the current directory, automatic updates are not possible.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StreamOverlaySettings.CurrentSettings.UpdateCheck = false;
                return false;
            }

            // Leftovers from a previous update are removed before the --skip-check test, so the
            // relaunched process cleans up.
            foreach (var file in System.IO.Directory.EnumerateFiles(".", "*.old", System.IO.SearchOption.AllDirectories))
            {
                System.IO.File.Delete(file);
            }

            if (e.Args.Contains("--skip-check"))
                return false;

            var client = new System.Net.WebClient();
            try
            {
                var toUpdate = new List<string>();

                VersionData data;
                var md5 = System.Security.Cryptography.MD5.Create();

                using (var text = new System.IO.StringReader(client.DownloadString(UpdateUriBase + "version.json")))
                using (var reader = new JsonTextReader(text))
                {
                    data = new JsonSerializer().Deserialize<VersionData>(reader);
                    // A missing file is always fetched. A dll or exe entry with a version is
                    // compared by FileVersion string, then by hash if versions match and a hash is
                    // listed. Other entries compare by hash alone; an entry with neither field is
                    // fetched only when missing.
                    foreach (var file in data.Files)
                    {
                        bool update = false;
                        string path = file.Name;
                        if (!System.IO.File.Exists(path))
                        {
                            update = true;
                        }
                        else
                        {
                            if (file.Version != null && (path.EndsWith(".dll") || path.EndsWith(".exe")))
                            {
                                if (FileVersionInfo.GetVersionInfo(path).FileVersion != file.Version)
                                {
                                    update = true;
                                }
                                else if (!string.IsNullOrEmpty(file.MD5))
                                {
                                    byte[] hash;
                                    using (var stream = System.IO.File.OpenRead(path))
                                    {
                                        hash = md5.ComputeHash(stream);
                                    }
                                    StringBuilder sb = new StringBuilder();
                                    for (int i = 0; i < hash.Length; ++i)
                                    {
                                        sb.Append(hash[i].ToString("X2"));
                                    }
                                    if (sb.ToString() != file.MD5)
                                    {
                                        update = true;
                                    }
                                }
                            }
                            else if (file.MD5 != null)
                            {
                                byte[] hash;
                                using (var stream = System.IO.File.OpenRead(path))
                                {
                                    hash = md5.ComputeHash(stream);
                                }
                                StringBuilder sb = new StringBuilder();
                                for (int i = 0; i < hash.Length; ++i)
                                {
                                    sb.Append(hash[i].ToString("X2"));
                                }
                                if (sb.ToString() != file.MD5)
                                {
                                    update = true;
                                }
                            }
                        }
                        if (update)
                        {
                            toUpdate.Add(path);
                        }
                    }
                }
                // With nothing to update, control falls through to the final return false.
                if (toUpdate.Any())
                {
                    if (!string.IsNullOrEmpty(data.Note))
                    {
                        if (MessageBox.Show("Updates available;\n" + data.Note + "\nUpdate now?", "Update note", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                        {
                            return false;
                        }
                    }
                    else if (MessageBox.Show("Updates are available. Update now?", "Updates available", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    {
                        return false;
                    }

                    // Downloads run on a background worker while the modal dialog shows progress;
                    // an exception inside the lambda ends up in result.Error instead of
                    // propagating.
                    var result = UpdateProgress.Execute(null, "Updating...", bw =>
                    {
                        int total = toUpdate.Count;
                        int part = 0;
                        foreach (var file in toUpdate)
                        {
                            // Manifest paths use '/', so they are converted to local separators,
                            // and missing directories are created before writing.
                            string lpath = file.Replace('/', '\\');
                            var dir = System.IO.Path.GetDirectoryName(lpath);
                            if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                            {
                                System.IO.Directory.CreateDirectory(dir);
                            }
                            // Renaming instead of deleting keeps the old copy for the restore
                            // below.
                            if (System.IO.File.Exists(lpath))
                            {
                                System.IO.File.Move(lpath, lpath + ".old");
                            }
                            // Progress is reported before each download, so 4 files report 0, 25,
                            // 50 and 75; this loop never reports 100.
                            UpdateProgress.Report(bw, (int)((float)part++ / total * 100.0f), lpath);
                            // Each segment is escaped on its own so the slashes survive, e.g. "My
                            // Dir/a b.dll" becomes "My%20Dir/a%20b.dll".
                            client.DownloadFile(UpdateUriBase + string.Join("/", file.Split('/').Select(Uri.EscapeDataString)), lpath);
                        }
                    });
                    if (result.OperationFailed)
                    {
                        // A failed download puts back every file moved aside, so the next start
                        // still has a whole program.
                        foreach (var file in toUpdate)
                        {
                            string lpath = file.Replace('/', '\\');
                            if (System.IO.File.Exists(lpath + ".old"))
                            {
                                // Delete does nothing when no file exists, so a file moved aside
                                // but not yet downloaded is simply renamed back.
                                System.IO.File.Delete(lpath);
                                System.IO.File.Move(lpath + ".old", lpath);
                            }
                        }
                        // Rethrowing sends the error to the catch below, which reports it and
                        // makes Update return false, so no relaunch happens.
                        throw result.Error;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure in the check or the download is only reported; startup continues to
                // the main window.
                MessageBox.Show("Failed to check for updates.\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, including the returns inside the try.
                client.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Reads the directory's explicit and inherited access rules and returns true only if some
        /// rule allows Write and no rule denies it. A single Deny outweighs any number of Allows.
        /// </summary>
        private static bool HasWritePermissionOnDir(string path)
        {
            var writeAllow = false;
            var writeDeny = false;
            var accessControlList = System.IO.Directory.GetAccessControl(path);
            if (accessControlList == null)
                return false;
            var accessRules = accessControlList.GetAccessRules(true, true,
                                        typeof(System.Security.Principal.SecurityIdentifier));
            if (accessRules == null)
                return false;

            foreach (System.Security.AccessControl.FileSystemAccessRule rule in accessRules)
            {
                // Write is a combined flag, so a rule must hold all its bits to count; a rule
                // granting only AppendData is skipped.
                if ((System.Security.AccessControl.FileSystemRights.Write & rule.FileSystemRights) != System.Security.AccessControl.FileSystemRights.Write)
                    continue;

                if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow)
                    writeAllow = true;
                else if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Deny)
                    writeDeny = true;
            }

            return writeAllow && !writeDeny;
        }
    }
}
