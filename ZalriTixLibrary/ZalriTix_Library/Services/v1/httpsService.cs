/*
 * Wraps a JSON REST API for sign-in, workspaces, file and directory nodes, storage configuration,
 * error logs and health checks. Session values such as token, organizationKey and workspaceId are
 * read from and written to application settings. Each public method builds a path from "/api/" and
 * apiVersion, then calls one private helper (GET, POST, PUT, DELETE or health check). Each helper
 * opens a fresh WebClient, sets JSON headers and either a Bearer token or Basic credentials from
 * settings, and sends a body built by convertJson. On a WebException, each helper wraps it in
 * HttpException, records the failure kind and time in static properties shared by all instances,
 * and throws. Calls scoped to an organization or workspace need login or a workspace create to
 * have stored their keys in settings first.
 */
using ZalriTix_Library.Enums;
using ZalriTix_Library.Errors;
using ZalriTix_Library.Models;
using ZalriTix_Library.Properties;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Collections.Specialized;
using System.Runtime.InteropServices.ComTypes;

namespace ZalriTix_Library.Services.v1
{
    // httpsクラス
    public class httpsService : IDisposable
    {

        // ｈｔｔｐエラー情報
        public static bool permanentFailureOccurred { get; set; } = false;
        /// <summary>
        /// Shared by every instance through static state. Once a permanent failure is recorded,
        /// nothing in this class sets this flag back to false, so later temporary failures are not
        /// recorded over it.
        /// </summary>
        public static bool temporaryFailureOccurred { get; set; } = false;
        /// <summary>
        /// This starting value is only a placeholder until the first failure. After that it holds
        /// the time of the last failure that was recorded.
        /// </summary>
        public static DateTime OccurrenceDateTime { get; set; } = new DateTime(2023, 1, 1, 0, 0, 0);


        // ＡＰＩのURL、ＡＰＩのＫＥＹ、８ｓ３設定情報
        private readonly string apiUrl;
        /// <summary>
        /// Inserted after "/api/" in every path, so "v1" gives paths such as
        /// "/api/v1/health-check". It is read once in the constructor, so a later change to the
        /// setting is not seen by an existing instance.
        /// </summary>
        private readonly string apiVersion;
        private readonly string apiKey;
        /// <summary>
        /// This holds the most recent storage configuration parsed by either s3config overload on
        /// this instance.
        /// </summary>
        private object s3configInfo;


        // クラスが呼び出される時に実行される
        public httpsService()
        {
            // Endpoints are built as apiUrl + "/api/...", so apiServer should not end in a slash
            // or the paths will contain "//".
            apiUrl   = Settings1.Default.apiServer;
            // The Authorization header the helpers send is built from Settings.Default.token at
            // request time, not from this field.
            apiKey   = ProcessManagement.ApiToken;
            // For example, with apiVersion "v1", login posts to apiUrl +
            // "/api/v1/organizations/login".
            apiVersion  = Settings1.Default.apiVersion;

            return;
        }


        // ログインＡＰＩ
        public bool login(NameValueCollection requestData)
        {
            // Each catch below rethrows what it caught, so this method returns true or throws. A
            // network failure reaches the caller as the HttpException built by apiPost, and a
            // parse or member-access failure reaches it as its own exception type.
            try
            {
                // The token sent on the request is the one currently stored in Settings.Default,
                // which may be empty or stale at sign-in.
                dynamic response = JObject.Parse(apiPost(String.Concat("/api/", apiVersion, "/organizations/login"), requestData));
                // These fields are assigned one by one. If a later one throws, the earlier ones
                // stay changed in memory but are not saved.
                Settings.Default.terminalName = requestData.Get("device_name");
                // The new token replaces the stored one here, so every helper call after login
                // sends it in the Bearer header, unless Basic credentials are configured.
                Settings.Default.token = (string)response.data.token;
                // If data.organization is absent, reading name from the null value throws at run
                // time, after terminalName and token have already been assigned.
                Settings.Default.organizationName = (string)response.data.organization.name;
                // organizationKey becomes part of the workspaces paths, so workspaces needs login
                // to have succeeded first.
                Settings.Default.organizationKey = (string)response.data.organization.key;
                Settings.Default.userName = (string)response.data.user.name;
                Settings.Default.userKey = (string)response.data.user.key;
                Settings.Default.userEmail = (string)response.data.user.email;

                // 設定を保存
                Settings.Default.Save();
                // The settings are saved only after every field has been read, and then copied to
                // a file as well.
                settingService.BackupSettingsToFile();

                // true is returned only after Save and the file backup have both finished without
                // throwing.
                return (true);
            }
            catch (HttpException ex)
            {
                // An HttpException here was built by apiPost, which had already updated the static
                // failure flags before throwing.
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // ログアウトＡＰＩ
        public bool logout()
        {
            // The token is cleared on every path, including failures, so the local sign-out still
            // takes effect when the server call fails. The return value only tells whether the
            // server accepted the expiry.
            try
            {
                // ＡＰＩ処理
                apiPost(String.Concat("/api/", apiVersion, "/organizations/auth/token/expire"));

                // レスポンス処理
                Settings.Default.token = "";

                // 設定を保存
                Settings.Default.Save();
                // The backup copies the settings after the token has been cleared, so the file
                // copy also holds no token.
                settingService.BackupSettingsToFile();

                // true means the expire request returned without an exception.
                return (true);
            }
            catch (HttpException ex)
            {
                // Reaching this handler means apiPost has already recorded the failure in the
                // static flags. Only the local token is cleared here.
                Settings.Default.token = "";

                // 設定を保存
                Settings.Default.Save();
                settingService.BackupSettingsToFile();

                // false means the server did not confirm the expiry, but the local token has still
                // been cleared and saved.
                return (false);
            }
            catch (WebException ex)
            {
                // A WebException can reach here only if it did not come through apiPost's own
                // wrapping, since the helper turns its WebException into HttpException.
                Settings.Default.token = "";

                // 設定を保存
                Settings.Default.Save();
                settingService.BackupSettingsToFile();

                // Same result as the HttpException path: the local state is signed out and false
                // is returned.
                return (false);
            }
            catch (Exception ex)
            {
                // This also covers a failure in Save or in the backup inside the try block. The
                // handler then runs those two calls again.
                Settings.Default.token = "";

                // 設定を保存
                Settings.Default.Save();
                settingService.BackupSettingsToFile();

                // Any exception thrown by Save or the backup inside this handler is not caught and
                // reaches the caller.
                return (false);
            }
        }


        // トークン更新ＡＰＩ
        public bool tokenRenew(NameValueCollection requestData)
        {
            // requestData goes through convertJson, so a numeric value under a key containing
            // "size" is sent as a JSON integer and every other value as a string.
            try
            {
                // The renewed token is saved to settings but not backed up to file here, unlike in
                // login and logout.
                dynamic response = JObject.Parse(apiPost(String.Concat("/api/", apiVersion, "/organizations/auth/token/renew"), requestData));
                // If data.token is missing, the cast gives null and null is stored as the token.
                // Later requests then send "Bearer " with nothing after it.
                Settings.Default.token = (string)response.data.token;

                // 設定を保存
                Settings.Default.Save();

                // true is returned only after the Save call; any failure is rethrown by the
                // handlers below.
                return (true);
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // ワークスペースＡＰＩ
        public bool workspaces(Enums.structures.httpMethod method, NameValueCollection requestData)
        {
            // The method value picks the call: get lists attachable workspaces, post creates one,
            // put attaches this device. Any other value sends nothing.
            try
            {
                // response stays null when method matches none of the three branches.
                string response = null;
                // Any other method value sends no request and still returns true.
                if (method == Enums.structures.httpMethod.get)
                {
                    // 取得ＡＰＩ
                    response = apiGet(String.Concat("/api/", apiVersion, "/organizations/", Settings.Default.organizationKey, "/workspaces/syncs/attachable?identifier=", requestData.Get("identifier")));
                    // The raw JSON string is kept as is, without being parsed.
                    Settings.Default.workspaces = response;
                }
                else if (method == Enums.structures.httpMethod.post)
                {
                    // 作成ＡＰＩ
                    response = apiPost(String.Concat("/api/", apiVersion, "/organizations/", Settings.Default.organizationKey, "/workspaces/syncs"), requestData);
                    // JObject.Parse throws on a body that is not JSON. The general Exception
                    // handler catches that and rethrows it.
                    dynamic responseData = JObject.Parse(response);
                    // The workspaceId stored here is the one the put branch attaches to, so create
                    // must run first, or the id must already be in settings.
                    Settings.Default.workspaceId = (string)responseData.data.key;
                    // This is written again by the put branch, so after an attach it holds the
                    // node key from the attach response.
                    Settings.Default.workspaceNode = (string)responseData.data.entry_node_key;
                    // The three values are assigned in memory only. This method does not call
                    // Save, so they are persisted only when some later code saves the settings.
                    Settings.Default.workspaceName = (string)responseData.data.name;
                }
                else if (method == Enums.structures.httpMethod.put)
                {
                    // 紐付けＡＰＩ
                    response = apiPut(String.Concat("/api/", apiVersion, "/workspaces/", Settings.Default.workspaceId, "/device/attach"), requestData);
                    // Because the path uses the stored workspaceId, calling put before any create
                    // or stored id sends the request with whatever value the setting holds.
                    dynamic responseData = JObject.Parse(response);
                    // Only workspaceNode is changed by an attach. workspaceId and workspaceName
                    // keep the values from the create branch or from settings.
                    Settings.Default.workspaceNode = (string)responseData.data.entry_node_key;
                }
                // true is also returned for the get branch, whose response was stored raw and
                // never parsed.
                return (true);
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // ワークスペースＡＰＩ
        public bool workspace(string workspace_id)
        {
            // workspace_id is put into the path as given. The nodes response is stored raw and not
            // parsed here.
            try
            {
                // ワークスペース取得ＡＰＩ
                string response = apiGet(String.Concat("/api/", apiVersion, "/workspaces/", workspace_id, "/nodes"));

                // レスポンス処理
                Settings.Default.gsharefs = response;

                // gsharefs is set in memory only, with no Save in this method, so the value is
                // lost on exit unless something else saves the settings.
                return (true);
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // store as directory API
        public object storeAsDirectory(string node_key,  NameValueCollection requestData)
        {
            // Returns a JObject typed as object, so callers must cast it to read fields.
            try
            {
                // ＡＰＩ処理
                var response = apiPost(String.Concat("/api/", apiVersion, "/directory-nodes/", node_key, "/directories"), requestData);

                // The parse happens inside the try, so invalid JSON reaches the caller through the
                // general handler's rethrow.
                return (JObject.Parse(response));
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // store as file API
        public object storeAsFile(string node_key, NameValueCollection requestData)
        {
            // Posts to a directory-node key, while the complete and failed calls post to a
            // file-node key. The parsed response is returned as object.
            try
            {
                // ＡＰＩ処理
                var response = apiPost(String.Concat("/api/", apiVersion, "/directory-nodes/", node_key, "/files/prepare-for-store"), requestData);

                return (JObject.Parse(response));
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // store as file end process API
        public object storeAsFileEndProcess(string url)
        {
            // Accepts a full URL and makes it relative to apiUrl so the helper can prefix it
            // again.
            try
            {
                // ＡＰＩ処理
                url = url.Replace(apiUrl, "");
                // The single-argument apiPost sends a fixed body holding one key, "dummy", with an
                // empty string value.
                var response = apiPost(url);

                // The parsed response is returned as object, like the other store calls except
                // storeAsFileFailed.
                return (JObject.Parse(response));
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // store as file complete API
        public object storeAsFileComplete(string node_key, NameValueCollection requestData)
        {
            // requestData is sent as JSON by convertJson, so a size field such as "1024" arrives
            // as the integer 1024.
            try
            {
                // ＡＰＩ処理
                var response = apiPost(String.Concat("/api/", apiVersion, "/file-nodes/", node_key, "/store/success"), requestData);

                return (JObject.Parse(response));
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // store as file failed API
        public object storeAsFileFailed(string node_key)
        {
            // No request data is taken; the body is the fixed "dummy" body of the single-argument
            // apiPost.
            try
            {
                // ＡＰＩ処理
                var response = apiPost(String.Concat("/api/", apiVersion, "/file-nodes/", node_key, "/store/failed"));

                // This returns the raw response string, not a parsed JObject, unlike the other
                // store calls.
                return (response);
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // update file API
        public object updateFile(string node_key, NameValueCollection requestData)
        {
            // Posts to a file-node key, the same kind of key that updateFileComplete uses, and
            // returns the parsed response.
            try
            {
                // ＡＰＩ処理
                var response = apiPost(String.Concat("/api/", apiVersion, "/file-nodes/", node_key, "/prepare-for-update"), requestData);

                return (JObject.Parse(response));
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // update file complete API
        public object updateFileComplete(string node_key, NameValueCollection requestData)
        {
            // Like storeAsFileComplete, but on the update path instead of the store path.
            try
            {
                // ＡＰＩ処理
                var response = apiPost(String.Concat("/api/", apiVersion, "/file-nodes/", node_key, "/update/success"), requestData);

                return (JObject.Parse(response));
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // rename API
        public bool rename(string node_key, NameValueCollection requestData)
        {
            // The response text from apiPut is discarded. Success means only that no exception was
            // thrown.
            try
            {
                // ＡＰＩ処理
                apiPut(String.Concat("/api/", apiVersion, "/nodes/", node_key, "/rename"), requestData);

                return (true);
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // move API
        public bool move(string node_key, NameValueCollection requestData)
        {
            // As with rename, the result is true whenever the PUT returns, whatever body the
            // server sent.
            try
            {
                // ＡＰＩ処理
                apiPut(String.Concat("/api/", apiVersion, "/nodes/", node_key, "/move"), requestData);

                return (true);
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // delete API
        public bool delete(string node_key)
        {
            // This sends a PUT to move-to-trash through the no-body apiPut, which sends the fixed
            // "dummy" body. It does not go through apiDelete.
            try
            {
                // ＡＰＩ処理
                apiPut(String.Concat("/api/", apiVersion, "/nodes/", node_key, "/move-to-trash"));

                return (true);
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // s3config ＡＰＩ
        public object s3config()
        {
            // Each successful call replaces s3configInfo with the newly parsed object and returns
            // that same object.
            try
            {
                // ＡＰＩ処理
                string response = apiGet(String.Concat("/api/", apiVersion, "/node-storages/config"));

                // レスポンス処理
                s3configInfo = JObject.Parse(response);

                return (s3configInfo);
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // s3config ＡＰＩ
        public object s3config(string node_key)
        {
            // This overload requests "/storage/config", unlike the parameterless one, which uses
            // "/node-storages/config". Both overloads write the same s3configInfo field.
            try
            {
                // ＡＰＩ処理
                string response = apiGet(String.Concat("/api/", apiVersion, "/storage/config"));

                // レスポンス処理
                s3configInfo = JObject.Parse(response);

                return (s3configInfo);
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // errorLog ＡＰＩ
        public object errorLog(NameValueCollection requestData)
        {
            // No exception from apiPost leaves this method. Every handler returns false, so an
            // error report that fails is dropped silently. The bool is returned boxed as object.
            try
            {
                // api処理
                apiPost(String.Concat("/api/", apiVersion, "/error-logs"), requestData);

                return (true);
            }
            catch (HttpException ex)
            {
                _ = ex.Status;
                // Before this handler runs, apiPost has already updated the static failure flags,
                // so a failed error report still changes permanentFailureOccurred or
                // temporaryFailureOccurred.
                return (false);
            }
            catch (WebException ex)
            {
                _ = ex.Status;
                return (false);
            }
            catch (Exception ex)
            {
                // This also covers failures in convertJson, such as an OverflowException for a
                // huge size value.
                return (false);
            }
        }


        // health-check ＡＰＩ
        public object healthCheck()
        {
            // Returns the bool from apiHelthCheck boxed as object. A network failure reaches the
            // caller as the HttpException that the helper builds.
            try
            {
                // api処理
                return apiHelthCheck(String.Concat("/api/", apiVersion, "/health-check"));
            }
            catch (HttpException ex)
            {
                throw ex;
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        // dispose
        public void Dispose()
        {
        }

        // getconnection api
        private string apiGet(string apiUrn)
        {
            // api url

            // response
            string response = null;


            // A new WebClient is used for each request, so headers never carry over between calls.
            using (var client = new WebClient())
            {
                // The WebException handler comes first, so only WebException is wrapped and
                // recorded. Any other exception is rethrown as it is.
                try
                {
                    // UTF-8 is used both to decode the response and to encode any upload body.
                    client.Encoding = System.Text.Encoding.UTF8;

                    // request header setting
                    client.Headers.Add("Content-Type", "application/json");
                    // Every helper sends both Content-Type and Accept as JSON, even the GET calls,
                    // which send no body.
                    client.Headers.Add("Accept", "application/json");
                    // The Bearer token is read from settings at request time, so a login or
                    // renewal affects the next request even on an existing instance.
                    client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Settings.Default.token);

                    // When both Basic credentials are non-empty, this replaces the Bearer header,
                    // so the token is not sent at all.
                    if (Settings1.Default.loginUserName != "" && Settings1.Default.loginUserPassword != "")
                    {
                        // Basic credentials come from Settings1, while the Bearer token comes from
                        // Settings. These are two separate settings classes.
                        string username = Settings1.Default.loginUserName;
                        string password = Settings1.Default.loginUserPassword;
                        // With username "u" and password "p", the string "u:p" is encoded as
                        // "dXU6cA==".
                        string authInfo = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
                        // The indexer overwrites the Authorization value added above, so exactly
                        // one Authorization header is sent.
                        client.Headers[HttpRequestHeader.Authorization] = $"Basic {authInfo}";
                    }

                    // request execute
                    response = client.DownloadString(new Uri(apiUrl + apiUrn));
                }
                catch (WebException ex)
                {
                    // The WebException is wrapped so that the failure kind and time come from
                    // HttpException.
                    HttpException err = new HttpException(ex);

                    // A permanent failure always wins: it sets the permanent flag and clears the
                    // temporary flag.
                    if(err.PermanentFailureOccurred)
                    {
                        // Inside this branch err.PermanentFailureOccurred is true, so this sets
                        // the shared flag to true for every instance.
                        httpsService.permanentFailureOccurred = err.PermanentFailureOccurred;
                        httpsService.temporaryFailureOccurred = false;
                        // The recorded time comes from the HttpException, not from the clock here,
                        // so it is the time that HttpException assigned.
                        httpsService.OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    // A temporary failure is recorded only while no permanent failure is set, so
                    // it can never hide a permanent one.
                    if (err.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        httpsService.permanentFailureOccurred = false;
                        httpsService.temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        // Once permanentFailureOccurred is true, this branch is skipped for every
                        // later temporary failure, so OccurrenceDateTime then changes only on
                        // permanent failures.
                        httpsService.OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    // throw
                    throw err;
                }
                catch (Exception ex)
                {
                    // throw
                    throw ex;
                }
            }

            // response
            return (response);
        }


        // postconnection api
        private string apiPost(string apiUrn)
        {
            // api url

            // response
            string response = null;


            // Same headers and failure bookkeeping as apiGet, but it sends a POST with a fixed
            // body because the caller supplies no data.
            using (var client = new WebClient())
            {
                try
                {
                    client.Encoding = System.Text.Encoding.UTF8;

                    // request header setting
                    client.Headers.Add("Content-Type", "application/json");
                    client.Headers.Add("Accept", "application/json");
                    client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Settings.Default.token);

                    if (Settings1.Default.loginUserName != "" && Settings1.Default.loginUserPassword != "")
                    {
                        string username = Settings1.Default.loginUserName;
                        string password = Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
                        client.Headers[HttpRequestHeader.Authorization] = $"Basic {authInfo}";
                    }

                    // request execute
                    var postData = new NameValueCollection() {
                        { "dummy", "" },
                    };
                    // convertJson turns the fixed collection into the JSON object with "dummy" set
                    // to "". The empty value fails Double.TryParse and stays a string.
                    response = client.UploadString(new Uri(apiUrl + apiUrn), "POST", convertJson(postData));
                }
                catch (WebException ex)
                {
                    // The same failure bookkeeping as apiGet: a permanent failure clears the
                    // temporary flag, and a temporary one is recorded only while no permanent
                    // failure is set.
                    HttpException err = new HttpException(ex);

                    if (err.PermanentFailureOccurred)
                    {
                        httpsService.permanentFailureOccurred = err.PermanentFailureOccurred;
                        httpsService.temporaryFailureOccurred = false;
                        httpsService.OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        httpsService.permanentFailureOccurred = false;
                        httpsService.temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        httpsService.OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    // throw
                    throw err;
                }
                catch (Exception ex)
                {
                    // throw
                    throw ex;
                }
            }

            // response
            return (response);
        }


        // postconnection api
        private string apiPost(string apiUrn, NameValueCollection postData)
        {
            // api url

            // response
            string response = null;


            // This has the same headers and failure bookkeeping as the other helpers, but sends
            // the caller's data as JSON.
            using (var client = new WebClient())
            {
                // The caller's collection is converted only when UploadString runs, so an
                // OverflowException from convertJson skips the WebException handler and is
                // rethrown by the general one.
                try
                {
                    client.Encoding = System.Text.Encoding.UTF8;

                    // request header setting
                    client.Headers.Add("Content-Type", "application/json");
                    client.Headers.Add("Accept", "application/json");
                    client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Settings.Default.token);

                    if (Settings1.Default.loginUserName != "" && Settings1.Default.loginUserPassword != "")
                    {
                        string username = Settings1.Default.loginUserName;
                        string password = Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
                        client.Headers[HttpRequestHeader.Authorization] = $"Basic {authInfo}";
                    }

                    // request execute
                    response = client.UploadString(new Uri(apiUrl + apiUrn), "POST", convertJson(postData));
                }
                catch (WebException ex)
                {
                    HttpException err = new HttpException(ex);

                    if (err.PermanentFailureOccurred)
                    {
                        httpsService.permanentFailureOccurred = err.PermanentFailureOccurred;
                        httpsService.temporaryFailureOccurred = false;
                        httpsService.OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        httpsService.permanentFailureOccurred = false;
                        httpsService.temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        httpsService.OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    // throw
                    throw err;
                }
                catch (Exception ex)
                {
                    // throw
                    throw ex;
                }
            }

            // response
            return (response);
        }


        // putconnection api
        private string apiPut(string apiUrn)
        {
            // api url

            // response
            string response = null;


            // PUT version of the no-body apiPost. It also sends the fixed "dummy" body.
            using (var client = new WebClient())
            {
                try
                {
                    client.Encoding = System.Text.Encoding.UTF8;

                    // request header setting
                    client.Headers.Add("Content-Type", "application/json");
                    client.Headers.Add("Accept", "application/json");
                    client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Settings.Default.token);

                    if (Settings1.Default.loginUserName != "" && Settings1.Default.loginUserPassword != "")
                    {
                        string username = Settings1.Default.loginUserName;
                        string password = Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
                        client.Headers[HttpRequestHeader.Authorization] = $"Basic {authInfo}";
                    }

                    // request execute
                    var postData = new NameValueCollection() {
                        { "dummy", "" },
                    };
                    // The method name is passed to UploadString as a string, so the same WebClient
                    // call serves both PUT and POST.
                    response = client.UploadString(new Uri(apiUrl + apiUrn), "PUT", convertJson(postData));
                }
                catch (WebException ex)
                {
                    // The static flags are updated before the throw, so callers that catch the
                    // HttpException can already read the new state.
                    HttpException err =  new HttpException(ex);

                    if (err.PermanentFailureOccurred)
                    {
                        httpsService.permanentFailureOccurred = err.PermanentFailureOccurred;
                        httpsService.temporaryFailureOccurred = false;
                        httpsService.OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        httpsService.permanentFailureOccurred = false;
                        httpsService.temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        httpsService.OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    // throw
                    throw err;
                }
                catch (Exception ex)
                {
                    // throw
                    throw ex;
                }
            }

            // response
            return (response);
        }


        // putconnection api
        private string apiPut(string apiUrn, NameValueCollection postData)
        {
            // api url

            // response
            string response = null;


            // PUT with the caller's data. It is used by rename, move and the attach branch of
            // workspaces.
            using (var client = new WebClient())
            {
                try
                {
                    client.Encoding = System.Text.Encoding.UTF8;

                    // request header setting
                    client.Headers.Add("Content-Type", "application/json");
                    client.Headers.Add("Accept", "application/json");
                    client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Settings.Default.token);

                    if (Settings1.Default.loginUserName != "" && Settings1.Default.loginUserPassword != "")
                    {
                        string username = Settings1.Default.loginUserName;
                        string password = Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
                        client.Headers[HttpRequestHeader.Authorization] = $"Basic {authInfo}";
                    }

                    // request execute
                    response = client.UploadString(new Uri(apiUrl + apiUrn), "PUT", convertJson(postData));
                }
                catch (WebException ex)
                {
                    HttpException err = new HttpException(ex);

                    if (err.PermanentFailureOccurred)
                    {
                        httpsService.permanentFailureOccurred = err.PermanentFailureOccurred;
                        httpsService.temporaryFailureOccurred = false;
                        httpsService.OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        httpsService.permanentFailureOccurred = false;
                        httpsService.temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        httpsService.OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    // throw
                    throw err;
                }
                catch (Exception ex)
                {
                    // throw
                    throw ex;
                }
            }

            // response
            return (response);
        }


        // deleteconnection api
        private string apiDelete(string apiUrn)
        {
            // api url

            // response
            string response = null;


            // Unlike the other upload helpers, this sends an empty string as the body instead of
            // JSON.
            using (var client = new WebClient())
            {
                try
                {
                    client.Encoding = System.Text.Encoding.UTF8;

                    // request header setting
                    client.Headers.Add("Content-Type", "application/json");
                    client.Headers.Add("Accept", "application/json");
                    client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Settings.Default.token);

                    if (Settings1.Default.loginUserName != "" && Settings1.Default.loginUserPassword != "")
                    {
                        string username = Settings1.Default.loginUserName;
                        string password = Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
                        client.Headers[HttpRequestHeader.Authorization] = $"Basic {authInfo}";
                    }

                    // request execute
                    response = client.UploadString(new Uri(apiUrl + apiUrn), "DELETE", string.Empty);
                }
                catch (WebException ex)
                {
                    // The same wrapping and shared flag updates as the other helpers, so a failed
                    // DELETE counts toward the static failure state too.
                    HttpException err = new HttpException(ex);

                    if (err.PermanentFailureOccurred)
                    {
                        httpsService.permanentFailureOccurred = err.PermanentFailureOccurred;
                        httpsService.temporaryFailureOccurred = false;
                        httpsService.OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        httpsService.permanentFailureOccurred = false;
                        httpsService.temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        httpsService.OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    // throw
                    throw err;
                }
                catch (Exception ex)
                {
                    // throw
                    throw ex;
                }
            }

            // response
            return (response);
        }


        // helth-check connection api
        private bool apiHelthCheck(string apiUrn)
        {
            // api url


            using (var client = new WebClient())
            {
                // DownloadData reads the whole response and discards it. Reaching the return means
                // the server answered with a success status.
                try
                {
                    client.Encoding = System.Text.Encoding.UTF8;

                    // request header setting
                    client.Headers.Add("Content-Type", "application/json");
                    client.Headers.Add("Accept", "application/json");
                    client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Settings.Default.token);

                    if (Settings1.Default.loginUserName != "" && Settings1.Default.loginUserPassword != "")
                    {
                        string username = Settings1.Default.loginUserName;
                        string password = Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
                        client.Headers[HttpRequestHeader.Authorization] = $"Basic {authInfo}";
                    }

                    // request execute
                    client.DownloadData(new Uri(apiUrl + apiUrn));

                    // response
                    return (true);
                }
                catch (WebException ex)
                {
                    // Unlike the other helpers, only WebException is rethrown here. Every other
                    // exception becomes false.
                    HttpException err = new HttpException(ex);

                    // A failed health check updates the same static flags as a failed API call, so
                    // it can set or clear the temporary failure state.
                    if (err.PermanentFailureOccurred)
                    {
                        httpsService.permanentFailureOccurred = err.PermanentFailureOccurred;
                        httpsService.temporaryFailureOccurred = false;
                        httpsService.OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        httpsService.permanentFailureOccurred = false;
                        httpsService.temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        httpsService.OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    // throw
                    throw err;
                }
                catch (Exception ex)
                {
                    // error fail
                    return (false);
                }
            }
        }


        // http post data convert
        private string convertJson(NameValueCollection postData)
        {
            // dictionatry
            Dictionary<string, dynamic> dictionaly = new Dictionary<string, dynamic>();

            // postdata setup
            foreach (string key in postData)
            {
                // A value that does not parse, including null, falls through as the original
                // string or null.
                if (Double.TryParse(postData[key], out double number))
                {
                    // Only keys that contain "size" become JSON integers. For example, size="1024"
                    // gives 1024, while count="5" stays the string "5". Convert.ToInt64 rounds
                    // half to even, so "2.5" gives 2 and "3.5" gives 4. Values beyond the Int64
                    // range throw OverflowException.
                    if (key.Contains("size"))
                    {
                        // Double.TryParse uses the current culture, so under a culture with a
                        // comma as the group separator, size="1,024" parses as 1024 and is sent as
                        // that integer. Key matching is case-sensitive: "file_size" matches,
                        // "Size" does not.
                        dictionaly.Add(key, Convert.ToInt64(number));
                    }
                    else
                    {
                        // The original text is kept, not the parsed number. For example,
                        // count="0012" is sent as the string "0012", not 12.
                        dictionaly.Add(key, postData[key]);
                    }
                }
                else
                {
                    // A null value is serialized as JSON null. A value such as "abc" is sent as
                    // the string "abc".
                    dictionaly.Add(key, postData[key]);
                }
            }

            // convert json
            return (JsonConvert.SerializeObject(dictionaly, Formatting.Indented));
        }


        // isNumer
        private bool isNumeric(dynamic input)
        {
            // input is dynamic, so passing something other than a string makes the
            // IsNullOrWhiteSpace call fail at run time instead of returning false.
            int _;
            // Null, empty and whitespace input give false before parsing is tried. For example, "
            // 12" gives true, "1.5" gives false, and "99999999999" gives false because it
            // overflows int.
            return (!string.IsNullOrWhiteSpace(input) && int.TryParse(input, out _));
        }
    }
}
