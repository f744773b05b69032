using System.Configuration;
using System.Linq;
using System.Xml.Linq;

namespace ZalriTix_Library.Services
{
    public static class settingService
    {
        /// <summary>
        /// Copies the user settings to ag.settings in the working folder, the file the updater
        /// leaves in place.
        /// </summary>
        public static void BackupSettingsToFile()
        {
            new XElement("settings", Properties.Settings.Default.PropertyValues.Cast<SettingsPropertyValue>()
                .Select(value => new XElement("setting", new XAttribute("name", value.Name), value.SerializedValue))).Save("ag.settings");
        }
    }
}
