/*
 * Wraps a versioned REST API and an S3 bucket behind one class: public methods build endpoint
 * paths from the configured API version, send JSON through private WebClient helpers, and return
 * parsed JObject replies as dynamic values. Each helper opens a fresh WebClient and sends the
 * stored bearer token, or Basic credentials when a login user name and password are both
 * configured, then turns any WebException into an HttpException. Before rethrowing, the helpers
 * record a permanent or temporary failure and its time in static properties shared by every
 * instance, so other code can read connection state without holding a service object. activate
 * stores the token that every later request reads from settings. File and thumbnail uploads ask
 * the API for short-lived S3 credentials, upload straight to S3, then register the object key with
 * the API.
 */
using ZalriTix_Library.Errors;
using ZalriTix_Library.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Amazon.S3;
using Amazon.S3.Transfer;
using Amazon.S3.Model;

namespace ZalriTix_Library.Services.v2
{
    /// <summary>
    /// Dispose does nothing, so a using block around this service releases no resources; each
    /// request already creates and disposes its own WebClient.
    /// </summary>
    public class httpsService : IDisposable
    {
        /// <summary>
        /// Base address from settings, joined to each path by plain concatenation. Every path
        /// starts with a slash, so the setting should not end with one, or the URL would contain a
        /// double slash.
        /// </summary>
        private readonly string apiUrl;
        /// <summary>
        /// Version segment placed in every path as /api/{version}/... and read once at
        /// construction, so a later settings change reaches only services created afterwards.
        /// </summary>
        private readonly string apiVersion;
        private readonly string apiKey;
        private readonly object s3configInfo;

        /// <summary>
        /// 【constructor】
        /// 初期化処理
        /// </summary>
        public httpsService()
        {
            // Server address, version and login credentials come from Settings1, while tokens and
            // workspace data live in Settings; the class reads the two settings objects separately
            // throughout.
            apiUrl = Properties.Settings1.Default.apiServer;
            apiKey = ProcessManagement.ApiToken;
            apiVersion = Properties.Settings1.Default.apiVersion;
        }

        /// <summary>
        /// 有効化
        /// </summary>
        /// <param name="requestData">【名前付きコレクション】認証終了時に送られてくるヘッダのリクエストデータ</param>
        /// <returns>true:成功|false:失敗</returns>
        public bool activate(NameValueCollection requestData)
        {
            // Sends the header data received at the end of authentication as the request body,
            // then stores the reply in settings. Failures never become false: they are logged and
            // rethrown.
            try
            {
                // The reply must hold a data object with token, refresh_token, workspace, config
                // and g_plus_oc_clinic_id. A missing data or workspace object makes the dynamic
                // member access throw, while a missing leaf value is stored as null.
                dynamic response = JObject.Parse(apiPost($"/api/{apiVersion}/ag/auth", requestData));

                Properties.Settings.Default.token = (string)response.data.token;
                Properties.Settings.Default.refreshToken = (string)response.data.refresh_token;
                Properties.Settings.Default.workspaceKey = (string)response.data.workspace.key;
                Properties.Settings.Default.workspaceName = (string)response.data.workspace.name;
                // config is kept as indented JSON text. If the reply has no config object,
                // ToString on the null reference throws; values already assigned stay in memory,
                // but Save is never reached.
                JObject config = response.data.config;
                Properties.Settings.Default.config = config.ToString(Newtonsoft.Json.Formatting.Indented);
                Properties.Settings.Default.gPlusOcClinicId = (string)response.data.g_plus_oc_clinic_id;
                // Save runs before BackupSettingsToFile, so the new values are persisted even if
                // the backup step throws.
                Properties.Settings.Default.Save();

                settingService.BackupSettingsToFile();

                return true;
            }
            catch (HttpException ex)
            {
                // Each handler writes two log entries before rethrowing: the exception itself,
                // then a line naming the method and endpoint.
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】activateメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/ag/auth");
                throw ex;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】activateメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/ag/auth");
                throw ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】activateメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/ag/auth");
                throw ex;
            }
        }

        /// <summary>
        /// ログイン
        /// </summary>
        /// <returns>true:成功|false:失敗</returns>
        public dynamic login()
        {
            try
            {
                // No caller data is passed, so the body is the placeholder object built by the
                // one-argument apiPost, and the current bearer token in settings is the
                // credential. The parsed reply is returned without storing any new token here.
                return JObject.Parse(apiPost($"/api/{apiVersion}/ag/auth/refresh"));
            }
            catch (HttpException ex)
            {
                // Same two-entry logging as activate, naming the refresh endpoint.
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】loginメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/ag/auth/refresh");
                throw ex;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】loginメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/ag/auth/refresh");
                throw ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】loginメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/ag/auth/refresh");
                throw ex;
            }
        }

        /// <summary>
        /// ヘルスチェック
        /// </summary>
        /// <returns></returns>
        public dynamic healthCheck()
        {
            try
            {
                // apiHelthCheck returns true on any successful GET and ignores the body. A
                // WebException arrives here as an HttpException and is logged and rethrown rather
                // than becoming false.
                return apiHelthCheck($"/api/{apiVersion}/health-check");
            }
            catch (HttpException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】healthCheckメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/health-check");
                throw ex;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】healthCheckメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/health-check");
                throw ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】healthCheckメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/health-check");
                throw ex;
            }
        }

        /// <summary>
        /// エントリーポイント取得
        /// </summary>
        /// <param name="workspaceKey">【文字型】workspaceKey</param>
        /// <param name="patientNumber">【文字型】patientNumber</param>
        /// <returns>JObject</returns>
        public dynamic getEntryNode(string workspaceKey, string patientNumber)
        {
            // Both GET attempts below use this path, with the values inserted as given. For
            // example, workspace W1 and patient 123 give W1/ag-patients/123/entry-node.
            string entryNodePath = workspaceKey + "/ag-patients/" + patientNumber + "/entry-node";

            try
            {
                return JObject.Parse(apiGet($"/api/{apiVersion}/ag-workspaces/{entryNodePath}"));
            }
            catch (HttpException ex) when (ex.Status == 404)   // 404が返却された場合
            {
                // On a 404 the patient record is read from the local CSV through the shared reader
                // instance, registered with createPatient, and the entry node is requested once
                // more.
                AGCAM40D.Utilities.PatientInfomationReader patientReader = AGCAM40D.Utilities.PatientInfomationReader.Instance();
                // LoadFromCsv fills PatientObj on the singleton, and the next line reads the
                // patient from that shared instance.
                patientReader.LoadFromCsv(patientNumber);

                var patient = patientReader.PatientObj;

                // These are the same five fields that updatePatient sends; BirthDay is sent in its
                // ToString form.
                var patientParams = new NameValueCollection
                {
                { "patient_number", patient.Code },
                { "name", patient.KanjiName },
                { "name_kana", patient.KanaName },
                { "gender", patient.Gender },
                { "birth_date", patient.BirthDay.ToString() }
                };

                // If registration fails, createPatient logs and rethrows. That exception leaves
                // this method directly, because an exception thrown inside a catch block is not
                // handled by the sibling catch clauses below.
                createPatient(workspaceKey, patientParams);

                // The retry happens only once. A second 404 or any other failure here propagates
                // to the caller without being logged by this method.
                return JObject.Parse(apiGet($"/api/{apiVersion}/ag-workspaces/{entryNodePath}"));
            }
            catch (WebException ex)
            {
                // An HttpException whose status is not 404 fails the filter above and is handled
                // by whichever clause below matches it, which logs and rethrows it.
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】getEntryNodeメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/ag-workspaces/{entryNodePath}");
                throw ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】getEntryNodeメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/ag-workspaces/{entryNodePath}");
                throw ex;
            }
        }

        /// <summary>
        /// 患者登録
        /// </summary>
        /// <param name="workspaceKey">【文字型】workspaceKey</param>
        /// <param name="requestData">【名前付きコレクション】リクエストデータ</param>
        /// <returns></returns>
        public dynamic createPatient(string workspaceKey, NameValueCollection requestData)
        {
            try
            {
                // requestData passes through convertJson, so numeric-looking values stay strings
                // unless their key contains size. The parsed reply is returned; getEntryNode does
                // not use it.
                return JObject.Parse(apiPost($"/api/{apiVersion}/ag-workspaces/{workspaceKey}/ag-patients", requestData));
            }
            catch (HttpException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】createPatientメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/ag-workspaces/{workspaceKey}/ag-patients");
                throw ex;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】createPatientメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/ag-workspaces/{workspaceKey}/ag-patients");
                throw ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】createPatientメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/ag-workspaces/{workspaceKey}/ag-patients");
                throw ex;
            }
        }

        /// <summary>
        /// 患者更新
        /// </summary>
        /// <param name="workspaceKey">【文字型】workspaceKey</param>
        /// <param name="patientNumber">【文字型】patientNumber</param>
        /// <returns></returns>
        public dynamic updatePatient(string workspaceKey, string patientNumber)
        {
            try
            {
                // Reads the patient from the local CSV by number and posts it to the same
                // collection endpoint that createPatient uses. patientNumber appears in the log
                // messages below but not in the request URL.
                AGCAM40D.Utilities.PatientInfomationReader patientReader = AGCAM40D.Utilities.PatientInfomationReader.Instance();
                patientReader.LoadFromCsv(patientNumber);

                var patient = patientReader.PatientObj;

                var patientParams = new NameValueCollection
                {
                { "patient_number", patient.Code },
                { "name", patient.KanjiName },
                { "name_kana", patient.KanaName },
                { "gender", patient.Gender },
                { "birth_date", patient.BirthDay.ToString() }
                };

                return JObject.Parse(apiPost($"/api/{apiVersion}/ag-workspaces/{workspaceKey}/ag-patients", patientParams));
            }
            catch (HttpException ex)
            {
                // Logging and rethrow follow the same two-entry pattern as the other public
                // methods.
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】updatePatientメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/ag-workspaces/{workspaceKey}/ag-patients/{patientNumber}");
                throw ex;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】updatePatientメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/ag-workspaces/{workspaceKey}/ag-patients/{patientNumber}");
                throw ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】updatePatientメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/ag-workspaces/{workspaceKey}/ag-patients/{patientNumber}");
                throw ex;
            }
        }

        /// <summary>
        /// ファイルアップロード
        /// </summary>
        /// <param name="nodeKey">【文字型】nodeKey</param>
        /// <param name="fileInfo">【ファイル情報】fileInfo</param>
        /// <param name="requestData">【名前付きコレクション】リクエストデータ</param>
        /// <returns></returns>
        public dynamic uploadFile(string nodeKey, FileInfo fileInfo, NameValueCollection requestData)
        {
            try
            {
                // First of three steps: the API returns temporary S3 credentials (access key,
                // secret, session token), the bucket, and the object key to write.
                dynamic response = JObject.Parse(apiPost($"/api/{apiVersion}/directory-nodes/{nodeKey}/files/upload-config", requestData));

                // If any of these fields is missing, the dynamic ToString call on null throws
                // before anything is uploaded.
                string accessKey = response.data.s3_config.access_key_id.ToString();
                string secretKey = response.data.s3_config.secret_access_key.ToString();
                string sessionToken = response.data.s3_config.session_token.ToString();
                string bucketName = response.data.s3_config.bucket.ToString();
                string keyName = response.data.s3_object_key.ToString();

                // The key is added to the caller's collection, which becomes the body of the final
                // registration POST, so the caller's collection is changed. Pass a fresh
                // collection for each upload, or the key will hold several values joined by
                // commas.
                requestData.Add("s3_object_key", keyName);

                // Upload blocks until TransferUtility finishes. If it throws, the registration
                // POST below is never sent, so this method creates no file record for a failed
                // upload.
                uploadS3(accessKey, secretKey, sessionToken, bucketName, fileInfo.FullName, keyName);

                // Third step: posts the original fields plus s3_object_key and returns the parsed
                // reply.
                return JObject.Parse(apiPost($"/api/{apiVersion}/directory-nodes/{nodeKey}/files", requestData));
            }
            catch (HttpException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】uploadFileメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/directory-nodes/{nodeKey}/files/upload-config");
                throw ex;
            }
            catch (WebException ex)
            {
                // The S3 upload's own failures are logged in uploadS3 and then again by the
                // Exception handler here.
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】uploadFileメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/directory-nodes/{nodeKey}/files/upload-config");
                throw ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】uploadFileメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/directory-nodes/{nodeKey}/files/upload-config");
                throw ex;
            }
        }

        /// <summary>
        /// サムネイルアップロード
        /// </summary>
        /// <param name="nodeKey">【文字型】nodeKey</param>
        /// <param name="fileInfo">【ファイル情報】fileInfo</param>
        /// <param name="requestData">【名前付きコレクション】リクエストデータ</param>
        public void uploadThumnail(string nodeKey, FileInfo fileInfo, NameValueCollection requestData)
        {
            try
            {
                // Unlike uploadFile, the config request is a GET with the caller's fields in the
                // query string from toQueryString. For example, a collection holding type=jpg
                // appends ?type=jpg to the path.
                dynamic response = JObject.Parse(apiGet($"/api/{apiVersion}/nodes/{nodeKey}/thumbnail/upload-config{toQueryString(requestData)}"));

                // Fields are read exactly as in uploadFile, and a missing one throws before the
                // upload.
                string accessKey = response.data.s3_config.access_key_id.ToString();
                string secretKey = response.data.s3_config.secret_access_key.ToString();
                string sessionToken = response.data.s3_config.session_token.ToString();
                string bucketName = response.data.s3_config.bucket.ToString();
                string keyName = response.data.s3_object_key.ToString();

                // Clear empties the caller's collection so that the PUT body carries only
                // s3_object_key; after this call the caller's original fields are gone.
                requestData.Clear();
                requestData.Add("s3_object_key", keyName);

                // If the S3 upload throws, the thumbnail PUT is never sent.
                uploadS3(accessKey, secretKey, sessionToken, bucketName, fileInfo.FullName, keyName);

                // The PUT reply is discarded and the method returns nothing, so success is shown
                // only by the absence of an exception.
                apiPut($"/api/{apiVersion}/nodes/{nodeKey}/thumbnail", requestData);
            }
            catch (HttpException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】uploadThumnailメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/nodes/{nodeKey}/thumbnail/upload-config");
                throw ex;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】uploadThumnailメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/nodes/{nodeKey}/thumbnail/upload-config");
                throw ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】uploadThumnailメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/nodes/{nodeKey}/thumbnail/upload-config");
                throw ex;
            }
        }

        /// <summary>
        /// 本日の患者情報上書き
        /// </summary>
        /// <param name="workspaceKey">【文字型】workspaceKey</param>
        /// <param name="requestData">【名前付きコレクション】requestData</param>
        /// <returns></returns>
        public bool updateTodayKan(string workspaceKey, Dictionary<string, List<string>> requestData)
        {
            try
            {
                // The dictionary of string lists is serialized directly by JsonConvert, bypassing
                // convertJson. For example, key ids with values 1 and 2 becomes "ids":["1","2"].
                apiPut($"/api/{apiVersion}/ag-workspaces/{workspaceKey}/latest_patients", requestData);

                return true;
            }
            catch (HttpException ex)
            {
                // Unlike the other public methods, every failure here is logged and turned into
                // false, so callers must check the return value. The static failure flags were
                // already updated inside apiPut when the cause was a WebException.
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】updateTodayKanメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/ag-workspaces/{workspaceKey}/latest_patients");

                return false;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】updateTodayKanメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/ag-workspaces/{workspaceKey}/latest_patients");

                return false;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】updateTodayKanメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/ag-workspaces/{workspaceKey}/latest_patients");

                return false;
            }
        }

        /// <summary>
        /// メタデータ更新
        /// </summary>
        /// <param name="nodeKey">【文字型】nodeKey</param>
        /// <param name="requestData">【名前付きコレクション】requestData</param>
        /// <returns></returns>
        public bool updateMetaData(string nodeKey, Dictionary<string, Dictionary<string, string>> requestData)
        {
            try
            {
                // Nested dictionaries serialize as nested JSON objects. For example, outer key
                // meta holding k→v becomes "meta":{"k":"v"}.
                apiPut($"/api/{apiVersion}/nodes/{nodeKey}/meta-data", requestData);

                // Returns true only after the PUT succeeds. Failures are rethrown below, so false
                // is never returned.
                return true;
            }
            catch (HttpException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】updateMetaDataメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/nodes/{nodeKey}/meta-data");

                throw ex;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】updateMetaDataメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/nodes/{nodeKey}/meta-data");

                throw ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【G-Share】updateMetaDataメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + $"/nodes/{nodeKey}/meta-data");

                throw ex;
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // 削除処理なし
        }

        /// <summary>
        /// HTTP通信（GET)
        /// </summary>
        /// <param name="uri">【文字型】URI</param>
        /// <returns>string</returns>
        private string apiGet(string apiUrn)
        {
            // The reply is held as dynamic and converted to string on return. It stays null only
            // if DownloadString never completes, and in that case an exception has already left
            // the method.
            dynamic response = null;

            // A new WebClient per request, disposed at the end of the using block, so no headers
            // or credentials carry over between calls.
            using (var webClient = new WebClient())
            {
                try
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Add("Content-Type", "application/json");
                    webClient.Headers.Add("Accept", "application/json");
                    // The token is read from settings on every request, so a token saved by
                    // activate applies to later calls on existing instances too.
                    webClient.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.token);

                    // ユーザー名・パスワード認証
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string loginUserName = Properties.Settings1.Default.loginUserName;
                        string loginUserPassword = Properties.Settings1.Default.loginUserPassword;

                        // For example, user a with password b encodes the bytes of a:b and sends
                        // Basic YTpi. Encoding.ASCII turns any character outside ASCII into a
                        // question mark before encoding.
                        var authorization = Convert.ToBase64String(Encoding.ASCII.GetBytes(loginUserName + ":" + loginUserPassword));
                        webClient.Headers[HttpRequestHeader.Authorization] = "Basic " + authorization;
                    }

                    // apiUrl and apiUrn are joined without a separator, so the path must begin
                    // with a slash, as every caller's /api/... path does.
                    response = webClient.DownloadString(new Uri(apiUrl + apiUrn));
                }
                catch (WebException ex)
                {
                    // HttpException wraps the WebException and exposes the failure class and time.
                    // The static flags are updated before the throw, so any handler catching it
                    // can already read them.
                    HttpException httpException = new HttpException(ex);
                    // A permanent failure takes precedence: it clears the temporary flag, and a
                    // temporary failure is recorded only while no permanent one is set. The second
                    // check reads the property just written, so an exception flagged both ways
                    // ends as permanent. Nothing in this class resets the permanent flag once it
                    // is true.
                    if (httpException.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = httpException.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }
                    if (httpException.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpException.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }

                    // Callers see the wrapper, not the WebException, which is why each public
                    // method's first handler catches HttpException.
                    throw httpException;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            return response;
        }

        /// <summary>
        /// HTTP通信（POST)
        /// </summary>
        /// <param name="uri">【文字型】URI</param>
        /// <returns>JObject</returns>
        private string apiPost(string apiUrn)
        {
            dynamic response = null;

            using (var webClient = new WebClient())
            {
                try
                {
                    // Headers, authorization and failure bookkeeping match apiGet; only the method
                    // and body differ.
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Add("Content-Type", "application/json");
                    webClient.Headers.Add("Accept", "application/json");
                    webClient.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.token);

                    // ユーザー名・パスワード認証
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string loginUserName = Properties.Settings1.Default.loginUserName;
                        string loginUserPassword = Properties.Settings1.Default.loginUserPassword;

                        var authorization = Convert.ToBase64String(Encoding.ASCII.GetBytes(loginUserName + ":" + loginUserPassword));
                        webClient.Headers[HttpRequestHeader.Authorization] = "Basic " + authorization;
                    }

                    // The body is never empty: a single key dummy with an empty value is
                    // serialized, so the server receives a JSON object with that one key.
                    var postData = new NameValueCollection
                    {
                        { "dummy", "" }
                    };

                    // UploadString sends the body in the UTF-8 encoding set above and returns the
                    // reply text.
                    response = webClient.UploadString((new Uri(apiUrl + apiUrn)), "POST", convertJson(postData));
                }
                catch (WebException ex)
                {
                    HttpException httpException = new HttpException(ex);
                    if (httpException.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = httpException.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }
                    if (httpException.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpException.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }

                    throw httpException;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            return response;
        }

        /// <summary>
        /// HTTP通信（POST)
        /// </summary>
        /// <param name="uri">【文字型】URI</param>
        /// <param name="postData">【名前付きコレクション】ポストデータ</param>
        /// <returns>JObject</returns>
        private string apiPost(string apiUrn, NameValueCollection postData)
        {
            dynamic response = null;

            using (var webClient = new WebClient())
            {
                try
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Add("Content-Type", "application/json");
                    webClient.Headers.Add("Accept", "application/json");
                    webClient.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.token);

                    // ユーザー名・パスワード認証
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string loginUserName = Properties.Settings1.Default.loginUserName;
                        string loginUserPassword = Properties.Settings1.Default.loginUserPassword;

                        var authorization = Convert.ToBase64String(Encoding.ASCII.GetBytes(loginUserName + ":" + loginUserPassword));
                        webClient.Headers[HttpRequestHeader.Authorization] = "Basic " + authorization;
                    }

                    // convertJson shapes the body; an empty collection serializes as {}.
                    response = webClient.UploadString((new Uri(apiUrl + apiUrn)), "POST", convertJson(postData));
                }
                catch (WebException ex)
                {
                    // Same failure bookkeeping as apiGet: permanent wins, and the temporary flag
                    // is set only while no permanent failure is recorded.
                    HttpException httpException = new HttpException(ex);
                    if (httpException.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = httpException.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }
                    if (httpException.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpException.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }

                    throw httpException;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            return response;
        }

        /// <summary>
        /// HTTP通信（PUT)
        /// </summary>
        /// <param name="uri">【文字型】URI</param>
        /// <returns>JObject</returns>
        private string apiPut(string apiUrn)
        {
            dynamic response = null;

            using (var webClient = new WebClient())
            {
                try
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Add("Content-Type", "application/json");
                    webClient.Headers.Add("Accept", "application/json");
                    webClient.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.token);

                    // ユーザー名・パスワード認証
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string loginUserName = Properties.Settings1.Default.loginUserName;
                        string loginUserPassword = Properties.Settings1.Default.loginUserPassword;

                        var authorization = Convert.ToBase64String(Encoding.ASCII.GetBytes(loginUserName + ":" + loginUserPassword));
                        webClient.Headers[HttpRequestHeader.Authorization] = "Basic " + authorization;
                    }

                    // Same placeholder body as the one-argument apiPost, sent with PUT.
                    var postData = new NameValueCollection
                    {
                        { "dummy", "" }
                    };

                    response = webClient.UploadString((new Uri(apiUrl + apiUrn)), "PUT", convertJson(postData));
                }
                catch (WebException ex)
                {
                    HttpException httpException = new HttpException(ex);
                    if (httpException.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = httpException.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }
                    if (httpException.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpException.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }

                    throw httpException;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            return response;
        }

        /// <summary>
        /// HTTP通信（PUT)
        /// </summary>
        /// <param name="uri">【文字型】URI</param>
        /// <returns>JObject</returns>
        private string apiPut(string apiUrn, NameValueCollection postData)
        {
            dynamic response = null;

            using (var webClient = new WebClient())
            {
                try
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Add("Content-Type", "application/json");
                    webClient.Headers.Add("Accept", "application/json");
                    webClient.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.token);

                    // ユーザー名・パスワード認証
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string loginUserName = Properties.Settings1.Default.loginUserName;
                        string loginUserPassword = Properties.Settings1.Default.loginUserPassword;

                        var authorization = Convert.ToBase64String(Encoding.ASCII.GetBytes(loginUserName + ":" + loginUserPassword));
                        webClient.Headers[HttpRequestHeader.Authorization] = "Basic " + authorization;
                    }

                    // This overload converts the body with convertJson as apiPost does;
                    // uploadThumnail calls it with its single-entry collection.
                    response = webClient.UploadString((new Uri(apiUrl + apiUrn)), "PUT", convertJson(postData));
                }
                catch (WebException ex)
                {
                    HttpException httpException = new HttpException(ex);
                    if (httpException.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = httpException.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }
                    if (httpException.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpException.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }

                    throw httpException;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            return response;
        }

        /// <summary>
        /// HTTP通信（PUT)
        /// </summary>
        /// <param name="uri">【文字型】URI</param>
        /// <returns>string</returns>
        private string apiPut(string apiUrn, Dictionary<string, List<string>> postData)
        {
            dynamic response = null;

            using (var webClient = new WebClient())
            {
                try
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Add("Content-Type", "application/json");
                    webClient.Headers.Add("Accept", "application/json");
                    webClient.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.token);

                    // ユーザー名・パスワード認証
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string loginUserName = Properties.Settings1.Default.loginUserName;
                        string loginUserPassword = Properties.Settings1.Default.loginUserPassword;

                        var authorization = Convert.ToBase64String(Encoding.ASCII.GetBytes(loginUserName + ":" + loginUserPassword));
                        webClient.Headers[HttpRequestHeader.Authorization] = "Basic " + authorization;
                    }

                    // Serialized directly by JsonConvert, so list values keep their array shape
                    // and no size-key conversion applies.
                    response = webClient.UploadString((new Uri(apiUrl + apiUrn)), "PUT", JsonConvert.SerializeObject(postData, Newtonsoft.Json.Formatting.Indented));
                }
                catch (WebException ex)
                {
                    HttpException httpException = new HttpException(ex);
                    if (httpException.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = httpException.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }
                    if (httpException.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpException.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }

                    throw httpException;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            return response;
        }

        /// <summary>
        /// HTTP通信（PUT)
        /// </summary>
        /// <param name="uri">【文字型】URI</param>
        /// <returns>string</returns>
        private string apiPut(string apiUrn, Dictionary<string, Dictionary<string, string>> postData)
        {
            dynamic response = null;

            using (var webClient = new WebClient())
            {
                try
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Add("Content-Type", "application/json");
                    webClient.Headers.Add("Accept", "application/json");
                    webClient.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.token);

                    // ユーザー名・パスワード認証
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string loginUserName = Properties.Settings1.Default.loginUserName;
                        string loginUserPassword = Properties.Settings1.Default.loginUserPassword;

                        var authorization = Convert.ToBase64String(Encoding.ASCII.GetBytes(loginUserName + ":" + loginUserPassword));
                        webClient.Headers[HttpRequestHeader.Authorization] = "Basic " + authorization;
                    }

                    // Serialized directly by JsonConvert; the inner dictionaries become nested
                    // objects, and every value stays a string.
                    response = webClient.UploadString((new Uri(apiUrl + apiUrn)), "PUT", JsonConvert.SerializeObject(postData, Newtonsoft.Json.Formatting.Indented));
                }
                catch (WebException ex)
                {
                    HttpException httpException = new HttpException(ex);
                    if (httpException.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = httpException.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }
                    if (httpException.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpException.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }

                    throw httpException;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            return response;
        }

        /// <summary>
        /// HTTP通信（DELETE)
        /// </summary>
        /// <param name="uri">【文字型】URI</param>
        /// <returns>JObject</returns>
        private string apiDelete(string apiUrn)
        {
            dynamic response = null;

            using (var webClient = new WebClient())
            {
                try
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Add("Content-Type", "application/json");
                    webClient.Headers.Add("Accept", "application/json");
                    webClient.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.token);

                    // ユーザー名・パスワード認証
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string loginUserName = Properties.Settings1.Default.loginUserName;
                        string loginUserPassword = Properties.Settings1.Default.loginUserPassword;

                        var authorization = Convert.ToBase64String(Encoding.ASCII.GetBytes(loginUserName + ":" + loginUserPassword));
                        webClient.Headers[HttpRequestHeader.Authorization] = "Basic " + authorization;
                    }

                    // This DELETE sends an empty body. No placeholder JSON is added here.
                    response = webClient.UploadString((new Uri(apiUrl + apiUrn)), "DELETE", string.Empty);
                }
                catch (WebException ex)
                {
                    // Same failure bookkeeping as the other helpers; the DELETE reply text is
                    // returned on success.
                    HttpException httpException = new HttpException(ex);
                    if (httpException.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = httpException.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }
                    if (httpException.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpException.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }

                    throw httpException;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            return response;
        }

        /// <summary>
        /// HTTP通信（GET)
        /// </summary>
        /// <param name="uri">【文字型】URI</param>
        /// <returns>bool</returns>
        private bool apiHelthCheck(string apiUrn)
        {
            using (var webClient = new WebClient())
            {
                try
                {
                    webClient.Encoding = Encoding.UTF8;
                    webClient.Headers.Add("Content-Type", "application/json");
                    webClient.Headers.Add("Accept", "application/json");
                    webClient.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.token);

                    // ユーザー名・パスワード認証
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string loginUserName = Properties.Settings1.Default.loginUserName;
                        string loginUserPassword = Properties.Settings1.Default.loginUserPassword;

                        var authorization = Convert.ToBase64String(Encoding.ASCII.GetBytes(loginUserName + ":" + loginUserPassword));
                        webClient.Headers[HttpRequestHeader.Authorization] = "Basic " + authorization;
                    }

                    // WebClient throws a WebException for a non-success status, so reaching the
                    // next line means the server answered successfully; the body is discarded.
                    webClient.DownloadData(new Uri(apiUrl + apiUrn));

                    return true;
                }
                catch (WebException ex)
                {
                    // HTTP and network failures are rethrown as HttpException, after the same flag
                    // updates as the other helpers, rather than returning false.
                    HttpException httpException = new HttpException(ex);
                    if (httpException.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = httpException.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }
                    if (httpException.TemporaryFailureOccurred && !httpsService.permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpException.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpException.OccurrenceDateTime;
                    }

                    throw httpException;
                }
                catch (Exception)
                {
                    // Any other exception, such as a UriFormatException from a malformed apiUrl
                    // setting, yields false instead of propagating.
                    return false;
                }
            }
        }

        /// <summary>
        /// 【プライベートメソッド】
        /// JSON
        /// </summary>
        /// <param name="uri">【文字型】postData</param>
        /// <returns>string</returns>
        private string convertJson(NameValueCollection postData)
        {
            // Builds a dictionary so JsonConvert can emit numbers for some keys. A value that
            // parses as a double under a key containing size becomes a 64-bit integer; every other
            // value stays a string. For example, file_size=2048 becomes the number 2048, while
            // count=5 stays "5".
            Dictionary<string, object> convertedPostData = new Dictionary<string, object>();
            // Iterating a NameValueCollection yields each distinct key once. The indexer joins
            // repeated values with commas, so a=1 and a=2 give "1,2", which does not parse as a
            // number.
            foreach (string key in postData)
            {
                // double.TryParse uses the current culture's number format, so whether a value
                // counts as numeric can depend on regional settings.
                if (double.TryParse(postData[key], out double number))
                {
                    // Contains is case-sensitive, so a key named Size is not converted.
                    if (key.Contains("size"))
                    {
                        // Convert.ToInt64 rounds to the nearest integer with ties to even, so 10.5
                        // becomes 10 and 11.5 becomes 12. A value outside the Int64 range throws
                        // OverflowException.
                        convertedPostData.Add(key, Convert.ToInt64(number));
                    }
                    else
                    {
                        convertedPostData.Add(key, postData[key]);
                    }
                }
                else
                {
                    convertedPostData.Add(key, postData[key]);
                }
            }

            // Indented output only adds whitespace; the JSON object the server parses is the same.
            return JsonConvert.SerializeObject(convertedPostData, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// 【プライベートメソッド】
        /// 数値判定
        /// </summary>
        /// <param name="uri">【文字型】input</param>
        /// <returns>bool</returns>
        private bool isNumeric(dynamic input)
        {
            // True only for strings that parse as a 32-bit integer: 42 and " 42 " are true, while
            // 4.2, an empty or whitespace string, and 3000000000 are false.
            int n;

            if (!((bool)string.IsNullOrWhiteSpace(input)) && int.TryParse(input, out n))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes a leading ? and then key=value pairs joined by &amp;. For example, a=1 and b=2
        /// give ?a=1&amp;b=2, and an empty collection gives just ?. Keys and values are inserted as
        /// given, without URL encoding.
        /// </summary>
        private string toQueryString(NameValueCollection nameValueCollection)
        {
            var sb = new StringBuilder();
            sb.Append("?");
            // i matches the position of the current key, counting from 1, and grows only in the
            // non-final branch, so it equals Count exactly at the last key, which gets no trailing
            // &.
            int i = 1;
            foreach (var key in nameValueCollection.AllKeys)
            {
                if (i == nameValueCollection.Count)
                {
                    // Get joins repeated values with commas, so a key holding 1 and 2 is written
                    // as a=1,2.
                    sb.Append(key + "=" + nameValueCollection.Get(key));
                }
                else
                {
                    sb.Append(key + "=" + nameValueCollection.Get(key) + "&");
                    i++;
                }
            }

            return sb.ToString();
        }

        private static void uploadS3(string accessKey, string secretKey, string sessionToken, string bucketName, string filePath, string keyName)
        {
            // Uses only its arguments: the temporary credentials and target returned by the API.
            // The client is fixed to the ap-northeast-1 region, so requests go to that region's
            // endpoint whatever bucket the API names.
            try
            {
                // S3クライアントを作成
                using (AmazonS3Client client = new AmazonS3Client(accessKey, secretKey, sessionToken, Amazon.RegionEndpoint.APNortheast1))
                // TransferUtilityオブジェクトを作成
                using (TransferUtility transferUtility = new TransferUtility(client))
                {
                    // ファイルをアップロード
                    transferUtility.Upload(filePath, bucketName, keyName);
                }
            }
            catch (AmazonS3Exception s3Ex)
            {
                // Logged with the local file path, then rethrown, so the calling upload method
                // logs the failure again through its own handlers.
                loggerService.Exception(s3Ex, filePath);
                throw s3Ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex, filePath);
                throw ex;
            }
        }

        /// <summary>
        /// Static, so one value is shared by every instance and thread, with no locking. It is set
        /// by the private request helpers whenever they wrap a WebException.
        /// </summary>
        public static bool permanentFailureOccurred { get; set; } = false;
        /// <summary>
        /// True only after a temporary failure recorded while no permanent failure was set; a later
        /// permanent failure clears it.
        /// </summary>
        public static bool temporaryFailureOccurred { get; set; } = false;
        /// <summary>
        /// Time of the last recorded failure, copied from the HttpException. It keeps its initial
        /// value until the first failure is recorded.
        /// </summary>
        public static DateTime OccurrenceDateTime { get; set; } = new DateTime(2023, 1, 1, 0, 0, 0);
    }
}
