using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace AGNexus.Tests
{
    // The updater against the stand-in server that .ci/test starts (STANDIN_URL, STANDIN_DATA).
    [Collection("WorkingFolder")]
    public class UpdaterTests
    {
        static readonly string Url = StandIn.Url + "/api/v1/nexus-app/versions";
        static readonly string Data = StandIn.Data;

        // Offers one update zip as the latest version, runs a copy of the updater whose config points at
        // the stand-in in the working folder, and returns what it printed.
        static string Run(WorkingFolder w, string version, params string[] entries)
        {
            var updates = Directory.CreateDirectory(Path.Combine(Data, "updates")).FullName;
            foreach (var f in Directory.GetFiles(updates)) File.Delete(f);
            using (var zip = new ZipArchive(File.Create(Path.Combine(updates, $"AG-NEXUS-{version}.zip")), ZipArchiveMode.Create))
                foreach (var e in entries)
                    using (var s = new StreamWriter(zip.CreateEntry(e).Open())) s.Write("new");
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var exe = Path.Combine(w.Root, "AG-NEXUS Updater.exe");
            File.Copy(Path.Combine(bin, "AG-NEXUS Updater.exe"), exe);
            File.WriteAllText(exe + ".config", File.ReadAllText(Path.Combine(bin, "AG-NEXUS Updater.exe.config")).Replace("https://service.vendor.example/api/v1/nexus-app/versions", Url));
            var psi = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = w.Root };
            psi.EnvironmentVariables["MONO_PATH"] = bin;
            psi.EnvironmentVariables["TMPDIR"] = w.Root;
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000), output);
                return output;
            }
        }

        static JsonElement[] Reports()
        {
            var state = Path.Combine(Data, "state.json");
            if (!File.Exists(state)) return new JsonElement[0];
            var doc = JsonDocument.Parse(File.ReadAllText(state));
            return doc.RootElement.TryGetProperty("version_reports", out var r) ? r.EnumerateArray().ToArray() : new JsonElement[0];
        }

        static void Install(WorkingFolder w, string name, string text) => File.WriteAllText(Path.Combine(w.Nexus, name), text);
        static string Installed(WorkingFolder w, string name) => File.ReadAllText(Path.Combine(w.Nexus, name));

        [Fact]
        public void NewerVersionReplacesTheFilesAndIsReported()
        {
            using (var w = new WorkingFolder())
            {
                Install(w, "AG-NEXUS Library.dll", "old");
                Install(w, "ag.settings", "mine");
                var output = Run(w, "1.0.0.1", "AG-NEXUS Library.dll", "sub/readme.txt");
                Assert.Contains("アップデート開始: 1.0.0.0 → 1.0.0.1", output);
                Assert.Contains("アップデート完了。", output);
                Assert.Equal("new", Installed(w, "AG-NEXUS Library.dll"));
                Assert.Equal("new", Installed(w, "sub/readme.txt"));
                Assert.Equal("mine", Installed(w, "ag.settings"));
                var report = Reports().Last();
                Assert.Equal("user", report.GetProperty("basic_user").GetString());
                Assert.Equal(Environment.MachineName, report.GetProperty("body").GetProperty("device_guid").GetString());
                Assert.Equal("1.0.0.1", report.GetProperty("body").GetProperty("version").GetString());
            }
        }

        [Fact]
        public void FirstInstallCreatesTheInstallFolder()
        {
            using (var w = new WorkingFolder(withNexus: false))
            {
                var output = Run(w, "1.0.0.1", "AG-NEXUS Library.dll");
                Assert.Contains("アップデート完了。", output);
                Assert.Equal("new", Installed(w, "AG-NEXUS Library.dll"));
                Assert.Equal("1.0.0.1", Reports().Last().GetProperty("body").GetProperty("version").GetString());
            }
        }

        [Fact]
        public void SameVersionLeavesEverythingAsItIs()
        {
            using (var w = new WorkingFolder())
            {
                // An installed AG-NEXUS.exe whose file version (1.0.0.0) is the version offered.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AG-NEXUS Updater Garbage Cleaning.exe"), Path.Combine(w.Nexus, "AG-NEXUS.exe"));
                Install(w, "AG-NEXUS Library.dll", "old");
                var reports = Reports().Length;
                Assert.Contains("すでに最新バージョンです。", Run(w, "1.0.0.0", "AG-NEXUS Library.dll"));
                Assert.Equal("old", Installed(w, "AG-NEXUS Library.dll"));
                Assert.Equal(reports, Reports().Length);
            }
        }

        [Fact]
        public void EntryOutsideTheInstallFolderIsRefusedAndTheBackupRestored()
        {
            using (var w = new WorkingFolder())
            {
                Install(w, "AG-NEXUS Library.dll", "old");
                var reports = Reports().Length;
                var output = Run(w, "1.0.0.2", "AG-NEXUS Library.dll", "../outside.txt");
                Assert.Contains("アーカイブ内のパスがインストール先の外を指しています: ../outside.txt", output);
                Assert.Contains("バックアップから復元しました。", output);
                Assert.Equal("old", Installed(w, "AG-NEXUS Library.dll"));
                Assert.False(File.Exists(Path.Combine(w.Root, "outside.txt")));
                Assert.Equal(reports, Reports().Length);
            }
        }
    }
}
