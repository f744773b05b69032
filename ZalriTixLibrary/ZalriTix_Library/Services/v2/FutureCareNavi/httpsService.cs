/*
 * Sends HTTPS requests to a care-navigation Web API with WebClient and, in a separate static
 * helper, uploads a file to S3 with temporary credentials. Public methods build each endpoint from
 * the configured version and an organization key, pass it to a private helper for the HTTP verb,
 * and then either parse the JSON reply with JObject or copy its fields into application settings.
 * Every request helper sets UTF-8 and JSON headers, plus an Authorization header built from the
 * token in Settings.Default, which activate and login write, so the token those two calls save is
 * what later requests send unless Basic credentials are configured. On a WebException a helper
 * wraps it in HttpException, records the outcome in the static failure flags and rethrows it, so
 * callers and the flags see the same failure.
 */
using AGCAM40D.Utilities;
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;
using ZalriTix_Library.Errors;
using ZalriTix_Library.Models;
using ZalriTix_Library.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace ZalriTix_Library.Services.v2.FutureCareNavi
{
    /// <summary>
    /// Wraps the care-navigation Web API and the S3 upload. Each request builds and disposes its
    /// own WebClient, so an instance holds no connection state. The failure flags and the time of
    /// the last failure are static, so every instance in the process shares them.
    /// </summary>
    public class httpsService : IDisposable
    {
        // WEB API の URL
        private readonly string apiUrl;
        /// <summary>
        /// Inserted after "/api/" in every endpoint path; with a value of v2, for example, the
        /// health check goes to apiUrl followed by "/api/v2/health-check".
        /// </summary>
        private readonly string apiVersion;
        private readonly string apiKey;
        private readonly object s3configInfo;

        /// <summary>
        /// This class never sets the flag back to false. A temporary failure also cannot replace
        /// it, because the temporary branch in every request helper requires this flag to be false.
        /// </summary>
        public static bool permanentFailureOccurred { set; get; } = false; // 認証・認可系、バリデーションエラー系のエラー情報
        /// <summary>
        /// Set only while no permanent failure is recorded. A later permanent failure clears it.
        /// </summary>
        public static bool temporaryFailureOccurred { set; get; } = false; // 一時的なエラーが発生したかどうか（※１回でもエラーが発生するとエラーフラグが無効になるまで連続通信が出来なくなる。）
        /// <summary>
        /// Holds the time of the most recent recorded failure. It is updated together with
        /// whichever flag was just set.
        /// </summary>
        public static DateTime OccurrenceDateTime { set; get; } = new DateTime(2023, 1, 1, 0, 0, 0);  // エラー発生日時

        /// <summary>
        /// WEB API URLをセットする
        /// </summary>
        public httpsService()
        {
            // 認証情報
            apiUrl = Properties.Settings1.Default.careNaviApiServer;
            // The API URL and version come from Settings1. The bearer token used by the requests
            // is read from Settings.Default at the moment each request is sent, not here, so a
            // token renewed after construction is still used.
            apiKey = ProcessManagement.ApiToken;
            // apiUrl and apiVersion are readonly and read once here, so a change to the server or
            // version in Settings1 affects only instances created afterwards.
            apiVersion = Properties.Settings1.Default.careNaviApiVersion;
        }

        #region オーバーロード
        #region API処理メソッド
        /// <summary>
        /// AG連携の認証
        /// </summary>
        /// <returns></returns>
        public bool activate(NameValueCollection requestData)
        {
            // requestData reaches the server through the NameValueCollection overload of apiPost
            // and therefore through convertJson, so a numeric value under a key containing "size"
            // is sent as a JSON integer and every other value as a string.
            try
            {
                // If any expected field is missing from the response, the dynamic access or cast
                // throws before Save. Fields already assigned stay changed in memory but are not
                // saved.
                dynamic responseData = JObject.Parse(apiPost("/api/" + apiVersion + "/ag/auth", requestData));
                // The dynamic chain data.organization.name is resolved at run time against the
                // parsed JObject, and each (string) cast converts the JSON value to text; these
                // assignments change the settings in memory only.
                ZalriTix_Library.Properties.Settings.Default.organizationName = (string)responseData.data.organization.name;
                ZalriTix_Library.Properties.Settings.Default.organizationKey = (string)responseData.data.organization.route_key;
                // Every request helper reads this setting to build its bearer header, so requests
                // sent after this assignment, from any instance, carry the new token even before
                // Save runs.
                ZalriTix_Library.Properties.Settings.Default.careNaviToken = (string)responseData.data.token;
                // Only activate stores the refresh token. login reuses the one saved here.
                ZalriTix_Library.Properties.Settings.Default.careNaviRefreshToken = (string)responseData.data.refresh_token;
                // Last field read; if the binder fails here, the four assignments above have
                // already changed the in-memory settings.
                ZalriTix_Library.Properties.Settings.Default.gPlusOcClinicId = (string)responseData.data.g_plus_oc_clinic_id;
                // The backup runs only after Save has returned, so a failed Save leaves the backup
                // file as it was.
                ZalriTix_Library.Properties.Settings.Default.Save();
                settingService.BackupSettingsToFile();
                // The method has no false path: every failure leaves through one of the rethrowing
                // catch blocks below, so callers must catch exceptions rather than test the
                // result.
                return true;
            }
            catch (ZalriTix_Library.Errors.HttpException ex)
            {
                // apiPost throws this wrapper only after it has updated the static failure flags,
                // so the flags already reflect this failure when it is logged here.
                loggerService.Exception(ex);
                // The second log entry names the method and endpoint, so the two entries together
                // locate the failing call.
                loggerService.Exception(message: "☆【未来ケアナビ】activateメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/ag/auth");
                // Rethrown so callers still receive the HttpException and can inspect which kind
                // of failure it reports.
                throw ex;
            }
            catch (WebException ex)
            {
                // Logged with the same endpoint text as the HttpException branch and rethrown
                // unchanged.
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】activateメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/ag/auth");
                throw ex;
            }
            catch (Exception ex)
            {
                // Reached by non-HTTP failures in this method, such as a reply that JObject.Parse
                // cannot read, a missing field, or an error from Save or BackupSettingsToFile; if
                // only the backup fails, the settings are already saved even though the caller
                // gets an exception.
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】activateメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/ag/auth");
                throw ex;
            }
        }

        /// <summary>
        /// ログイン
        /// </summary>
        /// <returns></returns>
        public bool login()
        {
            // Uses the apiPost overload without a body argument, which sends only the fixed dummy
            // JSON body; authentication rides on the Authorization header built from the stored
            // token or from the Basic credentials.
            try
            {
                dynamic responseData = JObject.Parse(apiPost("/api/" + apiVersion + "/ag/auth/refresh"));
                // Overwrites the same fields as activate except the refresh token, which this
                // method never reads from the response, so careNaviRefreshToken keeps the value
                // saved earlier.
                ZalriTix_Library.Properties.Settings.Default.organizationName = (string)responseData.data.organization.name;
                ZalriTix_Library.Properties.Settings.Default.organizationKey = (string)responseData.data.organization.route_key;
                // The new token replaces the one just used to authenticate this request, so every
                // later request from any instance sends the refreshed value.
                ZalriTix_Library.Properties.Settings.Default.careNaviToken = (string)responseData.data.token;
                ZalriTix_Library.Properties.Settings.Default.gPlusOcClinicId = (string)responseData.data.g_plus_oc_clinic_id;
                // As in activate, the backup runs after Save, so it copies the settings only once
                // they have been persisted.
                ZalriTix_Library.Properties.Settings.Default.Save();
                settingService.BackupSettingsToFile();
                // Always true on return; failures surface as rethrown exceptions.
                return true;
            }
            catch (ZalriTix_Library.Errors.HttpException ex)
            {
                // Each catch block logs the exception, then a line naming the refresh endpoint,
                // and rethrows it unchanged.
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】loginメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/ag/auth/refresh");
                throw ex;
            }
            catch (WebException ex)
            {
                // Handled like the HttpException branch: logged with the refresh endpoint and
                // rethrown.
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】loginメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/ag/auth/refresh");
                throw ex;
            }
            catch (Exception ex)
            {
                // Also covers a reply whose JSON lacks one of the expected fields; any field
                // assigned before the missing one stays changed in memory without being saved.
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】loginメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/ag/auth/refresh");
                throw ex;
            }
        }

        /// <summary>
        /// 接続確認
        /// </summary>
        /// <returns></returns>
        public object healthCheck()
        {
            try
            {
                // apiHelthCheck returns a bool, boxed here as object: true when the request
                // completes and false when a non-Web exception occurs inside the helper. An HTTP
                // error status or a network failure arrives instead as HttpException, so callers
                // must handle both a false result and an exception.
                return apiHelthCheck("/api/" + apiVersion + "/health-check");
            }
            catch (ZalriTix_Library.Errors.HttpException ex)
            {
                // By the time this is logged, apiHelthCheck has already updated the static failure
                // flags for this failure.
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】healthCheckメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/health-check");
                throw ex;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】healthCheckメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/health-check");
                throw ex;
            }
            catch (Exception ex)
            {
                // Non-Web errors raised inside the helper's try block come back as false rather
                // than reaching this block.
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】healthCheckメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/health-check");
                throw ex;
            }

        }

        /// <summary>
        /// 受診患者リストを更新する
        /// </summary>
        /// <returns></returns>
        public bool updateTodayKan(string organizationKey, Dictionary<string, List<string>> requestData)
        {
            // Unlike the methods above, every failure here is logged and turned into false, so
            // this method never passes a request exception to its caller.
            try
            {
                // The dictionary is sent as a JSON object of string arrays, for example {"k":
                // ["1", "2"]}. It does not pass through convertJson.
                apiPost("/api/" + apiVersion + "/organizations/" + organizationKey + "/ag_patients/latest_patients", requestData);
                // Reaching this line means the POST completed; the reply text from apiPost is
                // discarded.
                return true;
            }
            catch (ZalriTix_Library.Errors.HttpException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】updateTodayKanメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag_patients/latest_patients");
                // Returning false does not undo the static failure flags the helper set before
                // throwing, so a failed update still counts toward the shared failure state.
                return false;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】updateTodayKanメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag_patients/latest_patients");
                // This branch differs from the HttpException branch only in its log text; both
                // return false.
                return false;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】updateTodayKanメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag_patients/latest_patients");
                // Any other exception is likewise reduced to false after logging.
                return false;
            }
        }

        /// <summary>
        /// 患者作成
        /// </summary>
        /// <param name="organizationKey"></param>
        /// <param name="requestData"></param>
        /// <returns></returns>
        public object createPatient(string organizationKey, NameValueCollection requestData)
        {
            try
            {
                // Returns the whole parsed reply as a JObject typed as object, so callers must
                // cast it before reading fields; requestData goes through convertJson on the way
                // out, as in activate.
                return JObject.Parse(apiPost("/api/" + apiVersion + "/organizations/" + organizationKey + "/ag-patients", requestData));
            }
            catch (ZalriTix_Library.Errors.HttpException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】createPatientメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag-patients");
                throw ex;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】createPatientメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag-patients");
                throw ex;
            }
            catch (Exception ex)
            {
                // Parse failures of the reply land here and are rethrown after logging, just as
                // request failures are in the two blocks above.
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】createPatientメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag-patients");
                throw ex;
            }
        }

        /// <summary>
        /// 患者更新
        /// </summary>
        /// <param name="organizationKey"></param>
        /// <param name="patientNumber"></param>
        /// <returns></returns>
        public bool updatePatient(string organizationKey, string patientNumber)
        {
            // The statements before the try block run outside it, so an exception from the reader
            // or from reading the patient's fields reaches the caller instead of becoming false.
            var patientReader = AGCAM40D.Utilities.PatientInfomationReader.Instance();
            patientReader.LoadFromCsv(patientNumber);   //患者番号から姓名カナ生年月日・性別を取得
            // The five request fields come from PatientObj after LoadFromCsv has run; BirthDay is
            // turned into text by its parameterless ToString, so the format sent follows that
            // type's default.
            var patient = patientReader.PatientObj;
            // Passes through convertJson. None of these keys contains "size", so numeric-looking
            // values such as a code of "00123" are sent as strings, with the leading zeros kept.
            NameValueCollection postParams = new NameValueCollection() {
                {"patient_code", patient.Code},
                {"name", patient.KanjiName},
                {"name_kana", patient.KanaName},
                {"gender", patient.Gender},
                { "birthday", patient.BirthDay.ToString() }
            };
            try
            {
                // PUT through the NameValueCollection overload, so the body comes from
                // convertJson; the path carries only the organization key, and the reply is
                // discarded.
                apiPut("/api/" + apiVersion + "/organizations/" + organizationKey + "/ag_patients", postParams);
                return true;
            }
            catch (ZalriTix_Library.Errors.HttpException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】updatePatientメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag_patients");
                // Request failures return false after logging; apiPut has already set the shared
                // failure flags.
                return false;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】updatePatientメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag_patients");
                return false;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】updatePatientメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag_patients");
                return false;
            }
        }

        /// <summary>
        /// S3 お渡しファイル一覧を取得する
        /// </summary>
        /// <param name="organizationKey"></param>
        /// <returns></returns>
        public object getAgFiles(string organizationKey)
        {
            try
            {
                // The indexer on the parsed object returns the token under ag_files, or null when
                // the reply has no such key, so a caller can receive null without any exception;
                // the value is a JToken typed as object.
                return JObject.Parse(apiGet("/api/" + apiVersion + "/organizations/" + organizationKey + "/ag_file_outboxes"))["ag_files"];
            }
            catch (ZalriTix_Library.Errors.HttpException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】getAgFilesメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag_file_outboxes");
                // Rethrown after logging, so callers see the HttpException and the kind of failure
                // it reports.
                throw ex;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】getAgFilesメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag_file_outboxes");
                throw ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】getAgFilesメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag_file_outboxes");
                throw ex;
            }
        }

        /// <summary>
        /// S3設定情報を取得する
        /// </summary>
        /// <param name="organizationKey"></param>
        /// <param name="fileId"></param>
        /// <returns></returns>
        public object getS3Config(string organizationKey, string fileId)
        {
            try
            {
                // Uses the no-body apiPost overload, so the request carries only the dummy JSON
                // body and the file id travels in the path; the whole parsed reply is returned.
                return JObject.Parse(apiPost("/api/" + apiVersion + "/organizations/" + organizationKey + "/ag_file_outboxes/" + fileId + "/s3/get_config"));
            }
            catch (ZalriTix_Library.Errors.HttpException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】getS3ConfigメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag_file_outboxes/" + fileId + "/s3/get_config");
                throw ex;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】getS3ConfigメソッドのWebExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag_file_outboxes/" + fileId + "/s3/get_config");
                throw ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: "☆【未来ケアナビ】getS3ConfigメソッドのExceptionでエラーが発生。エンドポイント: /api/" + apiVersion + "/organizations/" + organizationKey + "/ag_file_outboxes/" + fileId + "/s3/get_config");
                // Covers a reply that is not valid JSON, as well as non-Web errors rethrown by
                // apiPost.
                throw ex;
            }
        }

        /// <summary>
        /// Nothing to release. Every WebClient is disposed by the using block of its own request.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion

        #region 共通メソッド
        #region 内部処理用
        /// <summary>
        /// GETリクエストを送信する
        /// </summary>
        /// <param name="apiUrn">APIのURI</param>
        /// <returns>APIからのレスポンスデータ(JSON)が返ります。</returns>
        private string apiGet(string apiUrn)
        {
            // Stays null only on paths that end in a throw, so a normal return always carries the
            // text that DownloadString read.
            string strBuf = null;
            //戻り値初期化

            using (var wc = new WebClient())
            {
                // WebClient uses Encoding when it turns strings into request bytes and reply bytes
                // into strings, so setting UTF-8 first makes the JSON text use UTF-8 rather than
                // the system default.
                try
                {
                    //送受信のエンコード(UTF-8)を指定します。
                    wc.Encoding = Encoding.UTF8;

                    //ヘッダー情報を追加します。
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    // When both Basic credentials are non-empty, the block below overwrites this
                    // header. The request then carries Basic auth instead of the bearer token.
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + ZalriTix_Library.Properties.Settings.Default.careNaviToken);

                    // Basic認証ユーザー名・パスワードの設定があれば処理を行う。
                    if (ZalriTix_Library.Properties.Settings1.Default.loginUserName != "" && ZalriTix_Library.Properties.Settings1.Default.loginUserPassword != "")
                    {
                        // Basic applies only when both settings are non-empty; if either is empty,
                        // the request keeps the bearer header added above.
                        var userName = ZalriTix_Library.Properties.Settings1.Default.loginUserName;
                        var password = ZalriTix_Library.Properties.Settings1.Default.loginUserPassword;
                        // Example: user "u" with password "p" produces "Basic dTpw".
                        string authInfo = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userName + ":" + password));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + authInfo;
                    }

                    //APIへのリクエスト実行
                    strBuf = wc.DownloadString(new Uri(this.apiUrl + apiUrn));
                }
                catch (WebException webEx)
                {
                    // HTTPレスポンス異常を知り得るカスタムExceptionを生成する。
                    ZalriTix_Library.Errors.HttpException httpEx = new ZalriTix_Library.Errors.HttpException(webEx);

                    // 認証・認可系、バリデーションエラー系のエラー情報を保持する。
                    if (httpEx.PermanentFailureOccurred)
                    {
                        // The permanent check runs before the temporary one, so when the wrapper
                        // reports both kinds, this branch records the permanent failure, the
                        // condition below then fails, and only the permanent flag ends up set.
                        permanentFailureOccurred = httpEx.PermanentFailureOccurred;
                        // Clearing the temporary flag keeps at most one flag set after a permanent
                        // failure.
                        temporaryFailureOccurred = false;
                        // The time comes from the wrapper, not from the clock here, so it is
                        // whatever HttpException recorded for this failure.
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // 一時的なエラー情報を保持する。
                    if (httpEx.TemporaryFailureOccurred && !permanentFailureOccurred)
                    {
                        // Reached only while no permanent failure is recorded, so the permanent
                        // flag stays false.
                        permanentFailureOccurred = false;
                        // Once set, this flag stays true until a permanent failure clears it or a
                        // caller resets it through the public setter; a later successful request
                        // in this class does not reset it.
                        temporaryFailureOccurred = httpEx.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // Thrown whether or not either flag changed; when the wrapper reports neither
                    // kind of failure, the static state is left as it was and the exception still
                    // propagates.
                    throw httpEx;
                }
                catch (Exception e)
                {
                    // Non-Web exceptions, for example a UriFormatException from a malformed apiUrl
                    // plus path, are rethrown without touching the failure flags.
                    throw e;
                }
            }
            // Returned only after the using block has disposed the WebClient.
            return strBuf;
        }

        /// <summary>
        /// POSTリクエストを送信する
        /// </summary>
        /// <param name="apiUrn">APIのURI</param>
        /// <returns>APIからのレスポンスデータ(JSON)が返ります。</returns>
        private string apiPost(string apiUrn)
        {
            string strBuf = null;
            //戻り値初期化

            using (var wc = new WebClient())
            {
                // Header and authorization steps match apiGet; only the verb and the body differ.
                // convertJson turns the single dummy entry into the object {"dummy": ""}, because
                // the empty value fails double.TryParse and stays a string.
                try
                {
                    //送受信のエンコード(UTF-8)を指定します。
                    wc.Encoding = Encoding.UTF8;

                    //ヘッダー情報を追加します。
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + ZalriTix_Library.Properties.Settings.Default.careNaviToken);

                    // Basic認証ユーザー名・パスワードの設定があれば処理を行う。
                    if (ZalriTix_Library.Properties.Settings1.Default.loginUserName != "" && ZalriTix_Library.Properties.Settings1.Default.loginUserPassword != "")
                    {
                        var userName = ZalriTix_Library.Properties.Settings1.Default.loginUserName;
                        var password = ZalriTix_Library.Properties.Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userName + ":" + password));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + authInfo;
                    }

                    // ダミーでリクエスト・ボディ送る
                    NameValueCollection postParams = new NameValueCollection() {
                        { "dummy", "" }
                    };

                    //APIへのリクエスト実行
                    strBuf = wc.UploadString(new Uri(this.apiUrl + apiUrn), "POST", convertJson(postParams));
                }
                catch (WebException webEx)
                {
                    // HTTPレスポンス異常を知り得るカスタムExceptionを生成する。
                    ZalriTix_Library.Errors.HttpException httpEx = new ZalriTix_Library.Errors.HttpException(webEx);

                    // 認証・認可系、バリデーションエラー系のエラー情報を保持する。
                    if (httpEx.PermanentFailureOccurred)
                    {
                        // Same failure recording as apiGet: a permanent failure wins and clears
                        // the temporary flag, and the temporary flag is set only while no
                        // permanent failure is recorded.
                        permanentFailureOccurred = httpEx.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // 一時的なエラー情報を保持する。
                    if (httpEx.TemporaryFailureOccurred && !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpEx.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // The caller receives the wrapper, not the original WebException.
                    throw httpEx;
                }
                catch (Exception e)
                {
                    // Non-Web errors leave unchanged and do not touch the failure flags.
                    throw e;
                }
            }
            return strBuf;
        }

        /// <summary>
        /// POSTリクエストを送信する
        /// </summary>
        /// <param name="apiUrn">APIのURI</param>
        /// <param name="postData">ポストデータ</param>
        /// <returns>APIからのレスポンスデータ(JSON)が返ります。</returns>
        private string apiPost(string apiUrn, NameValueCollection postData)
        {
            // Receives the reply text of the POST, which is returned after the WebClient is
            // disposed.
            string strBuf = null;//戻り値初期化

            using (var wc = new WebClient())
            {
                // The body comes from convertJson(postData); for example, the entries file_size
                // "2048" and name "a" become {"file_size": 2048, "name": "a"}.
                try
                {
                    //送受信のエンコード(UTF-8)を指定します。
                    wc.Encoding = Encoding.UTF8;

                    //ヘッダー情報を追加します。
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + ZalriTix_Library.Properties.Settings.Default.careNaviToken);

                    // Basic認証ユーザー名・パスワードの設定があれば処理を行う。
                    if (ZalriTix_Library.Properties.Settings1.Default.loginUserName != "" && ZalriTix_Library.Properties.Settings1.Default.loginUserPassword != "")
                    {
                        var userName = ZalriTix_Library.Properties.Settings1.Default.loginUserName;
                        var password = ZalriTix_Library.Properties.Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userName + ":" + password));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + authInfo;
                    }

                    //APIへのリクエスト実行
                    strBuf = wc.UploadString(new Uri(this.apiUrl + apiUrn), "POST", convertJson(postData));
                }
                catch (WebException webEx)
                {
                    // HTTPレスポンス異常を知り得るカスタムExceptionを生成する。
                    ZalriTix_Library.Errors.HttpException httpEx = new ZalriTix_Library.Errors.HttpException(webEx);

                    // 認証・認可系、バリデーションエラー系のエラー情報を保持する。
                    if (httpEx.PermanentFailureOccurred)
                    {
                        // Failure recording is identical in all request helpers, so changing the
                        // rule means changing every copy.
                        permanentFailureOccurred = httpEx.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // 一時的なエラー情報を保持する。
                    if (httpEx.TemporaryFailureOccurred && !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpEx.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // As in the other helpers, the caller gets the wrapper after the flags are
                    // updated.
                    throw httpEx;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            return strBuf;
        }

        /// <summary>
        /// POSTリクエストを送信する
        /// </summary>
        /// <param name="apiUrn">APIのURI</param>
        /// <param name="postData">ポストデータ</param>
        /// <returns>APIからのレスポンスデータ(JSON)が返ります。</returns>
        private string apiPost(string apiUrn, Dictionary<string, List<string>> postData)
        {
            // Holds the reply text; unlike the other POST overloads, this body does not pass
            // through convertJson.
            string strBuf = null;   //戻り値初期化

            using (var wc = new WebClient())
            {
                // JsonConvert writes the dictionary as an object whose values are string arrays,
                // and an empty list becomes []; no value is converted to a number, so "2048" stays
                // a string even under a size key.
                try
                {
                    //送受信のエンコード(UTF-8)を指定します。
                    wc.Encoding = Encoding.UTF8;

                    //ヘッダー情報を追加します。
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + ZalriTix_Library.Properties.Settings.Default.careNaviToken);

                    // Basic認証ユーザー名・パスワードの設定があれば処理を行う。
                    if (ZalriTix_Library.Properties.Settings1.Default.loginUserName != "" && ZalriTix_Library.Properties.Settings1.Default.loginUserPassword != "")
                    {
                        var userName = ZalriTix_Library.Properties.Settings1.Default.loginUserName;
                        var password = ZalriTix_Library.Properties.Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userName + ":" + password));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + authInfo;
                    }

                    //APIへのリクエスト実行
                    strBuf = wc.UploadString(new Uri(this.apiUrl + apiUrn), "POST", JsonConvert.SerializeObject(postData, Formatting.Indented));
                }
                catch (WebException webEx)
                {
                    // HTTPレスポンス異常を知り得るカスタムExceptionを生成する。
                    ZalriTix_Library.Errors.HttpException httpEx = new ZalriTix_Library.Errors.HttpException(webEx);

                    // 認証・認可系、バリデーションエラー系のエラー情報を保持する。
                    if (httpEx.PermanentFailureOccurred)
                    {
                        // Same recording of a permanent failure as in every other helper.
                        permanentFailureOccurred = httpEx.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // 一時的なエラー情報を保持する。
                    if (httpEx.TemporaryFailureOccurred && !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpEx.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    throw httpEx;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            return strBuf;
        }

        /// <summary>
        /// PUTリクエストを送信する
        /// </summary>
        /// <param name="apiUrn">APIのURI</param>
        /// <returns>APIからのレスポンスデータ(JSON)が返ります。</returns>
        private string apiPut(string apiUrn)
        {
            string strBuf = null;
            //戻り値初期化

            using (var wc = new WebClient())
            {
                // Same pattern as the no-body POST: the dummy object {"dummy": ""} is sent through
                // UploadString with the PUT verb.
                try
                {
                    //送受信のエンコード(UTF-8)を指定します。
                    wc.Encoding = Encoding.UTF8;

                    //ヘッダー情報を追加します。
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + ZalriTix_Library.Properties.Settings.Default.careNaviToken);

                    // Basic認証ユーザー名・パスワードの設定があれば処理を行う。
                    if (ZalriTix_Library.Properties.Settings1.Default.loginUserName != "" && ZalriTix_Library.Properties.Settings1.Default.loginUserPassword != "")
                    {
                        var userName = ZalriTix_Library.Properties.Settings1.Default.loginUserName;
                        var password = ZalriTix_Library.Properties.Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userName + ":" + password));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + authInfo;
                    }

                    // ダミーでリクエスト・ボディ送る
                    NameValueCollection postParams = new NameValueCollection() {
                        { "dummy", "" }
                    };
                    //APIへのリクエスト実行
                    strBuf = wc.UploadString(new Uri(this.apiUrl + apiUrn), "PUT", convertJson(postParams));
                }
                catch (WebException webEx)
                {
                    // HTTPレスポンス異常を知り得るカスタムExceptionを生成する。
                    ZalriTix_Library.Errors.HttpException httpEx = new ZalriTix_Library.Errors.HttpException(webEx);

                    // 認証・認可系、バリデーションエラー系のエラー情報を保持する。
                    if (httpEx.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = httpEx.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // 一時的なエラー情報を保持する。
                    if (httpEx.TemporaryFailureOccurred && !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpEx.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // The wrapper is thrown after the flags are updated, as in the POST helpers.
                    throw httpEx;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            return strBuf;
        }

        /// <summary>
        /// PUTリクエストを送信する
        /// </summary>
        /// <param name="apiUrn">APIのURI</param>
        /// <param name="postData">ポストデータ</param>
        /// <returns>APIからのレスポンスデータ(JSON)が返ります。</returns>
        private string apiPut(string apiUrn, NameValueCollection postData)
        {
            string strBuf = null;   //戻り値初期化

            using (var wc = new WebClient())
            {
                // The body is built by convertJson, so the size-key rule applies to PUT just as to
                // POST; updatePatient uses this overload.
                try
                {
                    //送受信のエンコード(UTF-8)を指定します。
                    wc.Encoding = Encoding.UTF8;

                    //ヘッダー情報を追加します。
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + ZalriTix_Library.Properties.Settings.Default.careNaviToken);

                    // Basic認証ユーザー名・パスワードの設定があれば処理を行う。
                    if (ZalriTix_Library.Properties.Settings1.Default.loginUserName != "" && ZalriTix_Library.Properties.Settings1.Default.loginUserPassword != "")
                    {
                        var userName = ZalriTix_Library.Properties.Settings1.Default.loginUserName;
                        var password = ZalriTix_Library.Properties.Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userName + ":" + password));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + authInfo;
                    }

                    //APIへのリクエスト実行
                    strBuf = wc.UploadString(new Uri(this.apiUrl + apiUrn), "PUT", convertJson(postData));
                }
                catch (WebException webEx)
                {
                    // HTTPレスポンス異常を知り得るカスタムExceptionを生成する。
                    ZalriTix_Library.Errors.HttpException httpEx = new ZalriTix_Library.Errors.HttpException(webEx);

                    // 認証・認可系、バリデーションエラー系のエラー情報を保持する。
                    if (httpEx.PermanentFailureOccurred)
                    {
                        // Failure recording matches the other helpers: permanent first, temporary
                        // only while no permanent failure is recorded.
                        permanentFailureOccurred = httpEx.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // 一時的なエラー情報を保持する。
                    if (httpEx.TemporaryFailureOccurred && !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpEx.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    throw httpEx;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            return strBuf;
        }

        /// <summary>
        /// PUTリクエストを送信する
        /// </summary>
        /// <param name="apiUrn">APIのURI</param>
        /// <param name="postData">ポストデータ</param>
        /// <returns>APIからのレスポンスデータ(JSON)が返ります。</returns>
        private string apiPut(string apiUrn, Dictionary<string, List<string>> postData)
        {
            string strBuf = null;   //戻り値初期化

            using (var wc = new WebClient())
            {
                // Serialized directly, like the list POST overload, so every value is sent as a
                // string inside an array.
                try
                {
                    //送受信のエンコード(UTF-8)を指定します。
                    wc.Encoding = Encoding.UTF8;

                    //ヘッダー情報を追加します。
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + ZalriTix_Library.Properties.Settings.Default.careNaviToken);

                    // Basic認証ユーザー名・パスワードの設定があれば処理を行う。
                    if (ZalriTix_Library.Properties.Settings1.Default.loginUserName != "" && ZalriTix_Library.Properties.Settings1.Default.loginUserPassword != "")
                    {
                        var userName = ZalriTix_Library.Properties.Settings1.Default.loginUserName;
                        var password = ZalriTix_Library.Properties.Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userName + ":" + password));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + authInfo;
                    }

                    //APIへのリクエスト実行
                    strBuf = wc.UploadString(new Uri(this.apiUrl + apiUrn), "PUT", JsonConvert.SerializeObject(postData, Formatting.Indented));
                }
                catch (WebException webEx)
                {
                    // HTTPレスポンス異常を知り得るカスタムExceptionを生成する。
                    ZalriTix_Library.Errors.HttpException httpEx = new ZalriTix_Library.Errors.HttpException(webEx);

                    // 認証・認可系、バリデーションエラー系のエラー情報を保持する。
                    if (httpEx.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = httpEx.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // 一時的なエラー情報を保持する。
                    if (httpEx.TemporaryFailureOccurred && !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpEx.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    throw httpEx;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            return strBuf;
        }

        /// <summary>
        /// PUTリクエストを送信する
        /// </summary>
        /// <param name="apiUrn">APIのURI</param>
        /// <param name="postData">ポストデータ</param>
        /// <returns>APIからのレスポンスデータ(JSON)が返ります。</returns>
        private string apiPut(string apiUrn, Dictionary<string, Dictionary<string, string>> postData)
        {
            string strBuf = null;   //戻り値初期化

            using (var wc = new WebClient())
            {
                // Each inner dictionary becomes a nested JSON object; for example, an outer key
                // patient mapping to name "a" is sent as {"patient": {"name": "a"}}, with all
                // values as strings.
                try
                {
                    //送受信のエンコード(UTF-8)を指定します。
                    wc.Encoding = Encoding.UTF8;

                    //ヘッダー情報を追加します。
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + ZalriTix_Library.Properties.Settings.Default.careNaviToken);

                    // Basic認証ユーザー名・パスワードの設定があれば処理を行う。
                    if (ZalriTix_Library.Properties.Settings1.Default.loginUserName != "" && ZalriTix_Library.Properties.Settings1.Default.loginUserPassword != "")
                    {
                        var userName = ZalriTix_Library.Properties.Settings1.Default.loginUserName;
                        var password = ZalriTix_Library.Properties.Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userName + ":" + password));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + authInfo;
                    }

                    //APIへのリクエスト実行
                    strBuf = wc.UploadString(new Uri(this.apiUrl + apiUrn), "PUT", JsonConvert.SerializeObject(postData, Formatting.Indented));
                }
                catch (WebException webEx)
                {
                    // HTTPレスポンス異常を知り得るカスタムExceptionを生成する。
                    ZalriTix_Library.Errors.HttpException httpEx = new ZalriTix_Library.Errors.HttpException(webEx);

                    // 認証・認可系、バリデーションエラー系のエラー情報を保持する。
                    if (httpEx.PermanentFailureOccurred)
                    {
                        // Same flag handling as the other helpers.
                        permanentFailureOccurred = httpEx.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // 一時的なエラー情報を保持する。
                    if (httpEx.TemporaryFailureOccurred && !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpEx.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    throw httpEx;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            return strBuf;
        }

        /// <summary>
        /// DELETEリクエストを送信する
        /// </summary>
        /// <param name="apiUrn">APIのURI</param>
        /// <returns>APIからのレスポンスデータ(JSON)が返ります。</returns>
        private string apiDelete(string apiUrn)
        {
            string strBuf = null;
            //戻り値初期化

            using (var wc = new WebClient())
            {
                // UploadString is used so that the verb can be set to DELETE and the reply read
                // back as text; the body sent is empty.
                try
                {
                    //送受信のエンコード(UTF-8)を指定します。
                    wc.Encoding = Encoding.UTF8;

                    //ヘッダー情報を追加します。
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + ZalriTix_Library.Properties.Settings.Default.careNaviToken);

                    // Basic認証ユーザー名・パスワードの設定があれば処理を行う。
                    if (ZalriTix_Library.Properties.Settings1.Default.loginUserName != "" && ZalriTix_Library.Properties.Settings1.Default.loginUserPassword != "")
                    {
                        var userName = ZalriTix_Library.Properties.Settings1.Default.loginUserName;
                        var password = ZalriTix_Library.Properties.Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userName + ":" + password));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + authInfo;
                    }

                    //APIへのリクエスト実行
                    strBuf = wc.UploadString(new Uri(this.apiUrl + apiUrn), "DELETE", string.Empty);
                }
                catch (WebException webEx)
                {
                    // HTTPレスポンス異常を知り得るカスタムExceptionを生成する。
                    ZalriTix_Library.Errors.HttpException httpEx = new ZalriTix_Library.Errors.HttpException(webEx);

                    // 認証・認可系、バリデーションエラー系のエラー情報を保持する。
                    if (httpEx.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = httpEx.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // 一時的なエラー情報を保持する。
                    if (httpEx.TemporaryFailureOccurred && !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpEx.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // The caller gets the wrapper after the flags are updated, as with every other
                    // verb.
                    throw httpEx;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            return strBuf;
        }

        /// <summary>
        /// 疎通確認リクエストを送信する
        /// </summary>
        /// <param name="apiUrn">APIのURI</param>
        /// <returns>疎通できた場合はtrueが返ります。</returns>
        private bool apiHelthCheck(string apiUrn)
        {
            // No result variable is needed here: every path in the block either returns a bool or
            // throws.
            using (var wc = new WebClient())
            {
                try
                {
                    //送受信のエンコード(UTF-8)を指定します。
                    wc.Encoding = Encoding.UTF8;

                    //ヘッダー情報を追加します。
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + ZalriTix_Library.Properties.Settings.Default.careNaviToken);

                    // Basic認証ユーザー名・パスワードの設定があれば処理を行う。
                    if (ZalriTix_Library.Properties.Settings1.Default.loginUserName != "" && ZalriTix_Library.Properties.Settings1.Default.loginUserPassword != "")
                    {
                        var userName = ZalriTix_Library.Properties.Settings1.Default.loginUserName;
                        var password = ZalriTix_Library.Properties.Settings1.Default.loginUserPassword;
                        string authInfo = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userName + ":" + password));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + authInfo;
                    }

                    //APIへのリクエスト実行
                    wc.DownloadData(new Uri(this.apiUrl + apiUrn));
                    // レスポンスは取得しない。（200なのか、500なのかその違いが知りたいだけで受診済み患者取得などの処理で200の時にレスポンスを返します。）
                    return true;
                }
                catch (WebException webEx)
                {
                    // HTTPレスポンス異常を知り得るカスタムExceptionを生成する。
                    ZalriTix_Library.Errors.HttpException httpEx = new ZalriTix_Library.Errors.HttpException(webEx);

                    // 認証・認可系、バリデーションエラー系のエラー情報を保持する。
                    if (httpEx.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = httpEx.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // 一時的なエラー情報を保持する。
                    if (httpEx.TemporaryFailureOccurred && !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = httpEx.TemporaryFailureOccurred;
                        OccurrenceDateTime = httpEx.OccurrenceDateTime;
                    }

                    // Unlike the non-Web case below, an HTTP error status or a network failure
                    // leaves as HttpException after the flags are updated, so the false result
                    // covers only non-Web errors.
                    throw httpEx;
                }
                catch (Exception)
                {
                    // A non-Web exception, such as a malformed URI, gives false without logging
                    // and without touching the failure flags.
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds a JSON object from the collection. A value that parses as a double and whose key
        /// contains "size" becomes a 64-bit integer. Every other value stays a string. Example:
        /// file_size "2048" is sent as 2048, and count "3" is sent as "3".
        /// </summary>
        private string convertJson(NameValueCollection postData)
        {
            // A NameValueCollection yields each key once, with all values of a repeated key joined
            // by commas through the indexer, so Add below never meets the same key twice; a null
            // key would make Dictionary.Add throw ArgumentNullException.
            Dictionary<string, object> convertPostData = new Dictionary<string, object>();
            foreach (string key in postData)
            {
                // double.TryParse accepts exponent and thousands forms in the current culture, so
                // "1e3" under file_size is sent as 1000; a null value fails the parse and is kept
                // as null, which serializes as JSON null.
                if (double.TryParse(postData[key], out double number))
                {
                    // String.Contains is ordinal and case-sensitive, so file_size and sizes match
                    // while fileSize does not; a value beyond the Int64 range, such as "1e20",
                    // makes Convert.ToInt64 throw OverflowException.
                    if (key.Contains("size"))
                    {
                        // Convert.ToInt64 rounds the double to the nearest integer, with halves
                        // going to the even neighbour. So "10.5" becomes 10 and "11.5" becomes 12.
                        convertPostData.Add(key, Convert.ToInt64(number));
                    }
                    else
                    {
                        // The original text is kept rather than the parsed double, so "1.50" is
                        // sent as "1.50", not 1.5.
                        convertPostData.Add(key, postData[key]);
                    }
                }
                else
                {
                    // Non-numeric text passes through unchanged as a JSON string.
                    convertPostData.Add(key, postData[key]);
                }
            }
            // Indented output only adds whitespace; the JSON content is the same as compact
            // output.
            return JsonConvert.SerializeObject(convertPostData, Formatting.Indented);
        }

        /// <summary>
        /// True only for a non-empty string that parses as an int. A non-string argument makes the
        /// cast throw InvalidCastException.
        /// </summary>
        private bool isNumeric(object input)
        {
            // A null argument casts to a null string, which IsNullOrWhiteSpace rejects before
            // parsing; int.TryParse allows surrounding spaces, so " 12 " gives true, while "12.5"
            // and "2147483648" give false.
            if (!string.IsNullOrWhiteSpace((string)input) && int.TryParse((string)input, out _))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// クエリ文字列を生成する
        /// </summary>
        /// <param name="nameValueCollection">パラメータ</param>
        /// <returns></returns>
        private string toQueryString(NameValueCollection nameValueCollection)
        {
            // For the pairs a=1 and b=2 the result is "?a=1&b=2", and an empty collection yields
            // only "?"; keys and values are appended exactly as stored, and Get joins several
            // values of one key with commas.
            StringBuilder query = new StringBuilder();
            query.Append("?");
            // Trace for two keys: the first pair takes the else branch and raises cnt to 2, which
            // equals Count, so the second pair is written without a trailing "&".
            int cnt = 1;
            foreach (string key in nameValueCollection.AllKeys)
            {
                // The counter compares against Count so that no "&" follows the last pair.
                if (cnt == nameValueCollection.Count)
                {
                    query.Append(key + "=" + nameValueCollection.Get(key));

                }
                else
                {
                    query.Append(key + "=" + nameValueCollection.Get(key) + "&");
                    // cnt grows only on this branch, so it counts the pairs already written with a
                    // trailing separator.
                    cnt++;
                }
            }
            return query.ToString();

        }

        // S3アップロード処理
        static void uploadS3(string accessKey, string secretKey, string sessionToken, string bucketName, string filePath, string keyName)
        {
            // Static and independent of instance state: the caller supplies the temporary
            // credentials (access key, secret key and session token), the bucket, the local file
            // path and the object key.
            try
            {
                // The region is fixed to ap-northeast-1 for every upload; the nested using blocks
                // dispose the TransferUtility and then the client when the upload ends or fails.
                using (var s3Client = new Amazon.S3.AmazonS3Client(accessKey, secretKey, sessionToken, Amazon.RegionEndpoint.APNortheast1))
                using (var transferUtility = new Amazon.S3.Transfer.TransferUtility(s3Client))
                {
                    // TransferUtility chooses between a single and a multipart upload based on the
                    // file size.
                    transferUtility.Upload(filePath, bucketName, keyName);
                }
            }
            catch (AmazonS3Exception ex)
            {
                // The file path is logged with the exception so the failing upload can be
                // identified, and the exception is then rethrown to the caller.
                loggerService.Exception(ex, filePath);
                throw ex;
            }
            catch (Exception ex)
            {
                // Other failures, such as an error reading the local file, are logged with the
                // path in the same way and rethrown.
                loggerService.Exception(ex, filePath);
                throw ex;
            }
        }
        #endregion
        #endregion
        #endregion
    }
}
