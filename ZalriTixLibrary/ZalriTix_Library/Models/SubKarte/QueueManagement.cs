/*
 * Keeps an in-memory transfer queue of file tasks for SubKarte in one static dictionary, keyed by
 * each entry's GUID and guarded by one lock. Create, CreateAutoRetry and the private process
 * helpers classify a file through asUtilityService and add a new entry. The query methods read a
 * filtered copy of the dictionary and pick entries by status and path, ordered by time; callers
 * then change an entry's status through the objects they get back. loadQueueManagement restores
 * the dictionary from a JSON file in the working directory and sets interrupted and failed entries
 * back to not-executed. saveQueueManagement writes the whole dictionary back to that file.
 */
using ZalriTix_Library.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using static ZalriTix_Library.Enums.structures;

namespace ZalriTix_Library.Models.SubKarte
{
    /// <summary>
    /// All state and all members that do work are static, so every instance shares the one queue,
    /// and the constructor sets nothing.
    /// </summary>
    public class QueueManagement
    {
        /// <summary>
        /// Holds entries of every app type. Only the snapshot and the queries filter to SubKarte,
        /// while saveQueueManagement writes all of them. loadQueueManagement replaces the whole
        /// dictionary.
        /// </summary>
        private static Dictionary<string, QueueItem> QueueItems = new Dictionary<string, QueueItem>();
        /// <summary>
        /// Taken around each add, remove, lookup, copy and serialization of the dictionary.
        /// </summary>
        private static readonly object queueLock = new object();
        /// <summary>
        /// Shared helper that reads patient IDs and tells which kind of file a path is.
        /// </summary>
        private static readonly asUtilityService asUtilityService = asUtilityService.Instance();

        /// <summary>
        /// Hands out a copy filtered to SubKarte entries. The copy is taken under the queue lock, so
        /// no other thread changes the dictionary mid-copy; a failed copy is retried, pumping the
        /// Windows message loop between attempts. After five minutes of failures it logs and returns
        /// null, and the query methods below then log again and return null too.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, QueueItem>> QueueItemsSnapshot
        {
            get
            {
                DateTime start = DateTime.Now;
                try
                {
                    Dictionary<string, QueueItem> queueItemsCopy = null;
                    bool copied = false;

                    do
                    {
                        try
                        {
                            // The copy holds the same QueueItem objects as the queue, so a caller
                            // that sets a status on a returned entry changes the live queue.
                            lock (queueLock)
                                queueItemsCopy = new Dictionary<string, QueueItem>(QueueItems);
                            copied = true;
                        }
                        catch (Exception ex)
                        {
                            // The five minutes count from when the getter was entered, so a copy
                            // that keeps failing can hold the caller up for about that long.
                            if (DateTime.Now > start.AddMinutes(5))
                            {
                                ZalriTix_Library.Services.loggerService.Exception(ex);
                                return null;
                            }
                        }
                        // Runs after every attempt, including the successful one, so the calling
                        // thread's pending window messages are handled on each read of the
                        // snapshot.
                        System.Windows.Forms.Application.DoEvents();
                    } while (copied == false);

                    // The filter is deferred: it runs over the private copy when the caller
                    // enumerates it, so adds and removes made later do not show up in it.
                    return queueItemsCopy.Where(item => item.Value.AppType == appType.SubKarte);
                }
                catch (Exception ex)
                {
                    ZalriTix_Library.Services.loggerService.Exception(ex);
                    return null;
                }
            }
        }


        public QueueManagement()
        {
        }

        /// <summary>
        /// Walks the new location of a moved folder, recursing into each subfolder before handling
        /// it, and finds queue entries by the path they had under the old location. For a
        /// subfolder, only the first not-yet-successful entry is handled: a Create entry is
        /// removed, and any other entry keeps its status. For example, with old "C:\A" and new
        /// "C:\B", subfolder "C:\B\s" is looked up as "C:\A\s".
        /// </summary>
        private static void reEntrantChange(string oldFullPath, string newFullPath, queueType queue_type)
        {
            DirectoryInfo newDirInfo = new DirectoryInfo(newFullPath);

            foreach (DirectoryInfo dir in newDirInfo.GetDirectories("*", SearchOption.TopDirectoryOnly))
            {
                reEntrantChange(oldFullPath + @"\" + dir.Name, dir.FullName, queue_type);
                // The old path is rebuilt by replacing the new root inside the subfolder's full
                // path. ToList fixes the result before the loop changes the queue.
                foreach (KeyValuePair<string, QueueItem> nonSuccessQueueItem in NonSuccessQueueItems(dir.FullName.Replace(newFullPath, oldFullPath)).ToList())
                {
                    QueueItem item = getItem(nonSuccessQueueItem.Key);
                    // The entry is cancelled first. Create entries for the folder are then dropped
                    // from the queue, and other types get their status back.
                    executeStatus status = item.ExecutingStatus;
                    item.ExecutingStatus = executeStatus.Cancel;
                    if (item.ExecType != queueType.Create)
                    {
                        item.ExecutingStatus = status;
                        break;
                    }
                    RemoveQueue(nonSuccessQueueItem.Key);
                    break;
                }
            }

            foreach (FileInfo file in newDirInfo.GetFiles("*", SearchOption.TopDirectoryOnly))
            {
                string oldFile = oldFullPath + @"\" + file;
                string newFile = newFullPath + @"\" + file;
                // Files that are no longer at the new path are skipped.
                if (!File.Exists(newFile))
                    continue;
                foreach (KeyValuePair<string, QueueItem> nonSuccessQueueItem in NonSuccessQueueItems(oldFile).ToList())
                {
                    QueueItem item = getItem(nonSuccessQueueItem.Key);
                    executeStatus status = item.ExecutingStatus;
                    item.ExecutingStatus = executeStatus.Cancel;
                    // Only Create entries follow the file to its new path; other types keep their
                    // paths. In both cases the earlier status is put back.
                    if (item.ExecType == queueType.Create)
                        item.NewFullPath = newFile;
                    item.ExecutingStatus = status;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the live entry for a GUID key, or null when the key is not in the queue, because
        /// the lookup exception is caught.
        /// </summary>
        public static QueueItem getItem(string key)
        {
            try
            {
                lock (queueLock)
                    return QueueItems[key];
            }
            catch (Exception)
            {

                return null;
            }
        }

        /// <summary>
        /// Removing a key that is not present does nothing.
        /// </summary>
        public static void RemoveQueue(string key)
        {
            lock (queueLock)
                QueueItems.Remove(key);
        }

        /// <summary>
        /// The todaykan.csv list and exported record PDFs carry no patient ID, so the ID lookup is
        /// skipped for them. Any other file whose ID cannot be read is not queued. A queued file's
        /// new entry is returned, and null when nothing was queued.
        /// </summary>
        public static QueueItem Create(string fullPath)
        {
            try
            {
                // Stays null for todaykan.csv and exported record PDFs; every other path reaches
                // the checks below only once it has an ID.
                string patientId = null;
                // タスク追加(csvなので患者IDチェックはスキップさせる)
                // "AG6-280" プロンプト（PDF）でも患者IDチェックはスキップさせる
                if (Path.GetFileName(fullPath).ToLower() != "todaykan.csv" && !asUtilityService.isExpKartePdf(fullPath))
                {
                    patientId = asUtilityService.getPatientId(fullPath);
                    if (patientId == null)
                        return null;
                }

                QueueItem existingItem = null;
                FileInfo fileInfo = new FileInfo(fullPath);
                // Any not-yet-successful entry for the same path, as either its new or its old
                // path, makes the call return null. A file is therefore not queued twice while a
                // task for it is waiting, retrying or failed.
                foreach (KeyValuePair<string, QueueItem> nonSuccessQueueItem in NonSuccessQueueItems(fullPath).ToList())
                {
                    existingItem = getItem(nonSuccessQueueItem.Key);
                }
                if (existingItem != null)
                    return null;
                // "AG-9896"
                // todaykan.csv はscanと紐づかないため個別処理で転送キューへ登録する
                if (asUtilityService.isTodayKanCsv(fileInfo.Name))
                {
                    // todaykan.csv is queued without the file-kind check that processFile applies.
                    QueueItem item = new QueueItem()
                    {
                        ExecutingStatus = executeStatus.NonExec,
                        ExecType = queueType.Create,
                        NewFullPath = fileInfo.FullName,
                        AppType = appType.SubKarte
                    };
                    // タスク追加
                    lock (queueLock)
                        QueueItems.Add(item.GUID, item);
                    return item;
                }
                // Any other CSV is queued only when its file name contains the patient ID, for
                // example ID "12345" with "12345_x.csv". Otherwise existingItem, which is null at
                // this point, is returned.
                if (fileInfo.Extension.ToLower() == ".csv")
                {
                    if (fileInfo.Name.Contains(patientId))
                    {
                        QueueItem item = new QueueItem()
                        {
                            ExecutingStatus = executeStatus.NonExec,
                            ExecType = queueType.Create,
                            NewFullPath = fileInfo.FullName,
                            AppType = appType.SubKarte
                        };
                        lock (queueLock)
                            QueueItems.Add(item.GUID, item);
                        return item;
                    }
                    return existingItem;
                }
                // A file that is not a CSV is queued only if it still exists and processFile
                // accepts its kind; a missing file gives null.
                if (File.Exists(fullPath))
                    return processFile(fullPath);
                return existingItem;
            }
            catch (Exception ex)
            {
                ZalriTix_Library.Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Queues an XML file as an auto-retry entry when a patient ID can be read from its path.
        /// Unlike Create, it looks for no existing entry, so each call adds a new one.
        /// </summary>
        public static void CreateAutoRetry(string fullPath)
        {
            try
            {
                string patientId = asUtilityService.getPatientId(fullPath);
                new FileInfo(fullPath);
                if (patientId == null)
                    return;
                if (File.Exists(fullPath))
                    processAutoRetryFile(fullPath);
            }
            catch (Exception ex)
            {
                ZalriTix_Library.Services.loggerService.Exception(ex);
            }
        }

        /// <summary>
        /// Selects waiting entries whose last queue update is more than a second old; one updated
        /// at 10:00:00.5 is first returned from 10:00:01.5. The second OrderBy sets the main order
        /// by update time, and because LINQ sorting is stable, entries with equal times stay in
        /// path order.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonExecQueueItems()
        {
            try
            {
                return QueueItemsSnapshot.Where(item => item.Value.ExecutingStatus == executeStatus.NonExec)
                .Where(item => item.Value.UpdateQueueDateTime < DateTime.Now.AddSeconds(-1))
                .OrderBy(item => item.Value.NewFullPath)
                .OrderBy(item => item.Value.UpdateQueueDateTime);
            }
            catch (Exception ex)
            {
                ZalriTix_Library.Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Compares the path exactly with both the new and the old path of each entry; the ordering
        /// is the same as in NonExecQueueItems().
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonExecQueueItems(string target_path)
        {
            try
            {
                return QueueItemsSnapshot.Where(item => (item.Value.NewFullPath == target_path || item.Value.OldFullPath == target_path))
                    .Where(item => item.Value.ExecutingStatus == executeStatus.NonExec)
                    .OrderBy(item => item.Value.NewFullPath)
                    .OrderBy(item => item.Value.UpdateQueueDateTime);
            }
            catch (Exception ex)
            {
                ZalriTix_Library.Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Uses a plain prefix test, so "C:\A" also matches entries under "C:\AB".
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonExecQueueItemsWithChilds(string target_path)
        {
            try
            {
                return QueueItemsSnapshot.Where(item => (item.Value.NewFullPath.StartsWith(target_path) || item.Value.OldFullPath.StartsWith(target_path)))
                    .Where(item => item.Value.ExecutingStatus == executeStatus.NonExec)
                    .OrderBy(item => item.Value.NewFullPath)
                    .OrderBy(item => item.Value.UpdateQueueDateTime);
            }
            catch (Exception ex)
            {
                ZalriTix_Library.Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Not-yet-successful means waiting, auto-retrying or failed; Exec, FailureStop and the
        /// success states are left out. Create and reEntrantChange use this to find pending work
        /// for one path.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonSuccessQueueItems(string target_path)
        {
            try
            {
                return QueueItemsSnapshot.Where(item => (item.Value.NewFullPath == target_path || item.Value.OldFullPath == target_path))
                    .Where(item => item.Value.ExecutingStatus == executeStatus.NonExec || item.Value.ExecutingStatus == executeStatus.AutoRetryExec || item.Value.ExecutingStatus == executeStatus.Failure)
                    .OrderBy(item => item.Value.NewFullPath)
                    .OrderBy(item => item.Value.UpdateQueueDateTime);
            }
            catch (Exception ex)
            {
                ZalriTix_Library.Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Same status set as NonSuccessQueueItems, with the prefix path test of
        /// NonExecQueueItemsWithChilds.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonnSuccessQueueItemsWithChilds(string target_path)
        {
            try
            {
                return QueueItemsSnapshot.Where(item => (item.Value.NewFullPath.StartsWith(target_path) || item.Value.OldFullPath.StartsWith(target_path)))
                    .Where(item => item.Value.ExecutingStatus == executeStatus.NonExec || item.Value.ExecutingStatus == executeStatus.AutoRetryExec || item.Value.ExecutingStatus == executeStatus.Failure)
                    .OrderBy(item => item.Value.NewFullPath)
                    .OrderBy(item => item.Value.UpdateQueueDateTime);
            }
            catch (Exception ex)
            {
                ZalriTix_Library.Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Finished entries whose completion lies more than five minutes back, oldest completion
        /// first.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> EndQueueItems()
        {
            try
            {
                return QueueItemsSnapshot.Where(item => (item.Value.ExecutingStatus == executeStatus.Success || item.Value.ExecutingStatus == executeStatus.SuccessEnd))
                    .Where(item => item.Value.CompleteQueueDateTime < DateTime.Now.AddMinutes(-5))
                    .OrderBy(item => item.Value.NewFullPath)
                    .OrderBy(item => item.Value.CompleteQueueDateTime);
            }
            catch (Exception ex)
            {
                ZalriTix_Library.Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// All finished entries with no age limit, ordered by last queue update.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> SuccessQueueItems()
        {
            try
            {
                return QueueItemsSnapshot.Where(item => (item.Value.ExecutingStatus == executeStatus.Success || item.Value.ExecutingStatus == executeStatus.SuccessEnd))
                    .OrderBy(item => item.Value.NewFullPath)
                    .OrderBy(item => item.Value.UpdateQueueDateTime);
            }
            catch (Exception ex)
            {
                ZalriTix_Library.Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Entries in the Exec state; loadQueueManagement sets these back to NonExec.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> UploadingQueueItems()
        {
            try
            {
                return QueueItemsSnapshot.Where(item => item.Value.ExecutingStatus == executeStatus.Exec)
                    .OrderBy(item => item.Value.NewFullPath)
                    .OrderBy(item => item.Value.UpdateQueueDateTime);
            }
            catch (Exception ex)
            {
                ZalriTix_Library.Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// OrderByDescending becomes the main key, so the most recent failure comes first and equal
        /// failure times keep path order.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> FailureQueueItems()
        {
            try
            {
                return QueueItemsSnapshot.Where(item => item.Value.ExecutingStatus == executeStatus.Failure)
                    .OrderBy(item => item.Value.NewFullPath)
                    .OrderByDescending(item => item.Value.FailedQueueDateTime);
            }
            catch (Exception ex)
            {
                ZalriTix_Library.Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// FailureStop is not in the not-yet-successful set, so Create can queue the same path
        /// again while such an entry exists.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> FailureStopQueueItems()
        {
            try
            {
                return QueueItemsSnapshot.Where(item => item.Value.ExecutingStatus == executeStatus.FailureStop)
                    .OrderBy(item => item.Value.NewFullPath)
                    .OrderByDescending(item => item.Value.FailedQueueDateTime);
            }
            catch (Exception ex)
            {
                ZalriTix_Library.Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// CreateAutoRetry starts its entries in this state.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> AutoRetryExecQueueItems()
        {
            try
            {
                return QueueItemsSnapshot.Where(item => item.Value.ExecutingStatus == executeStatus.AutoRetryExec)
                    .OrderBy(item => item.Value.NewFullPath)
                    .OrderByDescending(item => item.Value.FailedQueueDateTime);
            }
            catch (Exception ex)
            {
                ZalriTix_Library.Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Reads from the working directory. A missing or empty file leaves the current dictionary
        /// as it is.
        /// </summary>
        public static void loadQueueManagement()
        {
            if (File.Exists("SubKarteQueueItems.json"))
            {
                String jsonData = File.ReadAllText("SubKarteQueueItems.json");
                if (!jsonData.Equals(""))
                {
                    try
                    {
                        // JObject.Parse throws unless the text is a JSON object, which sends the
                        // load to the catch block before the dictionary is replaced.
                        JObject.Parse(jsonData);
                        QueueItems = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, QueueItem>>(jsonData);
                        // Exec and Failure entries read from the file go back to NonExec so they
                        // are picked up again. Entries of other app types keep their stored state,
                        // because the queries see only SubKarte.
                        foreach (KeyValuePair<string, QueueItem> queueItem in UploadingQueueItems().ToList())
                            getItem(queueItem.Key).ExecutingStatus = executeStatus.NonExec;
                        foreach (KeyValuePair<string, QueueItem> queueItem in FailureQueueItems().ToList())
                            getItem(queueItem.Key).ExecutingStatus = executeStatus.NonExec;
                    }
                    catch (Exception ex)
                    {
                        // Any failure while parsing or resetting leaves an empty queue, so the
                        // file's entries are dropped.
                        QueueItems = new Dictionary<string, QueueItem>();
                        ZalriTix_Library.Services.loggerService.Exception(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Serializes under the lock, so the file gets one consistent state. The write runs outside
        /// the lock, and any IO exception reaches the caller.
        /// </summary>
        public static void saveQueueManagement()
        {
            string jsonData;
            lock (queueLock)
                jsonData = JsonSerializer.Serialize(QueueItems);
            File.WriteAllText("SubKarteQueueItems.json", jsonData);
        }

        /// <summary>
        /// Replaces a leading oldPath, as a whole folder, on NewFullPath only, applied to all entries.
        /// For example, with oldPath "C:\A" and newPath "C:\B", "C:\A\x.pdf" becomes "C:\B\x.pdf"
        /// and "C:\AB\x.pdf" stays.
        /// </summary>
        public static void replaceEntryQueuePath(string oldPath, string newPath)
        {
            // The list is taken under the lock; each entry is then fetched and changed separately.
            List<KeyValuePair<string, QueueItem>> entries;
            lock (queueLock)
                entries = QueueItems.ToList();
            foreach (KeyValuePair<string, QueueItem> queueItem in entries)
            {
                QueueItem item = getItem(queueItem.Key);
                if (item.NewFullPath == oldPath || item.NewFullPath.StartsWith(oldPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    item.NewFullPath = newPath + item.NewFullPath.Substring(oldPath.Length);
            }
        }

        /// <summary>
        /// Depth-first: a folder's files are queued before its subfolders are entered, and the
        /// result of processFile is not used.
        /// </summary>
        private static void processDirectory(string rootPath)
        {
            foreach (string filePath in Directory.GetFiles(rootPath))
                processFile(filePath);
            foreach (string dirPath in Directory.GetDirectories(rootPath))
                processDirectory(dirPath);
        }

        /// <summary>
        /// Queues a scan, questionnaire or exported record PDF as a new Create entry and returns
        /// it; any other file gives null.
        /// </summary>
        private static QueueItem processFile(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            if (!asUtilityService.isScan(fileInfo.FullName) && !asUtilityService.isQuestionnaires(fileInfo.FullName) && !(asUtilityService.isExpKartePdf(fileInfo.FullName)))
                return null;
            QueueItem item = new QueueItem()
            {
                ExecutingStatus = executeStatus.NonExec,
                ExecType = queueType.Create,
                NewFullPath = fileInfo.FullName,
                AppType = appType.SubKarte
            };
            // Records the time of the last queued file in the application settings; this method
            // does not save the settings.
            Properties.Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
            lock (queueLock)
                QueueItems.Add(item.GUID, item);
            return item;
        }

        private static void processAutoRetryFile(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            // Only XML files are queued.
            if (!asUtilityService.isXml(fileInfo.FullName))
                return;
            QueueItem item = new QueueItem()
            {
                ExecutingStatus = executeStatus.AutoRetryExec,
                ExecType = queueType.Create,
                NewFullPath = fileInfo.FullName,
                AppType = appType.SubKarte
            };
            Properties.Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
            lock (queueLock)
                QueueItems.Add(item.GUID, item);
        }
    }
}
