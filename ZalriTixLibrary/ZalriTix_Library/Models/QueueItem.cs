/*
 * Models one queued file operation, with its source and destination paths, its execution status
 * and the timestamps of its lifecycle. Assigning ExecutingStatus drives most of the state. Moving
 * from WAIT_FOR_EXEC to EXECUTING bumps the execution count, completion stamps
 * CompleteQueueDateTime, and the failure states stamp FailedQueueDateTime, with FAILED also
 * opening a retry window. RetryExpire compares that window against a configured number of minutes,
 * and reading it can reset the window. The path setters split a full path into directory and file
 * name and refresh the update timestamps, while ListViewItem and RetryExpire are left out of JSON
 * serialization.
 */
using ZalriTix_Library.Enums;
using System;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using ZalriTix_Library.Properties;
namespace ZalriTix_Library.Models
{
    public class QueueItem
    {
        /// <summary>
        /// Each instance gets a fresh Guid, which the GUID setter replaces; Guid.Parse throws on a
        /// string that is not a valid Guid.
        /// </summary>
        private Guid guid = System.Guid.NewGuid();
        private structures.executeStatus status;
        private structures.queueType execQueueType;
        /// <summary>
        /// The default DateTime means no retry window is open; the FAILED branch of ExecutingStatus
        /// sets it only while it is at this default.
        /// </summary>
        private DateTime retryStartDateTime;

        private structures.appType appType;
        private string fullPath = "", path = "", name = "";
        private string oldFullPath = "", oldPath = "", oldName = "";
        private int execCount;
        private bool permanentFailFlag; //将来拡張用フラグ

        public QueueItem()
        {
            this.CreateQueueDateTime = DateTime.Now;
            this.UpdateQueueDateTime = this.CreateQueueDateTime;
        }
        [JsonIgnore]
        public ListViewItem ListViewItem { get; set; }
        /// <summary>
        /// アプリケーション区分：localDisk/windowsServer/AwsS3
        /// </summary>
        public structures.appType AppType
        {
            get { return this.appType; }
            set { this.appType = value; }
        }

        /// <summary>
        /// 実行ステータス
        /// </summary>
        public structures.executeStatus ExecutingStatus
        {
            get { return this.status; }
            set
            {
                // Only the WAIT_FOR_EXEC to EXECUTING transition counts, so assigning EXECUTING
                // again while already EXECUTING leaves execCount unchanged.
                if (value == structures.executeStatus.EXECUTING
                  && this.status == structures.executeStatus.WAIT_FOR_EXEC)
                {
                    //WAIT_FOR_EXECの状態から実行に変わるにはカウントアップする
                    this.execCount++;
                }
                this.status = value;

                // Cleared on every status assignment and restamped below only for FAILED,
                // NO_SOURCE or NO_DESTINATION.
                this.FailedQueueDateTime = new DateTime();

                if (this.status == structures.executeStatus.COMPLETED
                  || this.status == structures.executeStatus.COMPLETED_BUT_AUTH)
                {
                    this.CompleteQueueDateTime = DateTime.Now;
                }
                else if (this.status == structures.executeStatus.FAILED)
                {
                    // Example: a first FAILED at 10:00 sets the retry start to 10:00; a second
                    // FAILED at 10:03 keeps 10:00 but moves FailedQueueDateTime to 10:03.
                    if (this.retryStartDateTime == new DateTime())
                    {
                        //リトライの開始日時を保存
                        this.retryStartDateTime = DateTime.Now;
                    }

                    this.FailedQueueDateTime = DateTime.Now;
                }
                else if (this.status == structures.executeStatus.NO_SOURCE
                  || this.status == structures.executeStatus.NO_DESTINATION)
                {
                    this.FailedQueueDateTime = DateTime.Now;
                }
            }
        }
        /// <summary>
        /// 実行待機
        /// </summary>
        public structures.queueType ExecType
        {
            get { return this.execQueueType; }
            set
            {
                // Changing the queue type refreshes UpdateQueueDateTime but leaves
                // ParamChangeQueueDateTime as it was.
                this.execQueueType = value;
                //キューに投入した時刻
                this.UpdateQueueDateTime = DateTime.Now;
            }
        }

        public string NewFullPath
        {
            get { return this.fullPath; }
            set
            {
                try
                {
                    // An empty string is ignored and keeps the previous path, name and timestamps.
                    // Otherwise FileInfo splits the path, so "C:\data\a.txt" gives path "C:\data"
                    // and name "a.txt".
                    if (value != "")
                    {
                        this.fullPath = value;
                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(this.fullPath);
                        this.path = fileInfo.Directory.FullName;
                        this.name = fileInfo.Name;
                        this.UpdateQueueDateTime = DateTime.Now;
                        this.ParamChangeQueueDateTime = this.UpdateQueueDateTime;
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
            get { return this.oldFullPath; }
            set
            {
                try
                {
                    // Splits the old location the same way; both path setters write the same
                    // UpdateQueueDateTime and ParamChangeQueueDateTime.
                    if (value != "")
                    {
                        this.oldFullPath = value;
                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(this.oldFullPath);
                        this.oldPath = fileInfo.Directory.FullName;
                        this.oldName = fileInfo.Name;
                        this.UpdateQueueDateTime = DateTime.Now;
                        this.ParamChangeQueueDateTime = this.UpdateQueueDateTime;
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
            get { return this.guid.ToString(); }
            set { this.guid = System.Guid.Parse(value); }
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
                // With the permanent flag set, the result is true. Otherwise, any status other
                // than FAILED gives true and resets the retry start. A FAILED status gives true
                // only once the configured minutes have passed since the retry start.
                bool expired = false;

                if (this.permanentFailFlag == false)
                {
                    if (this.status == structures.executeStatus.FAILED)
                    {
                        // Example with an interval of 5: after a failure at 10:00, a read at 10:04
                        // returns false, while a read at 10:06 returns true and resets the start,
                        // so the next FAILED assignment opens a new window. Reading this property
                        // therefore changes state.
                        if (this.retryStartDateTime.AddMinutes(Settings1.Default.queue_retry_expire_interval_minutes) < DateTime.Now)
                        {
                            expired = true;

                            //重要。連続でFALIEDに更新されてほしくない。初期化して5分待って再度FAILED状態になったらタイムアウトに設定してほしい
                            this.retryStartDateTime = new DateTime();
                        }
                    }
                    else
                    {
                        expired = true;

                        //重要。連続でFALIEDに更新されてほしくない。初期化して5分待って再度FAILED状態になったらタイムアウトに設定してほしい
                        this.retryStartDateTime = new DateTime();
                    }
                }
                else
                {
                    expired = true;
                }

                return expired;
            }
            // Assignments are discarded, and the value is always computed from the fields.
            set { }
        }

        /// <summary>
        /// Write-only; once set to true, RetryExpire returns true whatever the status is.
        /// </summary>
        public bool PermanentFailFlag
        {
            set { this.permanentFailFlag = value; }
        }

        /// <summary>
        /// 例外時のエラーメッセージ
        /// </summary>
        public string ErrMessage { get; set; }

        /// <summary>
        /// Ctタグにエラー
        /// </summary>
        public bool HasCtTagError { get; set; } = false;

        /// <summary>
        /// Ctのパス長オーバーエラー
        /// </summary>
        public bool HasCtPathError { get; set; } = false;

        /// <summary>
        /// Zipが重複エラー
        /// </summary>
        public bool CtZipExistsError { get; set; } = false;

        /// <summary>
        /// The setter overwrites the counter that ExecutingStatus increments.
        /// </summary>
        public int ExecCount
        {
            get { return this.execCount; }
            set { this.execCount = value; }
        }
    }
}
