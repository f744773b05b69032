/*
 * Forwards queue load, save and path-replacement calls to up to three separate queue stores in the
 * library, each gated by its own enabled flag in the library's default settings. Each method
 * checks the three flags independently and in the same order, so any combination of stores can be
 * active, and with none enabled a call does nothing. The class keeps no state; its constructor and
 * Dispose are empty, so the static methods need no instance.
 */
using ZalriTix_Library.Models;
using ZalriTix_Library.Services;
using System;

namespace ZalriTix_Queue_Service.Services
{
    public class queueService : IDisposable
    {
        public queueService()
        {

        }

        /// <summary>
        /// The flags are read on every call, so a settings change between a load and a later save
        /// changes which stores are written.
        /// </summary>
        public static void loadQueueManagement()
        {
            if (ZalriTix_Library.Properties.Settings.Default.isEnabledZalriTix)
            {
                ZalriTix_Library.Models.QueueManagement.loadQueueManagement();
            }

            if (ZalriTix_Library.Properties.Settings.Default.isEnabledCareNavi)
            {
                ZalriTix_Library.Models.FutureCareNavi.QueueManagement.loadQueueManagement();
            }

            if (ZalriTix_Library.Properties.Settings.Default.isEnabledSubKarte)
            {
                ZalriTix_Library.Models.SubKarte.QueueManagement.loadQueueManagement();
            }

        }

        public static void saveQueueManagement()
        {
            if (ZalriTix_Library.Properties.Settings.Default.isEnabledZalriTix)
            {
                ZalriTix_Library.Models.QueueManagement.saveQueueManagement();
            }

            if (ZalriTix_Library.Properties.Settings.Default.isEnabledCareNavi)
            {
                ZalriTix_Library.Models.FutureCareNavi.QueueManagement.saveQueueManagement();
            }

            if (ZalriTix_Library.Properties.Settings.Default.isEnabledSubKarte)
            {
                ZalriTix_Library.Models.SubKarte.QueueManagement.saveQueueManagement();
            }

        }

        /// <summary>
        /// The same old and new path pair goes unchanged to each enabled store.
        /// </summary>
        public static void replaceEntryQueuePath(string oldPath,string newPath)
        {
            if (ZalriTix_Library.Properties.Settings.Default.isEnabledZalriTix)
            {
                ZalriTix_Library.Models.QueueManagement.replaceEntryQueuePath(oldPath, newPath);
            }

            if (ZalriTix_Library.Properties.Settings.Default.isEnabledCareNavi)
            {
                ZalriTix_Library.Models.FutureCareNavi.QueueManagement.replaceEntryQueuePath(oldPath, newPath);
            }

            if (ZalriTix_Library.Properties.Settings.Default.isEnabledSubKarte)
            {
                ZalriTix_Library.Models.SubKarte.QueueManagement.replaceEntryQueuePath(oldPath, newPath);
            }

        }

        /// <summary>
        /// Nothing to release, because the class holds no resources.
        /// </summary>
        public void Dispose()
        {

        }
    }
}
