namespace AGCAM40D.Utilities
{
    /// <summary>
    /// Gender Constantly
    /// </summary>
    public class GenderType
    {
        /// <summary>
        /// Male
        /// </summary>
        public static readonly string Male = "1";
        /// <summary>
        /// Female
        /// </summary>
        public static readonly string Female = "2";
    }
}
