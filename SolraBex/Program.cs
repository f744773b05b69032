/*
 * Updates a program in a fixed install folder from a zip that a server lists, then starts it
 * again. Main drops an optional restart flag from the arguments, refuses or waits out a running
 * copy and reads the local version from the executable. It takes the server's first listed
 * version; if the strings differ it downloads the zip, backs up the folder's top-level files in a
 * temp folder, extracts over the install folder and reports the new version. A failed update
 * copies the backup back. Once the server check begins, the temp folder is removed and a start of
 * the executable with the remaining arguments is tried in every outcome.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;

namespace SolraBex
{
    class Program
    {     
        static string basic_user = "user";
        static string basic_pass = "pass";
        /// <summary>
        /// Null until Main sets it from the installed executable or from initialVersion.
        /// </summary>
        static string currentVersion = null;
        /// <summary>
        /// The machine name is what UpdateVersionServer sends as the device identifier.
        /// </summary>
        static string deviceGuid = Environment.MachineName;
        /// <summary>
        /// An appSettings entry named versionCheckUrl overrides the built-in address; the same
        /// address serves both the version list and the version report.
        /// </summary>
        static string versionCheckUrl = ConfigurationManager.AppSettings["versionCheckUrl"] ?? "https://service.vendor.example/api/v1/nexus-app/versions";
        static string tempPath = Path.Combine(Path.GetTempPath(), "NexusUpdate");
        /// <summary>
        /// The backup sits inside the temp folder, so the delete in Main's finally removes it too.
        /// </summary>
        static string backupPath = Path.Combine(tempPath, "backup");
        static string installPath = @"C:\Nexus";
        static string nexusAppPath = Path.Combine(installPath, "AG-NEXUS.exe"); 

        /// <summary>
        /// Used when the executable is missing, so a first install goes ahead whenever the server
        /// reports any other version string.
        /// </summary>
        static string initialVersion = "1.0.0.0";
        /// <summary>
        /// A zip entry whose full name equals one of these ends the whole update when it is locked;
        /// a name under a subfolder, such as "bin/AG-NEXUS.exe", does not match.
        /// </summary>
        static string[] installApps =
        {
            "AG-NEXUS.exe",
            "AG-NEXUS Queue Service.exe",
            "AG-NEXUS Library.dll"
        };

        /// <summary>
        /// A locked entry whose full zip name equals one of these is skipped without being logged;
        /// the match is exact, so ".installed" covers only an entry of exactly that name.
        /// </summary>
        static string[] exclusionFiles =
        {
            "QueueItems.json",
            "CareNaviQueueItems",
            "ag.install",
            ".installed",
            "ag.settings"
        };
        static bool reBootMode = false;

        static void Main(string[] args)
        {
            // --ReBootモードの処理
            int i = 0;
            // Stays empty unless the flag is found; args is replaced only then, so without the
            // flag the original arguments pass through untouched.
            string[] argsCopy = new string[0];
            bool reBootModeFound = false;
            foreach (var arg in args)
            {
                if (arg.Equals("--ReBootMode")) 
                {
                    reBootMode = true;
                    // Only the first occurrence is removed, at its position: {"a", "--ReBootMode",
                    // "b"} gives i = 1 and leaves {"a", "b"}.
                    argsCopy = RemoveAt<string>(args, i);
                    reBootModeFound = true;
                    break;
                }
                i++;
            }

            if (reBootModeFound) 
            {
                args = argsCopy;
            }

            try
            {
                // This return comes before the try that owns the finally, so a refused update also
                // leaves the program unstarted.
                if (IsAppRunning(reBootMode))
                {
                    Console.WriteLine("アプリケーションが実行中のため更新できません。");
                    return;
                }

                // ローカルの AG-NEXUS.exe からバージョンを取得
                if(existApp(nexusAppPath)){

                    var fileInfo = FileVersionInfo.GetVersionInfo(nexusAppPath);

                    currentVersion = new Version(fileInfo.ProductMajorPart, fileInfo.ProductMinorPart, fileInfo.ProductBuildPart, fileInfo.ProductPrivatePart).ToString();
                } else {
                    currentVersion = initialVersion;
                }
                
                Console.WriteLine("アップデート処理を開始します。");
                string latestVersion = null;
                string latestVersionZipUrl = null;
                try
                {   
                    try{
                        (latestVersion, latestVersionZipUrl) = GetLatestVersion();
                        if (latestVersion == currentVersion)
                        {
                            Console.WriteLine("すでに最新バージョンです。");
                            // The finally still runs on this return, so the program is restarted
                            // even when no update is needed.
                            return;
                        }
                        try
                        {
                            Console.WriteLine($"アップデート開始: {currentVersion} → {latestVersion}");
                            DownloadAndApplyUpdate(latestVersion, latestVersionZipUrl);
                            // A failure here also goes to the catch below and copies the backup
                            // back over the files just extracted.
                            UpdateVersionServer(latestVersion);
                            Console.WriteLine("アップデート完了。");
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"エラー発生: {ex.Message}");
                            // Only top-level files are copied back; files in subfolders and files
                            // new in the zip stay as extracted.
                            RestoreBackup();
                        }
                    } catch (Exception ex){
                        Console.WriteLine("サーバーから最新バージョンを取得の際にエラーになりました。");
                        Console.WriteLine($"エラー発生: {ex.Message}");
                    }

                } finally {

                    // AG-NEXUS.exe を再起動
                    if (Directory.Exists(tempPath))
                        Directory.Delete(tempPath, true);

                    Console.WriteLine("アップデート処理を終了します。");
                    try
                    {
                        Console.WriteLine($"起動パス：{nexusAppPath}");
                        // A missing executable is only reported; Process.Start then throws and the
                        // catch below logs it.
                        if (!File.Exists(nexusAppPath))
                        {
                            Console.WriteLine($"ファイルが存在しません: {nexusAppPath}");
                        }
                        // Each argument is rebuilt as one quoted argument: backslashes before a
                        // quote are doubled and the quote escaped, and trailing backslashes are
                        // doubled so the closing quote stays a quote. For example a"b becomes
                        // "a\"b" and C:\dir\ becomes "C:\dir\\".
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = nexusAppPath,   // 完全パスを指定
                            UseShellExecute = true,     // シェル経由で起動
                            WorkingDirectory = installPath, // 作業ディレクトリ指定
                            Arguments = String.Join(" ", args.Select(arg => "\"" + Regex.Replace(Regex.Replace(arg, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\""))
                        });
                        Console.WriteLine("「AG-NEXUS.exe」を起動しました。");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("「AG-NEXUS.exe」の実行中を確認している時にエラーが発生しました。");
                        Console.WriteLine($"エラー発生: {ex.Message}");
                    }

                }

            }
            catch (Exception ex)
            {
                // Reached by errors before the update try, such as reading the version info, in
                // which case nothing is restarted.
                Console.WriteLine("「AG-NEXUS.exe」の実行中を確認している時にエラーが発生しました。");
                Console.WriteLine($"エラー発生: {ex.Message}");
            }

        }


        static bool IsAppRunning(bool reBootMode)
        {
            // In restart mode the calling program may still be shutting down, so the check repeats
            // instead of failing at once.
            if (reBootMode) 
            {
                // 最大60秒の再試行（5秒間隔）
                for (int i = 0; i <= 60000; i += 5000)
                {
                    var processes = Process.GetProcessesByName("AG-NEXUS");
                    if (processes.Length == 0)
                        return false; // 起動していない！ → 処理続行OK
                    
                    // i runs 0, 5000, ... 60000, giving 13 checks with a 5-second sleep between
                    // them; a copy still running at the thirteenth check blocks the update after
                    // about 60 seconds.
                    if (i == 60000) 
                    {
                        return true;  // 起動中 → ブロック
                    }

                    Thread.Sleep(5000); // 起動中ならちょっと待って再確認
                }
                return false;
            } 
            else 
            {
                // Outside restart mode a single check decides, with no waiting.
                return Process.GetProcessesByName("AG-NEXUS").Length > 0;
            }
            
        }

        static (string version, string url) GetLatestVersion()
        {
            var wc = new WebClient();
            
            try{
                
                var json = wc.DownloadString(versionCheckUrl);
                var doc = JsonDocument.Parse(json);
                var arrayData = doc.RootElement.GetProperty("data");
                // The first element of data is taken as the newest, so the server's order decides;
                // an empty array makes First throw, and a missing data, version or url property
                // throws as well.
                var latest = arrayData.EnumerateArray().First();
                var version = latest.GetProperty("version").GetString();
                var url = latest.GetProperty("url").GetString();
                return (version, url);
                
            } finally {
                wc.Dispose();
            }
        }

        static void DownloadAndApplyUpdate(string latestVersion, string latestVersionZipUrl)
        {

            var wc = new WebClient();
            
            try{
                // 一時ディレクトリ作成
                Directory.CreateDirectory(tempPath);
                Directory.CreateDirectory(installPath); // 初回インストールではインストール先がまだない

                string zipPath = Path.Combine(tempPath, Path.GetFileName(latestVersionZipUrl));
                // Each failed file is appended as its own one-line JSON object, so the file holds
                // JSON lines rather than one document; it is deleted first so it covers only this
                // run.
                string jsonLogPath = Path.Combine(installPath, "delayedUpdate.json"); // エラーファイルを遅延するファイルをログ記録する
                
                if (File.Exists(jsonLogPath))
                    File.Delete(jsonLogPath); // 同名ファイルがあれば削除

                File.Delete(jsonLogPath);

                wc.DownloadFile(latestVersionZipUrl, zipPath);

                // アップデート処理（展開してファイルを置き換える）
                // バックアップ作成

                Directory.CreateDirectory(backupPath);
                // Only files directly in the install folder are backed up; subfolders are not
                // copied.
                foreach (var file in Directory.GetFiles(installPath))
                {
                    File.Copy(file, Path.Combine(backupPath, Path.GetFileName(file)), true);
                }

                // ZIPの展開
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    // The trailing separator keeps the prefix check below from accepting a sibling
                    // folder: without it C:\Nexus2\x would start with C:\Nexus.
                    string installRoot = Path.GetFullPath(installPath);
                    if (!installRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        installRoot += Path.DirectorySeparatorChar;

                    foreach (var entry in archive.Entries)
                    {
                        // GetFullPath resolves ".." segments, so an entry such as ..\x.dll
                        // resolves to C:\x.dll and fails the check.
                        string destinationPath = Path.GetFullPath(Path.Combine(installPath, entry.FullName));

                        if (!destinationPath.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            // This exception leaves DownloadAndApplyUpdate, reaches Main's catch
                            // and restores the backup; entries extracted before it stay until
                            // then.
                            throw new InvalidDataException($"アーカイブ内のパスがインストール先の外を指しています: {entry.FullName}");
                        }

                        // An entry with an empty Name has a full name ending in a separator and
                        // stands for a folder.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            // ディレクトリの場合
                            Directory.CreateDirectory(destinationPath);
                            continue;
                        }

                        // Only IOException is handled here; other failures, such as access being
                        // denied, end the update and restore the backup.
                        try
                        {
                            // 上書き処理
                            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)); // サブフォルダも対応
                            entry.ExtractToFile(destinationPath, overwrite: true);
                        }
                        catch (IOException ex)
                        {
                            // 除外ファイルかどうかの判定
                            bool isExcluded = exclusionFiles.Contains(entry.FullName);

                            // Excluded entries fall through, so their extraction failure is
                            // ignored.
                            if (!isExcluded)
                            {
                                // アプリファイルがロックされている場合は更新を中断
                                if (installApps.Contains(entry.FullName))
                                {
                                    Console.WriteLine($"エラー発生: {ex.Message}");
                                    // Thrown as IOException, which ends the update in Main's catch
                                    // and restores the backup.
                                    throw new IOException($"ファイルがロックされているため、{entry.FullName}を更新できません。アプリケーションを終了してください。", ex);   
                                }

                                // Any other locked file is logged, and extraction goes on with the
                                // next entry.
                                using (var outputFile = new StreamWriter(jsonLogPath, true))
                                {
                                    outputFile.WriteLine(JsonSerializer.Serialize(new { file = entry.FullName, error = ex.Message }));
                                }
                            }

                        }
                    }
                }
            } finally {
                wc.Dispose();
            }
        }

        static void UpdateVersionServer(string version)
        {
            var wc = new WebClient();

            try{
                // Basic authentication from the two static fields, joined as user:pass and
                // Base64-encoded from UTF-8.
                wc.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(basic_user + ":" + basic_pass));
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                // Posts a JSON body with device_guid and version to the same address the version
                // list comes from.
                wc.UploadString(versionCheckUrl, "POST", JsonSerializer.Serialize(new { device_guid = deviceGuid, version = version }));
            } finally {
                wc.Dispose();
            }
        }

        static void RestoreBackup()
        {
            // No backup folder means the failure came before backing up, so there is nothing to
            // copy.
            if (!Directory.Exists(backupPath)) return;

            foreach (var file in Directory.GetFiles(backupPath))
            {
                File.Copy(file, Path.Combine(installPath, Path.GetFileName(file)), true);
            }

            Console.WriteLine("バックアップから復元しました。");
        }

        static T[] RemoveAt<T>(T[] source, int index)
        {

            // Main only passes the index of an element it has just found, so this throw is not
            // reached from there.
            if (index < 0 || index >= source.Length)
            throw new ArgumentOutOfRangeException(nameof(index));

            // Copies every element except the one at index, in order, so length 3 with index 1
            // gives elements 0 and 2.
            var dest = new T[source.Length - 1];

            var n = 0;
            for (int k = 0; k < source.Length; k++)
            {
            if (k != index)
                dest[n++] = source[k];
            }

            return dest;
        }

        static bool existApp(string appPath){
            if (File.Exists(appPath)) 
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

}
