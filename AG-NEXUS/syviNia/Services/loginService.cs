/*
 * Activates this machine against the service and renews its session, keeping the active token in
 * Settings.Default.token. The constructor reads the hardware UUID via WMI, and activate posts it
 * as device_id. login places refreshToken in the token slot and calls the service. On success it
 * stores the returned token, the indented config JSON and g_plus_oc_clinic_id, then saves and
 * backs up the settings. It retries up to ten times.
 */
using ZalriTix_Library.Errors;
using ZalriTix_Library.Properties;
using ZalriTix_Library.Services.v2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.Management;
using System.Windows.Forms;

namespace syviNia.Services
{
    public class loginService : IDisposable
    {
        private string token = "";
        /// <summary>
        /// Set once from GetUUID, which also writes Settings.Default.identifier; empty when the
        /// first WMI product has no UUID.
        /// </summary>
        private readonly string deviceId = "";

        public loginService(string token)
        {
            this.token = token;
            this.deviceId = GetUUID();
        }

        public bool activate()
        {
            try
            {
                // The token is put into settings before the request, so httpsService presumably
                // reads it from there; a rejected token is cleared from settings again.
                Settings.Default.token = this.token;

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
                // Only HttpException yields false; other exceptions propagate with the token left
                // in settings.
                this.token = "";
                Settings.Default.token = "";
                return false;
            }
        }
        public bool login()
        {
            string token_store = Settings.Default.token;
            int count = 0;
            int retry = 10;
            bool status = false;
            while (count < retry && !status)
            {
                try
                {
                    Settings.Default.token = Settings.Default.refreshToken;
                    using (var service = new httpsService())
                    {

                        var response = service.login();
                        // The returned token replaces the refresh token in the slot. If a later
                        // step throws, for example the JObject cast when data.config is not a JSON
                        // object, the general catch resets the token to its pre-login value and
                        // retries, and Save is never reached.
                        Settings.Default.token = response.data.token.ToString();
                        JObject config = (JObject)response.data.config;
                        Settings.Default.config = config.ToString(Formatting.Indented);
                        Settings.Default.gPlusOcClinicId = (string)response.data.g_plus_oc_clinic_id;
                        // Save and the file backup run only after all three values are assigned,
                        // so a successful attempt persists them together.
                        Settings.Default.Save();
                        ZalriTix_Library.Services.settingService.BackupSettingsToFile();
                    }
                    status = true;
                }
                catch (HttpException)
                {
                    count++;
                    // token_store is taken once before the loop, so every failed attempt restores
                    // the same value from before login began.
                    Settings.Default.token = token_store;
                }
                catch (Exception e)
                {
                    count++;
                    Settings.Default.token = token_store;
                    ZalriTix_Library.Services.loggerService.Exception(e);
                }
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
                // Both branches break, so only the first WMI product is read and a missing UUID
                // there leaves id empty.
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
