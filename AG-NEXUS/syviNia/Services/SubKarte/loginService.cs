/*
 * Activates this machine for the SubKarte service and renews its session, keeping the active token
 * in Settings.Default.subKarteToken. A hardware UUID is read through WMI at construction, and
 * activate posts it as device_id. login repeatedly substitutes subKarteRefreshToken into the token
 * slot and calls the service, returning whether any attempt succeeded.
 */
using ZalriTix_Library.Errors;
using ZalriTix_Library.Properties;
using ZalriTix_Library.Services.v1.SubKarte;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.Management;
using System.Windows.Forms;

namespace syviNia.Services.SubKarte
{
    public class loginService : IDisposable
    {
        /// <summary>
        /// Cleared to an empty string when activation raises HttpException.
        /// </summary>
        private string token = "";
        private readonly string deviceId = "";

        public loginService(string token)
        {
            this.token = token;
            // GetUUID also stores the id in Settings.Default.identifier, and any WMI exception it
            // rethrows escapes the constructor.
            this.deviceId = GetUUID();
        }

        public bool activate()
        {
            try
            {
                // The token goes into settings before the request and is cleared from settings
                // again if it is rejected.
                Settings.Default.subKarteToken = this.token;

                NameValueCollection post_data = new NameValueCollection()
                {
                    {"device_id",deviceId},
                };

                using (var service = new httpsService())
                {
                    service.activate(post_data);
                }
                return true;
            }
            catch (HttpException)
            {
                // Other exception types are not caught, so they reach the caller and the token
                // stays in settings; this method never calls Save.
                this.token = "";
                Settings.Default.subKarteToken = "";
                return false;
            }
        }
        public bool login()
        {
            string token_store = Settings.Default.subKarteToken;
            int count = 0;
            int retry = 10;
            bool status = false;
            // The loop ends on the first success or after ten failures; there is no pause between
            // attempts.
            while (count < retry && !status)
            {
                try
                {
                    Settings.Default.subKarteToken = Settings.Default.subKarteRefreshToken;
                    using (var service = new httpsService())
                    {

                        service.login();
                    }
                    status = true;
                }
                catch (HttpException)
                {
                    count++;
                    Settings.Default.subKarteToken = token_store;
                }
                catch (Exception e)
                {
                    count++;
                    Settings.Default.subKarteToken = token_store;
                    ZalriTix_Library.Services.loggerService.Exception(e);
                }
                // Pumps pending Windows Forms messages after every attempt, including the
                // successful one, so the UI keeps responding while retries run.
                Application.DoEvents();
            }
            return status;
        }
        public void Dispose()
        {
        }
        private string GetUUID()
        {
            try
            {
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystemProduct");
                using ManagementObjectCollection products = searcher.Get();
                string id = "";
                // Only the first WMI product matters: both branches break, so an empty UUID there
                // gives an empty id.
                foreach (ManagementObject product in products)
                {
                    string uuid = product["UUID"] as string;

                    if (!string.IsNullOrEmpty(uuid))
                    {
                        id = uuid;
                        break;
                    }
                    else
                    {
                        id = "";
                        break;
                    }
                }
                Settings.Default.identifier = id;
                return id;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
