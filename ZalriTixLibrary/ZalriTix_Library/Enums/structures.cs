namespace ZalriTix_Library.Enums
{
    /// <summary>
    /// Shared enums of the three upload modules. Each module's files name the same state in their
    /// own words, so every state has one member and the other names are aliases of it:
    /// module models (ZalriTix / FutureCareNavi / SubKarte), the item setters, and laravelService.
    /// </summary>
    public class structures
    {
        public enum executeStatus
        {
            // Queued by QueueManagement.Create and selected by NonExecQueueItems; loadQueueManagement
            // puts running and failed items back here. Leaving it for EXECUTING counts a run.
            NoExec = 0,
            NonExec = NoExec,
            NotQueued = NoExec,
            WAIT_FOR_EXEC = NoExec,
            待機中 = NoExec,

            // Running (UploadingQueueItems); set by laravelService before each upload.
            Execute = 1,
            Exec = Execute,
            Executing = Execute,
            EXECUTING = Execute,
            実行中 = Execute,

            // Done; the setter stamps CompleteQueueDateTime, which EndQueueItems waits five minutes on.
            Success = 2,
            synced = Success,
            COMPLETED = Success,
            DONE_OK = Success,
            完了 = Success,

            // Done without upload (duplicate/renamed); also stamped and collected by gcService.
            Skip = 3,
            SkippedAsDuplicate = Skip,
            SuccessEnd = Skip,
            renamed = Skip,
            COMPLETED_BUT_AUTH = Skip,
            DONE_SKIP = Skip,

            // Paused after a temporary failure: the setter starts the retry window that RetryExpire
            // reads, and the retry pass (AutoRetryExecQueueItems) sends it back to 待機中 until the
            // window ends, then marks it エラー.
            AutoRetry = 4,
            AutoRetryExec = AutoRetry,
            ExecutingFailure = AutoRetry,
            retrying = AutoRetry,
            FAILED = AutoRetry,
            DONE_ERR = AutoRetry,
            一時停止 = AutoRetry,

            // Failed (FailureQueueItems); stamps FailedQueueDateTime and is queued again at the next
            // start by loadQueueManagement.
            Failure = 5,
            Failed = Failure,
            failed = Failure,
            NO_SOURCE = Failure,
            DONE_EXPIRE = Failure,
            エラー = Failure,

            // Stopped (FailureStopQueueItems); stamps FailedQueueDateTime and is not retried.
            Stop = 6,
            FailureStop = Stop,
            StopByCareNavi = Stop,
            timeout = Stop,
            NO_DESTINATION = Stop,
            DONE_CANCEL = Stop,

            // Held while a renamed folder's paths are rewritten, then restored.
            Cancel = 7,
            Changing = Cancel,
        }

        public enum queueType
        {
            Upload = 0,
            Create = Upload,
            新規 = Upload,
            Update = 1,
            更新 = Update,
            Move = 2,
            移動 = Move,
            Rename = 3,
            リネーム = Rename,
            Delete = 4,
            削除 = Delete,
        }

        public enum appType
        {
            none = 0,
            no_specified = none,
            AG_NEXUS = 1,
            CareNavi = 2,
            SubKarte = 3,
        }

        public enum httpMethod
        {
            get,
            post,
            put,
        }
    }
}
