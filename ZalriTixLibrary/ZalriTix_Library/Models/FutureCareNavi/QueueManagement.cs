/*
 * Keeps an in-memory queue of CareNavi file operations and saves the whole queue to
 * CareNaviQueueItems.json in the working directory. Each entry is keyed by a string and holds a
 * file path, an operation type and an execution status. Entries are added by Create,
 * CreateAutoRetry and the XML helpers. They are read back through query methods that filter a
 * copied snapshot by status and path, then sort by a time field. Access to the shared static
 * dictionary goes through queueLock, and callers fetch the live entry with getItem by key before
 * changing it. When the JSON file holds data, loadQueueManagement replaces the dictionary, so
 * entries added before it runs are lost.
 */
using ZalriTix_Library.Enums;
using ZalriTix_Library.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace ZalriTix_Library.Models.FutureCareNavi
{
    public class QueueManagement
    {
        /// <summary>
        /// Holds every entry keyed by its GUID string, and code that reads or writes it takes
        /// queueLock. loadQueueManagement replaces the whole dictionary rather than filling it.
        /// </summary>
        private static Dictionary<string, QueueItem> QueueItems = new Dictionary<string, QueueItem>();
        private static readonly object queueLock = new object();

        /// <summary>
        /// Supplies the patient-ID lookup and the todaykan and XML file-type checks used below.
        /// </summary>
        private static readonly asUtilityService asUtilityService = asUtilityService.Instance();

        /// <summary>
        /// Copies the dictionary and keeps only CareNavi entries, so queries run over a copy while
        /// other code adds or removes entries. If copying keeps throwing for more than five
        /// minutes, it logs and returns null, and the calling query's Where then throws into that
        /// caller's catch, which returns null.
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
                    // The copy is taken under the queue lock, so no other caller changes the
                    // dictionary mid-copy. Application.DoEvents keeps the UI message loop running
                    // between attempts.
                    do
                    {
                        try
                        {
                            lock (queueLock)
                            {
                                queueItemsCopy = new Dictionary<string, QueueItem>(QueueItems);
                            }
                            // copied is set only after the copy completes, so any exception inside
                            // the lock sends the loop round for another attempt.
                            copied = true;
                        }
                        catch (Exception e)
                        {
                            // A failure within five minutes of start is retried without logging.
                            // For example, with start at 10:00:00, only a failure after 10:05:00
                            // ends the loop with null.
                            if (DateTime.Now > start.AddMinutes(5))
                            {
                                loggerService.Exception(e);
                                return null;
                            }
                        }
                        Application.DoEvents();
                    } while (!copied);
                    // The filter is deferred but runs over the copied dictionary, so entries added
                    // or removed later do not change which keys it yields.
                    return queueItemsCopy.Where(item => item.Value.AppType == structures.appType.CareNavi);
                }
                catch (Exception ex)
                {
                    loggerService.Exception(ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Walks the folder now at newFullPath, which has replaced oldFullPath, and maps each child
        /// back to its old path to find the pending entries recorded under it. Because it recurses
        /// into each subfolder before that subfolder's own entry is checked, the deepest folders
        /// are handled first.
        /// </summary>
        private static void reEntrantChange(string oldFullPath, string newFullPath, structures.queueType queue_type)
        {
            DirectoryInfo newDirInfo = new DirectoryInfo(newFullPath);
            foreach (DirectoryInfo subDirInfo in newDirInfo.GetDirectories("*", SearchOption.TopDirectoryOnly))
            {
                // The old path of a child is built by appending its name to oldFullPath, so nested
                // folders at any depth are looked up under their old location.
                reEntrantChange(oldFullPath + @"\" + subDirInfo.Name, subDirInfo.FullName, queue_type);

                // The subfolder's path under the old name is rebuilt by substituting newFullPath
                // with oldFullPath in its full path. Only the first matching entry is handled,
                // because both branches break. An entry other than Create gets its status back.
                foreach (KeyValuePair<string, QueueItem> queueItem in NonSuccessQueueItems(subDirInfo.FullName.Replace(newFullPath, oldFullPath)).ToList())
                {
                    QueueItem item = getItem(queueItem.Key);
                    structures.executeStatus status = item.ExecutingStatus;
                    // The entry is marked Changing while it is inspected, then either gets its
                    // saved status back or is removed from the queue.
                    item.ExecutingStatus = structures.executeStatus.Changing;

                    if (item.ExecType != structures.queueType.Create)
                    {
                        item.ExecutingStatus = status;
                        break;
                    }

                    // A Create entry recorded under the subfolder's old path is removed rather
                    // than restored.
                    QueueManagement.RemoveQueue(queueItem.Key);
                    break;
                }
            }

            foreach (FileInfo fileInfo in newDirInfo.GetFiles("*", SearchOption.TopDirectoryOnly))
            {
                // Both paths join a folder root with the FileInfo's string form. The entry for a
                // file is only looked at when the joined new path exists on disk.
                string newFilePath = newFullPath + @"\" + fileInfo;
                string oldFilePath = oldFullPath + @"\" + fileInfo;

                if (File.Exists(newFilePath))
                {
                    foreach (KeyValuePair<string, QueueItem> queueItem in NonSuccessQueueItems(oldFilePath).ToList())
                    {
                        QueueItem item = getItem(queueItem.Key);
                        structures.executeStatus status = item.ExecutingStatus;
                        item.ExecutingStatus = structures.executeStatus.Changing;

                        // Only a Create entry is pointed at the new path; OldFullPath is left as
                        // it was. Every matched entry gets its saved status back, and the break
                        // limits this to the first match.
                        if (item.ExecType == structures.queueType.Create)
                        {
                            item.NewFullPath = newFilePath;
                        }

                        item.ExecutingStatus = status;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live entry for a key, or null when the key is absent or null, because the
        /// lookup exception is swallowed. Callers use it to change an entry found in a snapshot,
        /// and they get null if that entry was removed after the snapshot was taken.
        /// </summary>
        public static QueueItem getItem(string key)
        {
            try
            {
                lock (queueLock)
                {
                    return QueueItems[key];
                }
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
            {
                QueueItems.Remove(key);
            }
        }

        /// <summary>
        /// todaykan.csv is accepted without a patient ID. Any other file whose patient ID cannot be
        /// read is ignored and null is returned. A queued file's new entry is returned.
        /// </summary>
        public static QueueItem Create(string fullPath)
        {
            try
            {
                string patientID = null;
                // The name is compared after ToLower, so "TodayKan.CSV" also skips the patient-ID
                // lookup and leaves patientID null.
                if (Path.GetFileName(fullPath).ToLower() != "todaykan.csv")
                {
                    patientID = asUtilityService.getPatientId(fullPath);
                    if (patientID == null)
                    {
                        return null;
                    }
                }

                QueueItem existingItem = null;

                FileInfo fileInfo = new FileInfo(fullPath);
                // An entry counts as existing if it is NotQueued, ExecutingFailure or Failed and
                // its new or old path equals fullPath. The loop keeps the last such entry, and any
                // match makes Create return null below, so the same path is not queued twice while
                // still pending.
                foreach (KeyValuePair<string, QueueItem> queueItem in NonSuccessQueueItems(fullPath).ToList())
                {
                    existingItem = getItem(queueItem.Key);
                }

                if (existingItem != null)
                {
                    return null;
                }

                // This check runs before the CSV check, so a todaykan file is queued even though
                // it has no patient ID.
                if (asUtilityService.isTodayKanCsv(fileInfo.Name))
                {
                    QueueItem qItem =
                        new QueueItem()
                        {
                            ExecutingStatus = structures.executeStatus.NotQueued,
                            ExecType = structures.queueType.Create,
                            NewFullPath = fileInfo.FullName,
                            AppType = structures.appType.CareNavi
                        };
                    lock (queueLock)
                    {
                        // Dictionary.Add throws on a duplicate key; the catch then logs fullPath
                        // and returns null.
                        QueueItems.Add(qItem.GUID, qItem);
                    }
                    return qItem;
                }

                if (fileInfo.Extension.ToLower() == ".csv")
                {
                    // A CSV is queued only when its file name contains the patient ID returned for
                    // this path. For example, ID "123" matches "visit_123.csv" but not
                    // "visit_124.csv".
                    if (fileInfo.Name.Contains(patientID))
                    {
                        QueueItem qItem =
                            new QueueItem()
                            {
                                ExecutingStatus = structures.executeStatus.NotQueued,
                                ExecType = structures.queueType.Create,
                                NewFullPath = fileInfo.FullName,
                                AppType = structures.appType.CareNavi
                            };
                        lock (queueLock)
                        {
                            QueueItems.Add(qItem.GUID, qItem);
                        }
                        return qItem;
                    }
                    // existingItem is null whenever this is reached, since a non-null value
                    // returned earlier. So unmatched CSVs and files with other extensions yield
                    // null.
                    return existingItem;
                }
                return existingItem;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex, fullPath);
                return null;
            }
        }

        /// <summary>
        /// Queues an existing XML file that has a patient ID directly in ExecutingFailure. It
        /// therefore shows up in AutoRetryExecQueueItems and NonSuccessQueueItems, not in
        /// NonExecQueueItems. Unlike Create, it does not look for an existing entry first, so each
        /// call adds a new entry.
        /// </summary>
        public static void CreateAutoRetry(string fullPath)
        {
            try
            {
                string patientID = asUtilityService.getPatientId(fullPath);
                FileInfo fileInfo = new FileInfo(fullPath);
                if (patientID == null)
                {
                    return;
                }

                if (File.Exists(fullPath))
                {
                    processAutoRetryFile(fullPath);
                }
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex, fullPath);
            }
        }

        /// <summary>
        /// Returns NotQueued entries last updated more than one second ago, oldest update first.
        /// The second OrderBy becomes the main key, and because LINQ's sort is stable, entries with
        /// equal UpdateQueueDateTime stay in NewFullPath order. DateTime.Now is read when the
        /// result is enumerated, not when the method is called.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonExecQueueItems()
        {
            try
            {
                return QueueItemsSnapshot.Where(item => item.Value.ExecutingStatus == structures.executeStatus.NotQueued && item.Value.UpdateQueueDateTime < DateTime.Now.AddSeconds(-1)).OrderBy(item => item.Value.NewFullPath).OrderBy(item => item.Value.UpdateQueueDateTime);
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Matches NotQueued entries whose new or old path equals target_path exactly, with no age
        /// limit.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonExecQueueItems(string target_path)
        {
            try
            {
                return QueueItemsSnapshot.Where(item => (item.Value.NewFullPath == target_path || item.Value.OldFullPath == target_path) && item.Value.ExecutingStatus == structures.executeStatus.NotQueued).OrderBy(item => item.Value.NewFullPath).OrderBy(item => item.Value.UpdateQueueDateTime);
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex, target_path);
                return null;
            }
        }

        /// <summary>
        /// StartsWith is a plain culture-sensitive prefix test, so target "C:\data" also matches
        /// "C:\data2\x.xml" as well as files inside "C:\data".
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonExecQueueItemsWithChilds(string target_path)
        {
            try
            {
                return QueueItemsSnapshot.Where(item => (item.Value.NewFullPath.StartsWith(target_path) || item.Value.OldFullPath.StartsWith(target_path)) && item.Value.ExecutingStatus == structures.executeStatus.NotQueued).OrderBy(item => item.Value.NewFullPath).OrderBy(item => item.Value.UpdateQueueDateTime);
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex, target_path);
                return null;
            }
        }

        /// <summary>
        /// Returns entries at exactly target_path that have not yet succeeded: NotQueued,
        /// ExecutingFailure or Failed. Create and reEntrantChange use it to find the pending entry
        /// for a path.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonSuccessQueueItems(string target_path)
        {
            try
            {
                return QueueItemsSnapshot.Where(item => (item.Value.NewFullPath == target_path || item.Value.OldFullPath == target_path) && (item.Value.ExecutingStatus == structures.executeStatus.NotQueued || item.Value.ExecutingStatus == structures.executeStatus.ExecutingFailure || item.Value.ExecutingStatus == structures.executeStatus.Failed)).OrderBy(item => item.Value.NewFullPath).OrderBy(item => item.Value.UpdateQueueDateTime);
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex, target_path);
                return null;
            }
        }

        /// <summary>
        /// Uses the same statuses as NonSuccessQueueItems with the prefix match of
        /// NonExecQueueItemsWithChilds, so it covers every entry under a folder.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonnSuccessQueueItemsWithChilds(string target_path)
        {
            try
            {
                return QueueItemsSnapshot.Where(item => (item.Value.NewFullPath.StartsWith(target_path) || item.Value.OldFullPath.StartsWith(target_path)) && (item.Value.ExecutingStatus == structures.executeStatus.NotQueued || item.Value.ExecutingStatus == structures.executeStatus.ExecutingFailure || item.Value.ExecutingStatus == structures.executeStatus.Failed)).OrderBy(item => item.Value.NewFullPath).OrderBy(item => item.Value.UpdateQueueDateTime);
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex, target_path);
                return null;
            }
        }

        /// <summary>
        /// Returns Success or SkippedAsDuplicate entries completed more than five minutes ago. For
        /// example, an entry completed at 10:00 qualifies from just after 10:05. They are sorted by
        /// completion time, with ties in path order.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> EndQueueItems()
        {
            try
            {
                return QueueItemsSnapshot.Where(item => (item.Value.ExecutingStatus == structures.executeStatus.Success || item.Value.ExecutingStatus == structures.executeStatus.SkippedAsDuplicate) && item.Value.CompleteQueueDateTime < DateTime.Now.AddMinutes(-5)).OrderBy(item => item.Value.NewFullPath).OrderBy(item => item.Value.CompleteQueueDateTime);
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns finished entries of any age, sorted by last update and then by path.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> SuccessQueueItems()
        {
            try
            {
                return QueueItemsSnapshot.Where(item => item.Value.ExecutingStatus == structures.executeStatus.Success || item.Value.ExecutingStatus == structures.executeStatus.SkippedAsDuplicate).OrderBy(item => item.Value.NewFullPath).OrderBy(item => item.Value.UpdateQueueDateTime);
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns entries currently Executing. loadQueueManagement uses this to requeue entries
        /// that were saved in that state.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> UploadingQueueItems()
        {
            try
            {
                return QueueItemsSnapshot.Where(item => item.Value.ExecutingStatus == structures.executeStatus.Executing).OrderBy(item => item.Value.NewFullPath).OrderBy(item => item.Value.UpdateQueueDateTime);
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns Failed entries, newest failure first, with equal failure times kept in path
        /// order.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> FailureQueueItems()
        {
            try
            {
                return QueueItemsSnapshot.Where(item => item.Value.ExecutingStatus == structures.executeStatus.Failed).OrderBy(item => item.Value.NewFullPath).OrderByDescending(item => item.Value.FailedQueueDateTime);
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Uses the same ordering as FailureQueueItems, for entries with status StopByCareNavi.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> FailureStopQueueItems()
        {
            try
            {
                return QueueItemsSnapshot.Where(item => item.Value.ExecutingStatus == structures.executeStatus.StopByCareNavi).OrderBy(item => item.Value.NewFullPath).OrderByDescending(item => item.Value.FailedQueueDateTime);
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Returns ExecutingFailure entries, such as those added by CreateAutoRetry, newest failure
        /// first.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> AutoRetryExecQueueItems()
        {
            try
            {
                return QueueItemsSnapshot.Where(item => item.Value.ExecutingStatus == structures.executeStatus.ExecutingFailure).OrderBy(item => item.Value.NewFullPath).OrderByDescending(item => item.Value.FailedQueueDateTime);
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Replaces the queue from CareNaviQueueItems.json, a path relative to the current working
        /// directory. A missing or empty file leaves the current queue unchanged.
        /// </summary>
        public static void loadQueueManagement()
        {
            if (File.Exists("CareNaviQueueItems.json"))
            {
                string json = File.ReadAllText("CareNaviQueueItems.json");

                if (!json.Equals(""))
                {
                    try
                    {
                        // The parsed result is discarded. The call throws unless the text is a
                        // single JSON object, which sends malformed content to the catch before
                        // System.Text.Json deserializes it.
                        JObject.Parse(json);
                        QueueItems = JsonSerializer.Deserialize<Dictionary<string, QueueItem>>(json);

                        // Entries saved while Executing or Failed go back to NotQueued, so
                        // NonExecQueueItems returns them again. Because the query snapshot keeps
                        // only CareNavi entries, entries of other app types keep their loaded
                        // status.
                        foreach (KeyValuePair<string, QueueItem> queueItem in UploadingQueueItems().ToList())
                        {
                            QueueItem qItem = getItem(queueItem.Key);
                            qItem.ExecutingStatus = structures.executeStatus.NotQueued;
                        }

                        foreach (KeyValuePair<string, QueueItem> queueItem in FailureQueueItems().ToList())
                        {
                            QueueItem qItem = getItem(queueItem.Key);
                            qItem.ExecutingStatus = structures.executeStatus.NotQueued;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any parse or reset failure leaves an empty queue instead of a partly
                        // loaded one.
                        QueueItems = new Dictionary<string, QueueItem>();
                        loggerService.Exception(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Serializes under the lock so the dictionary cannot change mid-serialization, then writes
        /// outside it. Each call overwrites the file with every entry, including those that are not
        /// CareNavi.
        /// </summary>
        public static void saveQueueManagement()
        {
            string json;
            lock (queueLock)
            {
                json = JsonSerializer.Serialize(QueueItems);
            }
            File.WriteAllText("CareNaviQueueItems.json", json);
        }

        /// <summary>
        /// Replaces oldPath where it leads NewFullPath as a whole folder (or the whole path).
        /// OldFullPath is not changed. An item with a null NewFullPath throws.
        /// </summary>
        public static void replaceEntryQueuePath(string oldPath, string newPath)
        {
            List<KeyValuePair<string, QueueItem>> entries;
            lock (queueLock)
            {
                // Copies the raw dictionary rather than the snapshot, so entries of every app type
                // have their paths rewritten.
                entries = QueueItems.ToList();
            }
            foreach (KeyValuePair<string, QueueItem> queueItem in entries)
            {
                QueueItem item = getItem(queueItem.Key);
                if (item.NewFullPath == oldPath || item.NewFullPath.StartsWith(oldPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    // For example, oldPath C:\in\a and newPath C:\out\b turn C:\in\a\x.xml into
                    // C:\out\b\x.xml. The comparison is ordinal, so C:\IN\a\x.xml is left alone.
                    item.NewFullPath = newPath + item.NewFullPath.Substring(oldPath.Length);
                }
            }
        }

        /// <summary>
        /// Queues every XML file under rootPath recursively, handling a folder's files before its
        /// subfolders. Unlike Create, it does not check for existing entries.
        /// </summary>
        private static void processDirectory(string rootPath)
        {
            foreach (string filePath in Directory.GetFiles(rootPath))
            {
                processFile(filePath);
            }

            foreach (string subDirectory in Directory.GetDirectories(rootPath))
            {
                processDirectory(subDirectory);
            }
        }

        /// <summary>
        /// Skips non-XML files and gives each XML file a NotQueued Create entry keyed by its GUID.
        /// </summary>
        private static void processFile(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            if (!asUtilityService.isXml(fileInfo.FullName))
            {
                return;
            }

            QueueItem qItem =
                new QueueItem()
                {
                    ExecutingStatus = structures.executeStatus.NotQueued,
                    ExecType = structures.queueType.Create,
                    NewFullPath = fileInfo.FullName,
                    AppType = structures.appType.CareNavi
                };
            // Records when the last file was queued in the application settings, without saving
            // them here. In this custom format, "/" is replaced by the current culture's date
            // separator.
            Properties.Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
            lock (queueLock)
            {
                QueueItems.Add(qItem.GUID, qItem);
            }
        }

        /// <summary>
        /// Works like processFile except that the entry starts in ExecutingFailure, so
        /// AutoRetryExecQueueItems returns it and NonExecQueueItems does not.
        /// </summary>
        private static void processAutoRetryFile(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            if (!asUtilityService.isXml(fileInfo.FullName))
            {
                return;
            }

            QueueItem qItem =
                new QueueItem()
                {
                    ExecutingStatus = structures.executeStatus.ExecutingFailure,
                    ExecType = structures.queueType.Create,
                    NewFullPath = fileInfo.FullName,
                    AppType = structures.appType.CareNavi
                };
            Properties.Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
            lock (queueLock)
            {
                QueueItems.Add(qItem.GUID, qItem);
            }
        }
    }
}
