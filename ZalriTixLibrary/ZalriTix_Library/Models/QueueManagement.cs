/*
 * Keeps a static in-memory queue of upload items, keyed by each item's GUID and guarded by a
 * single lock, and saves it to and loads it from QueueItems.json. Create and CreateAutoRetry add
 * items for files on disk, and getItem and RemoveQueue read and drop them. Each status query
 * builds on QueueItemsSnapshot, a filtered copy of the dictionary. loadQueueManagement replaces
 * the whole dictionary when the file parses, so items added before it runs are then gone.
 * reEntrantChange and replaceEntryQueuePath rewrite stored paths after a folder has moved.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace ZalriTix_Library.Models
{

	public class QueueManagement
	{

        /// <summary>
        /// Maps each item's GUID to the item. Adds, removals, lookups and copies in this class take
        /// queueLock first.
        /// </summary>
        private static Dictionary<string, QueueItem> QueueItems = new Dictionary<string, QueueItem>();
        private static readonly object queueLock = new object();
        /// <summary>
        /// Returns the AG_NEXUS items of a fresh copy of the dictionary. It gives null if copying
        /// keeps failing for more than five minutes or the outer code throws. Between tries it
        /// pumps the Windows Forms message queue, so the UI keeps handling messages while this
        /// waits.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, QueueItem>> QueueItemsSnapshot
        {
            get
            {
                DateTime start = System.DateTime.Now;

                try
                {
                    Dictionary<string, QueueItem> queueItemsCopy = null;
                    bool copied = false;
                    do
                    {
                        try
                        {
                            // The copy is taken under the queue lock, so no other caller changes
                            // the dictionary mid-copy.
                            lock (queueLock)
                            {
                                queueItemsCopy = new Dictionary<string, QueueItem>(QueueItems);
                            }
                            copied = true;
                        }
                        catch (Exception ex)
                        {
                            // Example: started at 10:00:00, a copy failing at 10:04:59 is tried
                            // again, and one failing at 10:05:01 is logged and null is returned.
                            if (System.DateTime.Now > start.AddMinutes(5))
                            {
                                Services.loggerService.Exception(ex);
                                return null;
                            }
                        }
                        // This also runs once after a successful copy, before the loop ends.
                        Application.DoEvents();
                    } while (!copied);

                    // Where is lazy: the AppType filter runs when the caller enumerates, over this
                    // copy, so later changes to the dictionary do not show in the result.
                    return queueItemsCopy.Where(item => item.Value.AppType == Enums.structures.appType.AG_NEXUS);
                }
                catch (Exception ex)
                {
                    Services.loggerService.Exception(ex);
                    return null;
                }

            }
        }

        /// <summary>
        /// After a folder tree has moved from oldFullPath to newFullPath, walks the new tree and
        /// updates non-success items that still refer to old paths. For a subfolder, an upload item
        /// is removed. For a file, an upload item is pointed at the new path. A child folder's old
        /// path is rebuilt by putting oldFullPath in place of newFullPath in its new path.
        /// </summary>
        private static void reEntrantChange(string oldFullPath, string newFullPath, Enums.structures.queueType queue_type)
        {
            DirectoryInfo newDirectory = new DirectoryInfo(newFullPath);

            foreach (DirectoryInfo newChildDir in newDirectory.GetDirectories("*", SearchOption.TopDirectoryOnly))
            {
                // Recursing first means the deepest folders are handled before their parents.
                reEntrantChange(oldFullPath + "\\" + newChildDir.Name, newChildDir.FullName, queue_type);

                // 処理中のファイルは処理停止
                foreach (KeyValuePair<string, QueueItem> queueItem in NonSuccessQueueItems(newChildDir.FullName.Replace(newFullPath, oldFullPath)).ToList())
                {
                    // Only the first matching item is touched. Both branches break after it: an
                    // upload is dropped, any other kind gets its status back.
                    QueueItem item = getItem(queueItem.Key);

                    // A removed upload item keeps the Cancel status on the object it was removed
                    // with.
                    Enums.structures.executeStatus status = item.ExecutingStatus;
                    item.ExecutingStatus = Enums.structures.executeStatus.Cancel;
                    if (item.ExecType != Enums.structures.queueType.Upload)
                    {
                        item.ExecutingStatus = status;
                        break;
                    }

                    RemoveQueue(queueItem.Key);
                    break;
                }
            }

            foreach (FileInfo newFile in newDirectory.GetFiles("*", SearchOption.TopDirectoryOnly))
            {

                // The old and new file paths differ only in their folder part.
                string oldFilePath = oldFullPath + "\\" + newFile;

                string newFilePath = newFullPath + "\\" + newFile;
                // Files no longer present at the new path are skipped.
                if (!File.Exists(newFilePath))
                {
                    continue;
                }

                // Only the first non-success item found for the old path is updated; any others
                // are left as they are.
                foreach (KeyValuePair<string, QueueItem> queueItem in NonSuccessQueueItems(oldFilePath).ToList())
                {
                    QueueItem item = getItem(queueItem.Key);

                    Enums.structures.executeStatus status = item.ExecutingStatus;
                    item.ExecutingStatus = Enums.structures.executeStatus.Cancel;

                    // The status reads Cancel while NewFullPath is moved and is then restored, so
                    // the net status is unchanged. OldFullPath is not touched, so the item still
                    // matches the old path in lookups that test either path.
                    if (item.ExecType == Enums.structures.queueType.Upload)
                    {
                        item.NewFullPath = newFilePath;
                    }

                    item.ExecutingStatus = status;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the key is absent (KeyNotFoundException) or null
        /// (ArgumentNullException).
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
        /// Removing an absent key does nothing, since Dictionary.Remove just returns false.
        /// </summary>
        public static void RemoveQueue(string key)
        {
            lock (queueLock)
            {
                QueueItems.Remove(key);
            }
        }

        /// <summary>
        /// Queues a newly seen file for upload and returns its new item. Returns null if the file has
        /// no patient id, is already waiting, is not a kind that is queued, or cannot be read.
        /// </summary>
        public static QueueItem Create(string fullPath)
        {

            try
            {
                // todaykan.csv, in any casing, is exempt from the patient id check, and patientId
                // stays null for it.
                string patientId = null;
                if (Path.GetFileName(fullPath).ToLower() != "todaykan.csv")
                {
                    patientId = asUtilityService.getPatientId(fullPath);
                    if (patientId == null)
                    {
                        return null;
                    }
                }


                QueueItem existingItem = null;
                FileInfo fileInfo = new FileInfo(fullPath);

                // If several items match, the last one is kept; only whether any matched is used
                // below.
                foreach (KeyValuePair<string, QueueItem> queueItem in NonSuccessQueueItems(fullPath).ToList())
                {
                    existingItem = getItem(queueItem.Key);
                }

                if (existingItem != null)
                {
                    return null;
                }

                // Branches: a todaykan csv is queued as it is; any other .csv only if its name
                // contains the patient id; any other existing file goes to processFile, which
                // queues only XML.
                if (asUtilityService.isTodayKanCsv(fileInfo.Name))
                {
                    var item = new QueueItem { ExecutingStatus = Enums.structures.executeStatus.NoExec, ExecType = Enums.structures.queueType.Upload, NewFullPath = fileInfo.FullName, AppType = Enums.structures.appType.AG_NEXUS };
                    lock (queueLock)
                    {
                        // Dictionary.Add throws on a duplicate GUID key; the catch below then logs
                        // and returns null.
                        QueueItems.Add(item.GUID, item);
                    }
                    return item;
                }
                else if (fileInfo.Extension.ToLower() == ".csv")
                {
                    // Example: with patient id 12345, a file named 12345_note.csv is queued, while
                    // other.csv falls through and null is returned.
                    if (fileInfo.Name.Contains(patientId))
                    {
                        var item = new QueueItem { ExecutingStatus = Enums.structures.executeStatus.NoExec, ExecType = Enums.structures.queueType.Upload, NewFullPath = fileInfo.FullName, AppType = Enums.structures.appType.AG_NEXUS };
                        lock (queueLock)
                        {
                            QueueItems.Add(item.GUID, item);
                        }
                        return item;
                    }
                }
                else if (File.Exists(fullPath))
                {
                    return processFile(fullPath);
                }

                // Reached for a .csv whose name lacks the patient id, or for a path with no file;
                // existingItem is null here, since a non-null one returned earlier.
                return existingItem;
            }
            catch (Exception ex)
            {
                Services.loggerService.Exception(ex, fullPath);
                return null;
            }

        }

        /// <summary>
        /// Queues an XML file in AutoRetry status rather than NoExec. It needs a patient id and an
        /// existing file. Unlike Create, it does not look for an item already queued for the path
        /// and has no .csv handling. Errors are logged, not returned.
        /// </summary>
        public static void CreateAutoRetry(string fullPath)
        {

            try
            {
                string patientId = asUtilityService.getPatientId(fullPath);
                FileInfo fileInfo = new FileInfo(fullPath);

                if (patientId == null)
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
                Services.loggerService.Exception(ex, fullPath);

            }

        }

        /// <summary>
        /// Waiting items whose UpdateQueueDateTime is more than one second old. Example: an item
        /// updated at 10:00:00.5 is left out at 10:00:01.2 and returned from 10:00:01.6. The clock
        /// is read when the caller enumerates.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonExecQueueItems()
        {
            try
            {
                // Two orderby clauses become OrderBy followed by OrderBy. The second, stable sort
                // makes UpdateQueueDateTime the order, and NewFullPath only orders ties. The same
                // holds for the queries below.
                return from item in QueueItemsSnapshot
                       where
                            item.Value.ExecutingStatus == Enums.structures.executeStatus.NoExec &&
                            item.Value.UpdateQueueDateTime < System.DateTime.Now.AddSeconds(-1)
                       orderby item.Value.NewFullPath
                       orderby item.Value.UpdateQueueDateTime
                       select item;
            }
            catch (Exception ex)
            {
                Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Waiting items whose new or old path equals target_path exactly, by ordinal string
        /// equality.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonExecQueueItems(string target_path)
        {
            try
            {
                return from item in QueueItemsSnapshot
                       where
                            (item.Value.NewFullPath == target_path || item.Value.OldFullPath == target_path) &&
                            item.Value.ExecutingStatus == Enums.structures.executeStatus.NoExec
                       orderby item.Value.NewFullPath
                       orderby item.Value.UpdateQueueDateTime
                       select item;
            }
            catch (Exception ex)
            {
                Services.loggerService.Exception(ex, target_path);
                return null;
            }
        }

        /// <summary>
        /// Like NonExecQueueItems(string), but it matches with string.StartsWith, a
        /// culture-sensitive prefix test; for example, target C:\in matches C:\in\sub\a.xml.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonExecQueueItemsWithChilds(string target_path)
        {
            // The try only covers building the query; errors raised while filtering reach the
            // caller during enumeration.
            try
            {
                return from item in QueueItemsSnapshot
                       where
                            (item.Value.NewFullPath.StartsWith(target_path) || item.Value.OldFullPath.StartsWith(target_path)) &&
                            item.Value.ExecutingStatus == Enums.structures.executeStatus.NoExec
                       orderby item.Value.NewFullPath
                       orderby item.Value.UpdateQueueDateTime
                       select item;
            }
            catch (Exception ex)
            {
                Services.loggerService.Exception(ex, target_path);
                return null;
            }
        }

        /// <summary>
        /// Items not yet finished well (NoExec, AutoRetry or Failure) matched exactly on either
        /// path. Create and reEntrantChange use it to find an item already standing for a path.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonSuccessQueueItems(string target_path)
        {
            try
            {
                return from item in QueueItemsSnapshot
                       where
                            (item.Value.NewFullPath == target_path || item.Value.OldFullPath == target_path) &&
                            (item.Value.ExecutingStatus == Enums.structures.executeStatus.NoExec || item.Value.ExecutingStatus == Enums.structures.executeStatus.AutoRetry || item.Value.ExecutingStatus == Enums.structures.executeStatus.Failure)
                       orderby item.Value.NewFullPath
                       orderby item.Value.UpdateQueueDateTime
                       select item;
            }
            catch (Exception ex)
            {
                Services.loggerService.Exception(ex, target_path);
                return null;
            }
        }
        /// <summary>
        /// Prefix version of NonSuccessQueueItems, with the same three statuses.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> NonnSuccessQueueItemsWithChilds(string target_path)
        {
            try
            {
                return from item in QueueItemsSnapshot
                       where
                            (item.Value.NewFullPath.StartsWith(target_path) || item.Value.OldFullPath.StartsWith(target_path)) &&
                            (item.Value.ExecutingStatus == Enums.structures.executeStatus.NoExec || item.Value.ExecutingStatus == Enums.structures.executeStatus.AutoRetry || item.Value.ExecutingStatus == Enums.structures.executeStatus.Failure)
                       orderby item.Value.NewFullPath
                       orderby item.Value.UpdateQueueDateTime
                       select item;
            }
            catch (Exception ex)
            {
                Services.loggerService.Exception(ex, target_path);
                return null;
            }
        }

        /// <summary>
        /// Finished items (Success or Skip) whose CompleteQueueDateTime is more than five minutes
        /// past, oldest completion first. Example: an item completed at 10:00 is returned from just
        /// after 10:05.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> EndQueueItems()
        {
            try
            {
                return from item in QueueItemsSnapshot
                       where
                            (item.Value.ExecutingStatus == Enums.structures.executeStatus.Success || item.Value.ExecutingStatus == Enums.structures.executeStatus.Skip) &&
                            item.Value.CompleteQueueDateTime < System.DateTime.Now.AddMinutes(-5)
                       orderby item.Value.NewFullPath
                       orderby item.Value.CompleteQueueDateTime
                       select item;
            }
            catch (Exception ex)
            {
                Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Success or Skip items with no age limit, ordered by UpdateQueueDateTime rather than
        /// completion time.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> SuccessQueueItems()
        {
            try
            {
                return from item in QueueItemsSnapshot
                       where
                            item.Value.ExecutingStatus == Enums.structures.executeStatus.Success || item.Value.ExecutingStatus == Enums.structures.executeStatus.Skip
                       orderby item.Value.NewFullPath
                       orderby item.Value.UpdateQueueDateTime
                       select item;
            }
            catch (Exception ex)
            {
                Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Items in Execute status; loadQueueManagement puts these back to NoExec.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> UploadingQueueItems()
        {
            try
            {
                return from item in QueueItemsSnapshot
                       where
                            item.Value.ExecutingStatus == Enums.structures.executeStatus.Execute
                       orderby item.Value.NewFullPath
                       orderby item.Value.UpdateQueueDateTime
                       select item;
            }
            catch (Exception ex)
            {
                Services.loggerService.Exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Failure items, most recent FailedQueueDateTime first.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> FailureQueueItems()
        {
            try
            {
                return from item in QueueItemsSnapshot
                       where
                            item.Value.ExecutingStatus == Enums.structures.executeStatus.Failure
                       orderby item.Value.NewFullPath
                       orderby item.Value.FailedQueueDateTime descending
                       select item;
            }
            catch (Exception ex)
            {
                Services.loggerService.Exception(ex);
                return null;
            }
        }

        public static IEnumerable<KeyValuePair<string, QueueItem>> FailureStopQueueItems()
        {
            try
            {
                return from item in QueueItemsSnapshot
                       where
                            item.Value.ExecutingStatus == Enums.structures.executeStatus.Stop
                       orderby item.Value.NewFullPath
                       orderby item.Value.FailedQueueDateTime descending
                       select item;
            }
            catch (Exception ex)
            {
                Services.loggerService.Exception(ex);
                return null;
            }
        }

        public static IEnumerable<KeyValuePair<string, QueueItem>> AutoRetryExecQueueItems()
        {
            try
            {
                return from item in QueueItemsSnapshot
                       where
                            item.Value.ExecutingStatus == Enums.structures.executeStatus.AutoRetry
                       orderby item.Value.NewFullPath
                       orderby item.Value.FailedQueueDateTime descending
                       select item;
            }
            catch (Exception ex)
            {
                Services.loggerService.Exception(ex);
                return null;
            }
        }


        /// <summary>
        /// NoExec items whose ExecCount is over 500: a count of 500 is not returned, 501 is.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, QueueItem>> ExecTimeoutQueueItems()
        {
            try
            {
                return from item in QueueItemsSnapshot
                       where
                            item.Value.ExecutingStatus == Enums.structures.executeStatus.NoExec && item.Value.ExecCount > 500
                       orderby item.Value.NewFullPath
                       orderby item.Value.CompleteQueueDateTime
                       select item;
            }
            catch (Exception ex)
            {
                Services.loggerService.Exception(ex);
                return null;
            }
        }
        /// <summary>
        /// Reads QueueItems.json from the current working directory. A missing or empty file leaves
        /// the dictionary as it is. A file that fails to parse or deserialize is logged and
        /// replaces the dictionary with an empty one. JObject.Parse throws unless the text is a
        /// JSON object, so only that shape reaches the typed deserializer.
        /// </summary>
        public static void loadQueueManagement()
        {

            if (File.Exists("QueueItems.json"))
            {
                string json = File.ReadAllText("QueueItems.json");
                if (!json.Equals(""))
                {
                    try
                    {
                        JObject.Parse(json);
                        QueueItems = JsonSerializer.Deserialize<Dictionary<string, QueueItem>>(json);

                        // 読込時は転送中は複数起動を避けるため待機中へ戻して起動時に転送する
                        foreach (KeyValuePair<string, QueueItem> queueItem in UploadingQueueItems().ToList())
                        {
                            QueueItem item = getItem(queueItem.Key);
                            item.ExecutingStatus = Enums.structures.executeStatus.NoExec;
                        }
                        // Failed items are also put back to NoExec so they run again. Both resets
                        // go through the snapshot, so only AG_NEXUS items change.
                        foreach (KeyValuePair<string, QueueItem> queueItem in FailureQueueItems().ToList())
                        {
                            QueueItem item = getItem(queueItem.Key);
                            item.ExecutingStatus = Enums.structures.executeStatus.NoExec;
                        }

                    }
                    catch (Exception ex)
                    {
                        QueueItems = new Dictionary<string, QueueItem>();
                        Services.loggerService.Exception(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Serializes under the lock but writes outside it, so the lock is not held during disk
        /// I/O; each call overwrites the whole file.
        /// </summary>
        public static void saveQueueManagement()
        {
            string json;
            lock (queueLock)
            {
                json = JsonSerializer.Serialize(QueueItems);
            }
            File.WriteAllText("QueueItems.json", json);
        }

        /// <summary>
        /// Rewrites the NewFullPath of every item under oldPath. Items of any AppType are included,
        /// because it copies the dictionary directly rather than using the snapshot.
        /// </summary>
        public static void replaceEntryQueuePath(string oldPath, string newPath)
        {
            List<KeyValuePair<string, QueueItem>> entries;
            lock (queueLock)
            {
                // The list is copied under the lock, so the loop below does not enumerate the live
                // dictionary while other callers change it.
                entries = QueueItems.ToList();
            }
            foreach (KeyValuePair<string, QueueItem> queueItem in entries)
            {
                QueueItem item = getItem(queueItem.Key);

                // Only the leading oldPath of the new path, as a whole folder, is replaced, and
                // OldFullPath is left unchanged. With oldPath C:\A and newPath C:\B, C:\A\x.xml
                // becomes C:\B\x.xml, and C:\AB\x.xml stays.
                if (item.NewFullPath == oldPath || item.NewFullPath.StartsWith(oldPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    item.NewFullPath = newPath + item.NewFullPath.Substring(oldPath.Length);
                }
            }
        }
        /// <summary>
        /// Queues every file in rootPath and all its subfolders, files before subfolders.
        /// processFile skips non-XML files, and its results are ignored here.
        /// </summary>
        private static void processDirectory(string rootPath)
        {
            foreach (string filePath in Directory.GetFiles(rootPath))
            {
                processFile(filePath);
            }

            foreach (string subDir in Directory.GetDirectories(rootPath))
            {
                processDirectory(subDir);
            }
        }

        /// <summary>
        /// Created once through Instance() and shared by every method in this class.
        /// </summary>
        private static readonly Services.asUtilityService asUtilityService = Services.asUtilityService.Instance();

        /// <summary>
        /// Queues an XML file as a NoExec upload and returns the new item; any other file gives
        /// null. No existing item is looked up here, so Create does that first.
        /// </summary>
        private static QueueItem processFile(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);

            if (!asUtilityService.isXml(fileInfo.FullName))
            {
                return null;
            }

            var qItem = new QueueItem { ExecutingStatus = Enums.structures.executeStatus.NoExec, ExecType = Enums.structures.queueType.Upload, NewFullPath = fileInfo.FullName, AppType = Enums.structures.appType.AG_NEXUS };
            // Records when a file was last queued. In a custom format, '/' and ':' stand for the
            // current culture's date and time separators, so the text can vary by culture.
            ZalriTix_Library.Properties.Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");

            lock (queueLock)
            {
                // Dictionary.Add throws if the GUID key already exists; nothing here catches it,
                // so the caller's handler sees it.
                QueueItems.Add(qItem.GUID, qItem);
            }
            return qItem;
        }
        /// <summary>
        /// Same as processFile, except the item starts in AutoRetry and nothing is returned.
        /// </summary>
        private static void processAutoRetryFile(string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);

            if (!asUtilityService.isXml(fileInfo.FullName))
            {
                return;
            }

            var qItem = new QueueItem { ExecutingStatus = Enums.structures.executeStatus.AutoRetry, ExecType = Enums.structures.queueType.Upload, NewFullPath = fileInfo.FullName, AppType = Enums.structures.appType.AG_NEXUS };
            ZalriTix_Library.Properties.Settings.Default.lastAccessDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");

            lock (queueLock)
            {
                QueueItems.Add(qItem.GUID, qItem);
            }
        }
    }
}
