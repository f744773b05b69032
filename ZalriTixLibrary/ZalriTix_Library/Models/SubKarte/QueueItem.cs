/*
 * Represents one queue entry: its status, its new and old file paths, a GUID and timestamps for
 * creation, update, parameter change, completion and failure. System.Text.Json serializes it,
 * skipping the ListViewItem and RetryExpire properties. Setting ExecutingStatus stamps the
 * completion or failure time and opens a retry window on the first DONE_ERR. RetryExpire checks
 * that window against a configured number of minutes and closes it when it reports expiry. The
 * path setters split a full path into a directory and a name, then stamp the update and
 * parameter-change times.
 */
using ZalriTix_Library.Enums;
using System;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace ZalriTix_Library.Models.SubKarte
{
    public class QueueItem
    {
        private structures.executeStatus status;
        private structures.queueType execQueueType;
        /// <summary>
        /// Each instance starts with a fresh GUID; the GUID setter replaces it, and Guid.Parse
        /// throws on a null or badly formatted string.
        /// </summary>
        private System.Guid guid = System.Guid.NewGuid();
        private string fullPath = "";
        private string path = "";
        private string name = "";
        private string oldFullPath = "";
        private string oldPath = "";
        private string oldName = "";
        private structures.appType appType = structures.appType.none;

        /// <summary>
        /// The default DateTime value means no retry window is open; ExecutingStatus opens the
        /// window and RetryExpire closes it.
        /// </summary>
        private DateTime retryStartDateTime;
        private bool permanentFailFlag;
        /// <summary>
        /// Creation and update start as the same instant; later setters move only the update time.
        /// </summary>
        public QueueItem()
        {
            this.CreateQueueDateTime = DateTime.Now;
            this.UpdateQueueDateTime = this.CreateQueueDateTime;
        }
        [JsonIgnore]
        public ListViewItem ListViewItem { get; set; }
        public structures.appType AppType
        {
            get
            {
                return this.appType;
            }
            set
            {
                this.appType = value;
            }
        }
        public structures.executeStatus ExecutingStatus
        {
            get
            {
                return this.status;
            }
            set
            {
                this.status = value;
                // The failure time is cleared on every assignment, so it stays set only for
                // DONE_ERR, DONE_EXPIRE or DONE_CANCEL.
                this.FailedQueueDateTime = new DateTime();

                if (status == structures.executeStatus.DONE_OK ||
                    status == structures.executeStatus.DONE_SKIP)
                {
                    CompleteQueueDateTime = DateTime.Now;
                    return;
                }
                else if (status == structures.executeStatus.DONE_ERR)
                {
                    // Only the first DONE_ERR starts the window; a repeated DONE_ERR keeps the
                    // earlier start, so retries do not extend it.
                    if (retryStartDateTime == new DateTime())
                    {
                        retryStartDateTime = DateTime.Now;
                    }

                    this.FailedQueueDateTime = DateTime.Now;
                }
                else if (status == structures.executeStatus.DONE_EXPIRE ||
                         status == structures.executeStatus.DONE_CANCEL)
                {

                    this.FailedQueueDateTime = DateTime.Now;

                }

            }
        }
        public structures.queueType ExecType
        {
            get
            {
                return this.execQueueType;
            }
            set
            {
                this.execQueueType = value;
                // Changing the queue type counts as an update but not as a parameter change.
                UpdateQueueDateTime = DateTime.Now;
            }
        }
        public string NewFullPath
        {
            get
            {
                return fullPath;
            }
            set
            {
                try
                {
                    // An empty string is ignored and the earlier path, directory and name are
                    // kept; a null value passes this check and reaches the FileInfo constructor.
                    if (value != "")
                    {
                        fullPath = value;
                        System.IO.FileInfo info = new System.IO.FileInfo(fullPath);
                        path = info.Directory.FullName;
                        name = info.Name;
                        UpdateQueueDateTime = System.DateTime.Now;
                        // The parameter-change time is given the same value as the update time, so
                        // the two stay equal after a path change.
                        ParamChangeQueueDateTime = UpdateQueueDateTime;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        public string OldFullPath
        {
            get
            {
                return this.oldFullPath;
            }
            set
            {
                try
                {
                    if (value != "")
                    {
                        // Same splitting as NewFullPath, applied to the entry's previous location.
                        this.oldFullPath = value;
                        System.IO.FileInfo info = new System.IO.FileInfo(this.oldFullPath);
                        this.oldPath = info.Directory.FullName;
                        this.oldName = info.Name;
                        this.UpdateQueueDateTime = System.DateTime.Now;
                        ParamChangeQueueDateTime = UpdateQueueDateTime;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
        public string GUID
        {
            get
            {
                return this.guid.ToString();
            }
            set {
                this.guid = System.Guid.Parse(value);
            }
        }
        public DateTime CreateQueueDateTime { get; set; }
        public DateTime UpdateQueueDateTime { get; set; }
        public DateTime ParamChangeQueueDateTime { get; set; }
        public DateTime CompleteQueueDateTime { get; set; }
        public DateTime FailedQueueDateTime { get; set; }
        [JsonIgnore]
        public bool RetryExpire
        {
            get
            {
                // Returns true when the permanent-fail flag is set, or when the status is anything
                // other than DONE_ERR. Under DONE_ERR it is true only once the configured interval
                // has passed.
                bool expired = false;

                if (permanentFailFlag == false)
                {
                    if (status == structures.executeStatus.DONE_ERR)
                    {
                        // Example: with an interval of 30 and a retry start of 10:00, this returns
                        // false until just after 10:30, then true.
                        if (retryStartDateTime.AddMinutes(Properties.Settings1.Default.queue_retry_expire_interval_minutes) < DateTime.Now)
                        {
                            expired = true;
                            // Reading this property clears the window when it reports expiry, so
                            // the next DONE_ERR starts a new one.
                            retryStartDateTime = new DateTime();
                        }
                    }
                    else
                    {
                        expired = true;
                        retryStartDateTime = new DateTime();
                    }
                }
                else
                {
                    // The permanent-fail path leaves the retry window untouched.
                    expired = true;
                }

                return expired;
            }
            // Assigned values are discarded; the result is always computed from the current state.
            set { }
        }
        /// <summary>
        /// A write-only flag. Once it is true, RetryExpire reports expiry whatever the status.
        /// </summary>
        public bool PermanentFailFlag
        {
            set
            {
                permanentFailFlag = value;
            }
        }
        public string ErrMessage { get; set; }
    }
}
