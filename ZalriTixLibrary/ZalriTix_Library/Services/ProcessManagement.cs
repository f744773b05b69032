namespace ZalriTix_Library.Services
{
    public static class ProcessManagement
    {
        /// <summary>
        /// The signed-in token of the ZalriTix module.
        /// </summary>
        public static string ApiToken => Properties.Settings.Default.token;
    }
}
