/*
 * Activates this machine for the FutureCareNavi service and renews its session, keeping the active
 * token in Settings.Default.careNaviToken. The constructor reads the hardware UUID through WMI.
 * activate posts that UUID as device_id after placing the given token in settings. login swaps
 * careNaviRefreshToken into that slot and retries the service call, putting the previous token
 * back after each failure.
 */
using ZalriTix_Library.Errors;
using ZalriTix_Library.Properties;
using ZalriTix_Library.Services.v2.FutureCareNavi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.Management;
using System.Windows.Forms;

namespace syviNia.Services.FutureCareNavi
{
    public class loginService : IDisposable
    {
        private string token = "";
        /// <summary>
        /// Read once in the constructor; empty when WMI yields no product or the first product
        /// lacks a UUID.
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
                // Set before the request and cleared from settings again when it is rejected.
                Settings.Default.careNaviToken = this.token;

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
                // Only HttpException ends in false; any other exception propagates with the token
                // still set in settings.
                this.token = "";
                Settings.Default.careNaviToken = "";
                return false;
            }
        }
        public bool login()
        {
            string token_store = Settings.Default.careNaviToken;
            int count = 0;
            int retry = 10;
            bool status = false;
            // At most ten attempts: count runs 0 to 9, so after the tenth failure count is 10 and
            // false is returned; success on the third try leaves count at 2.
            while (count < retry && !status)
            {
                try
                {
                    Settings.Default.careNaviToken = Settings.Default.careNaviRefreshToken;
                    using (var service = new httpsService())
                    {

                        service.login();
                    }
                    status = true;
                }
                catch (HttpException)
                {
                    count++;
                    // On success the slot keeps the refresh token, since nothing here replaces it;
                    // a failed attempt restores the token held before login began.
                    Settings.Default.careNaviToken = token_store;
                }
                catch (Exception e)
                {
                    count++;
                    Settings.Default.careNaviToken = token_store;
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
                // Only the first product is examined: both branches break, so a missing UUID there
                // yields an empty id even if later products have one.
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
