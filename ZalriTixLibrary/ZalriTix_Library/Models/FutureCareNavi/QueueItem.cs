/*
 * Holds one queued file operation: the new and old file paths split into folder and name, the
 * target application, the queue type, the execution status and a set of timestamps. Setting a path
 * or the queue type refreshes the update time, and setting the status stamps completion or failure
 * times. The retry window starts at the first switch to retrying and is judged, and cleared, only
 * when RetryExpire is read, so reading that property changes state.
 */
using ZalriTix_Library.Enums;
using System;
using System.Text.Json.Serialization;

namespace ZalriTix_Library.Models.FutureCareNavi
{
    /// <summary>
    /// キュー用のデータ構造類
    /// </summary>
    public class QueueItem
    {

        /// <summary>
        /// <paramref name="status"/>のプロパティ
        /// </summary>
        private structures.executeStatus status;
        /// <summary>
        /// <paramref name="execQueueType"/>のプロパティ
        /// </summary>
        private structures.queueType execQueueType;
        /// <summary>
        /// Set on the first switch to retrying and kept through later retrying assignments; only a
        /// read of RetryExpire puts it back to default, which lets the next retrying start a new
        /// window.
        /// </summary>
        private DateTime retryStartDateTime;

        /// <summary>
        /// When true, RetryExpire reports expiry at once whatever the status; it is written only
        /// through PermanentFailFlag.
        /// </summary>
        private bool permanentFailFlag;

        // キューごとの識別用GUID 
        private Guid guid = Guid.NewGuid();

		/// <summary>
		/// 新規ファイル名(フルパス)
		/// </summary>
		private string fullPath = "";
		/// <summary>
		/// 新規ファイル名(フォルダ)
		/// </summary>
		private string path = "";
		/// <summary>
		/// 新規ファイル名(ファイル名)
		/// </summary>
		private string name = "";

		/// <summary>
		/// 古いファイル名(フルパス)
		/// </summary>
		private string oldFullPath = "";
		/// <summary>
		/// 古いファイル名(フォルダ)
		/// </summary>
		private string oldPath = "";
		/// <summary>
		/// 古いファイル名(ファイル名)
		/// </summary>
		private string oldName = "";

		/// <summary>
		/// ファイルを使用するアプリケーション識別子
		/// </summary>
		private structures.appType appType = structures.appType.no_specified;

        /// <summary>
        /// QueueItemコレクションのコンストラクタ
        /// </summary>
        /// <remarks>
        /// 登録日時と最終更新日時を現在日時で設定する
        /// </remarks>
        public QueueItem()
        {
            CreateQueueDateTime = DateTime.Now;
            // Update equals creation time, so a fresh item reads as unchanged;
            // ParamChangeQueueDateTime stays default until a path is set.
            UpdateQueueDateTime = CreateQueueDateTime;
        }

        /// <summary>
        /// リストビューアイテム（UIを表現するためのコンポーネント）をシリアライズ時は無視
        /// </summary>
        [JsonIgnore]
        public System.Windows.Forms.ListViewItem ListViewItem { get; set; }

        public ZalriTix_Library.Enums.structures.appType AppType {
            get => appType;
            set => appType = value;
        }

        /// <summary>
        /// 変更時は実行状態に応じて完了日時・失敗日時を設定
        /// </summary>
        public ZalriTix_Library.Enums.structures.executeStatus ExecutingStatus {
            get => status;
            set
            {
                status = value;
                // Cleared on every assignment, so moving from failed to synced or to an unlisted
                // status leaves no failure time; CompleteQueueDateTime is not cleared this way.
                FailedQueueDateTime = default;
                if (status == structures.executeStatus.synced || status == structures.executeStatus.renamed)
                {
                    CompleteQueueDateTime = DateTime.Now;
                }
                else if (status == structures.executeStatus.retrying)
                {
                    // Keeps the first retry time, so retrying at 10:00 and again at 10:20 still
                    // measures expiry from 10:00.
                    if (retryStartDateTime == default)
                    {
                        retryStartDateTime = DateTime.Now;
                    }
                    FailedQueueDateTime = DateTime.Now;
                }
                else if (status == structures.executeStatus.failed || status == structures.executeStatus.timeout)
                {
                    FailedQueueDateTime = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// 実際のキュー実行時はこれを使用する
        /// </summary>
        public ZalriTix_Library.Enums.structures.queueType ExecType {
            get => execQueueType;
            set
            {
                execQueueType = value;
                // Only UpdateQueueDateTime moves here; ParamChangeQueueDateTime is left for path
                // changes.
                UpdateQueueDateTime = DateTime.Now;
            }
        }

        /// <summary>
        /// 新規ファイル名(フルパス)
        /// </summary>
        public string NewFullPath 
        { 
            get => fullPath;
            set 
            {
                try
                {
                    // An empty string is ignored and keeps the earlier full path, folder and name;
                    // null passes this check and reaches FileInfo, which throws.
                    if (value != "")
                    {
						fullPath = value;

						System.IO.FileInfo fi = new System.IO.FileInfo(fullPath);

						// Splits the full path, e.g. C:\work\a.txt gives folder C:\work and name
						// a.txt; FileInfo does not need the file to exist.
						path = fi.Directory.FullName;
						name = fi.Name;

                        // 更新日時を現在日時で設定
                        this.UpdateQueueDateTime = DateTime.Now;

                        // パラメータ変更日時を更新日時で設定
                        this.ParamChangeQueueDateTime = this.UpdateQueueDateTime;
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

		/// <summary>
		/// 古いファイル名(フルパス)
		/// </summary>
		public string OldFullPath 
        { 
            get => oldFullPath;
            set 
            {
                try
                {
                    // Same rules as NewFullPath: empty is ignored, and the old folder and name are
                    // derived together with the full path.
                    if (value != "")
                    {
						oldFullPath = value;

						System.IO.FileInfo fi = new System.IO.FileInfo(oldFullPath);

						oldPath = fi.Directory.FullName;
						oldName = fi.Name;

						// 更新日時を現在日時で設定
						this.UpdateQueueDateTime = DateTime.Now;

						// パラメータ変更日時を更新日時で設定
						this.ParamChangeQueueDateTime = this.UpdateQueueDateTime;
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// キューにつける識別用識別子
        /// </summary>
        public string GUID
        {
            // Round-trips through a string for serialization; the setter throws a FormatException
            // on text Guid.Parse cannot read, leaving the previous value.
            get => guid.ToString();
            set => guid = Guid.Parse(value);
        }

        /// <summary>
        /// キューとしての登録日時
        /// </summary>
        public DateTime CreateQueueDateTime { get; set; }

        /// <summary>
        /// 最終更新日時
        /// </summary>
        public DateTime UpdateQueueDateTime { get; set; }

        /// <summary>
        /// パラメータ変更時（ステータス変更以外）の日時
        /// </summary>
        public DateTime ParamChangeQueueDateTime { get; set; }

        /// <summary>
        /// 正常処理完了時の日時
        /// </summary>
        public DateTime CompleteQueueDateTime { get; set; }

        /// <summary>
        /// 失敗時の日時
        /// </summary>
        public DateTime FailedQueueDateTime { get; set; }

        /// <summary>
        /// Tells whether the item should stop retrying; a read may clear the retry start, so each
        /// read is a step rather than a plain query.
        /// </summary>
        [JsonIgnore]
        public bool RetryExpire
        {
            get
            {
                bool expired = false;

                if (!permanentFailFlag)
                {
                    if (ExecutingStatus == structures.executeStatus.retrying)
                    {
                        // With a 30-minute interval and a retry start of 10:00, a read at 10:31
                        // returns true and clears the start, while a read at 10:29 returns false
                        // and keeps it.
                        if (retryStartDateTime.AddMinutes(Properties.Settings1.Default.queue_retry_expire_interval_minutes) < DateTime.Now)
                        {
                            expired = true;
                            retryStartDateTime = default;
                        }
                    }
                    else
                    {
                        // Any status other than retrying counts as expired, including one not yet
                        // run, and clears the retry start.
                        expired = true;
                        retryStartDateTime = default;
                    }
                }
                else
                {
                    // A permanent failure expires without touching the retry start.
                    expired = true;
                }

                return expired;
            }
            // Assigned values are discarded, so the result always comes from the current state.
            set { }
        }

        /// <summary>
        /// Write-only, with no getter; the flag is read only inside RetryExpire.
        /// </summary>
        public bool PermanentFailFlag {
            set 
            {
                permanentFailFlag = value;
            }
        }

        public string ErrMessage { get; set; }
    }
}
