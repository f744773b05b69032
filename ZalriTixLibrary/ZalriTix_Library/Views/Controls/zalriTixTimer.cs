/*
 * A System.Timers.Timer that also carries a file path string.
 */
namespace ZalriTix_Library.Views.Controls
{
    public class zalriTixTimer : System.Timers.Timer
    {
        public string filePath = "";
    }
}
