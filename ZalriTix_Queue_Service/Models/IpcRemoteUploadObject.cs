/*
 * Takes each file path passed in over remoting and queues it in up to three upload modules,
 * choosing them by the user-scoped enable flags, which are read again on every call. Create and
 * CreateAutoRetry differ only in which queue method they call.
 */
using System;

namespace ZalriTix_Queue_Service.Models
{
    /// <summary>
    /// Registered by ipcServer as "xmlPath": the imaging program hands each file it writes to
    /// Create (or CreateAutoRetry), which queues it in every module switched on.
    /// </summary>
    public class IpcRemoteUploadObject : MarshalByRefObject
    {
        public void Create(string fullPath)
        {
            // Each flag is checked on its own, so one path can be queued in all three modules, or
            // in none if all are off.
            if (ZalriTix_Library.Properties.Settings.Default.isEnabledZalriTix)
            {
                ZalriTix_Library.Models.QueueManagement.Create(fullPath);
            }

            if (ZalriTix_Library.Properties.Settings.Default.isEnabledCareNavi)
            {
                ZalriTix_Library.Models.FutureCareNavi.QueueManagement.Create(fullPath);
            }

            if (ZalriTix_Library.Properties.Settings.Default.isEnabledSubKarte)
            {
                ZalriTix_Library.Models.SubKarte.QueueManagement.Create(fullPath);
            }
        }

        public void CreateAutoRetry(string fullPath)
        {
            if (ZalriTix_Library.Properties.Settings.Default.isEnabledZalriTix)
            {
                ZalriTix_Library.Models.QueueManagement.CreateAutoRetry(fullPath);
            }

            if (ZalriTix_Library.Properties.Settings.Default.isEnabledCareNavi)
            {
                ZalriTix_Library.Models.FutureCareNavi.QueueManagement.CreateAutoRetry(fullPath);
            }

            if (ZalriTix_Library.Properties.Settings.Default.isEnabledSubKarte)
            {
                ZalriTix_Library.Models.SubKarte.QueueManagement.CreateAutoRetry(fullPath);
            }
        }

        /// <summary>
        /// Returning null gives this remoted object a lease that never expires, so it stays
        /// reachable for as long as clients use it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
