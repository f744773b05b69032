/*
 * Sends JSON requests to a REST endpoint formed by appending a per-call path to apiUrl and returns
 * the raw response text; it also uploads files to S3 storage. Each request helper builds a fresh
 * WebClient with UTF-8 encoding, JSON content headers and an Authorization header, sends one GET,
 * POST, PUT, PATCH or DELETE, and disposes the client. Request bodies come from convertJson for
 * NameValueCollection input, or from direct Newtonsoft serialization for dictionaries. On a
 * WebException each helper wraps it in HttpException, copies its failure classification into three
 * static fields shared by all instances and threads, and throws the wrapped exception, so callers
 * can read the flags after a failed call.
 */
#pragma warning disable 1591 // コメント警告を非表示

using ZalriTix_Library.Errors;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Net;
using Amazon.S3.Transfer;
using Amazon.S3;
using Amazon;

namespace ZalriTix_Library.Services.v1.SubKarte
{
    public partial class httpsService : IDisposable
    {
        /// <summary>
        /// 重度障害が発生した場合に検出するフラグ
        /// </summary>
        public static bool permanentFailureOccurred { get; set; } = false;

        /// <summary>
        /// 軽度障害が発生した場合に検出するフラグ
        /// </summary>
        public static bool temporaryFailureOccurred { get; set; } = false;

        /// <summary>
        /// オフライン時の最終発生日時
        /// </summary>
        public static DateTime OccurrenceDateTime { get; set; } = new DateTime(2023, 1, 1, 0, 0, 0);

        /// <summary>
        /// Has nothing to release: each request helper creates and disposes its own WebClient in a
        /// using block, so disposing this object does not affect any request.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Performs a GET on apiUrl + apiUrn and returns the response body as text. The path is
        /// joined to apiUrl directly, with no separator added, and a query string from
        /// toQueryString can be appended to apiUrn.
        /// </summary>
        private string apiGet(string apiUrn)
        {
            // Every failure path below throws, so any value returned is the body read from the
            // server.
            var responseMessage = string.Empty;
            using (var wc = new WebClient())
            {
                try
                {
                    // UTF-8 decodes the response text here; in the upload helpers the same setting
                    // also encodes the JSON body.
                    wc.Encoding = Encoding.UTF8;
                    //jsonで処理するよう設定
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    //token設定
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.subKarteToken);
                    // When both the stored login name and the password are non-empty, the Bearer
                    // header just added is overwritten with Basic credentials, so only one
                    // Authorization scheme is sent. Otherwise the Bearer token stays.
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string id = Properties.Settings1.Default.loginUserName;
                        string pw = Properties.Settings1.Default.loginUserPassword;
                        // The Basic credential is the Base64 of "name:password" in ASCII; for
                        // example, name a and password b give "YTpi".
                        string encoded
                          = System.Convert.ToBase64String(
                            System.Text.Encoding.ASCII.GetBytes(id + ":" + pw));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + encoded;
                    }
                    //APIに対してリクエストを送信し、レスポンスを取得
                    responseMessage = wc.DownloadString(new Uri(apiUrl + apiUrn));
                }
                catch (WebException e)
                {
                    // HttpException is built from the WebException and exposes the permanent and
                    // temporary classification and the time it records. Callers receive this
                    // wrapped exception, not the original one.
                    HttpException err = new HttpException(e);
                    // A permanent failure takes priority: it sets the permanent flag, clears the
                    // temporary one and stamps the time. Nothing in this file sets the permanent
                    // flag back to false, because the only assignment of false sits inside a
                    // branch that requires it to be false already.
                    if (err.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = err.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    // A temporary failure is recorded only while no permanent failure is flagged,
                    // and that includes one left over from an earlier call on any instance, since
                    // the flags are static. Example: a permanent error followed by a temporary one
                    // leaves permanentFailureOccurred true and temporaryFailureOccurred false,
                    // with OccurrenceDateTime still holding the permanent error's time.
                    if (err.TemporaryFailureOccurred & !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }
                    // The exception is thrown whether or not either flag was set; a WebException
                    // classified as neither leaves all three static fields unchanged.
                    throw err;
                }
                catch (Exception e)
                {
                    // Failures that are not web failures, such as an invalid URI produced by the
                    // concatenation, are rethrown without touching the failure flags.
                    throw e;
                }
            }

            // Reached only after the download completed.
            return responseMessage;
        }

        /// <summary>
        /// POSTs to apiUrl + apiUrn with no caller data and returns the response text. A
        /// placeholder body with a single empty "dummy" field is sent, and failures are handled as
        /// in apiGet.
        /// </summary>
        private string apiPost(string apiUrn)
        {
            var responseMessage = string.Empty;
            using (var wc = new WebClient())
            {
                try
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    //jsonで処理するよう設定
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    //token設定
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.subKarteToken);
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string id = Properties.Settings1.Default.loginUserName;
                        string pw = Properties.Settings1.Default.loginUserPassword;
                        string encoded
                          = System.Convert.ToBase64String(
                            System.Text.Encoding.ASCII.GetBytes(id + ":" + pw));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + encoded;
                    }
                    // convertJson turns this into an indented object with one key whose value is
                    // the empty string, because an empty value does not parse as a number.
                    var data = new NameValueCollection { { "dummy", string.Empty } };
                    //APIに対してリクエストを送信し、レスポンスを取得
                    responseMessage = wc.UploadString(new Uri(apiUrl + apiUrn), "POST", convertJson(data));
                }
                catch (WebException e)
                {
                    HttpException err = new HttpException(e);
                    if (err.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = err.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred & !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }
                    throw err;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            return responseMessage;
        }

        /// <summary>
        /// POSTs the given fields as a flat JSON object built by convertJson. Every value is a
        /// string except numeric values under keys containing "size". Authorization, flag updates
        /// and the rethrow behave as in apiGet.
        /// </summary>
        private string apiPost(string apiUrn, NameValueCollection postData)
        {
            var responseMessage = string.Empty;
            using (var wc = new WebClient())
            {
                try
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    //jsonで処理するよう設定
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    //token設定
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.subKarteToken);
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string id = Properties.Settings1.Default.loginUserName;
                        string pw = Properties.Settings1.Default.loginUserPassword;
                        string encoded
                          = System.Convert.ToBase64String(
                            System.Text.Encoding.ASCII.GetBytes(id + ":" + pw));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + encoded;
                    }
                    //APIに対してリクエストを送信し、レスポンスを取得
                    responseMessage = wc.UploadString(new Uri(apiUrl + apiUrn), "POST", convertJson(postData));
                }
                catch (WebException e)
                {
                    HttpException err = new HttpException(e);
                    if (err.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = err.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred & !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }
                    throw err;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            return responseMessage;
        }

        /// <summary>
        /// POSTs a dictionary of string lists serialized directly by Newtonsoft, without going
        /// through convertJson. Each key becomes an array of strings, e.g. {"ids": ["1", "2"]}, and
        /// no value is turned into a number; a null list is written as JSON null.
        /// </summary>
        private string apiPost(string apiUrn, Dictionary<string, List<string>> postData)
        {
            var responseMessage = string.Empty;
            using (var wc = new WebClient())
            {
                try
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    //jsonで処理するよう設定
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    //token設定
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.subKarteToken);
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string id = Properties.Settings1.Default.loginUserName;
                        string pw = Properties.Settings1.Default.loginUserPassword;
                        string encoded
                          = System.Convert.ToBase64String(
                            System.Text.Encoding.ASCII.GetBytes(id + ":" + pw));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + encoded;
                    }
                    //APIに対してリクエストを送信し、レスポンスを取得
                    responseMessage = wc.UploadString(new Uri(apiUrl + apiUrn), "POST", JsonConvert.SerializeObject(postData, Newtonsoft.Json.Formatting.Indented));
                }
                catch (WebException e)
                {
                    HttpException err = new HttpException(e);
                    if (err.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = err.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred & !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }
                    throw err;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            return responseMessage;
        }

        /// <summary>
        /// PUT counterpart of the apiPost overload that takes no data: it sends the same single
        /// empty "dummy" field as the body and returns the response text.
        /// </summary>
        private string apiPut(string apiUrn)
        {
            var responseMessage = string.Empty;
            using (var wc = new WebClient())
            {
                try
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    //jsonで処理するよう設定
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    //token設定
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.subKarteToken);
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string id = Properties.Settings1.Default.loginUserName;
                        string pw = Properties.Settings1.Default.loginUserPassword;
                        string encoded
                          = System.Convert.ToBase64String(
                            System.Text.Encoding.ASCII.GetBytes(id + ":" + pw));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + encoded;
                    }
                    var postData = new NameValueCollection { { "dummy", string.Empty } };
                    //APIに対してリクエストを送信し、レスポンスを取得
                    responseMessage = wc.UploadString(new Uri(apiUrl + apiUrn), "PUT", convertJson(postData));
                }
                catch (WebException e)
                {
                    HttpException err = new HttpException(e);
                    if (err.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = err.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred & !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }
                    throw err;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            return responseMessage;
        }

        /// <summary>
        /// PUTs a flat field set through convertJson. It matches the NameValueCollection apiPost
        /// except for the HTTP method.
        /// </summary>
        private string apiPut(string apiUrn, NameValueCollection postData)
        {
            var responseMessage = string.Empty;
            using (var wc = new WebClient())
            {
                try
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    //jsonで処理するよう設定
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    //token設定
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.subKarteToken);
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string id = Properties.Settings1.Default.loginUserName;
                        string pw = Properties.Settings1.Default.loginUserPassword;
                        string encoded
                          = System.Convert.ToBase64String(
                            System.Text.Encoding.ASCII.GetBytes(id + ":" + pw));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + encoded;
                    }
                    //APIに対してリクエストを送信し、レスポンスを取得
                    responseMessage = wc.UploadString(new Uri(apiUrl + apiUrn), "PUT", convertJson(postData));
                }
                catch (WebException e)
                {
                    HttpException err = new HttpException(e);
                    if (err.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = err.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred & !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }
                    throw err;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            return responseMessage;
        }

        /// <summary>
        /// PUTs lists of strings that Newtonsoft writes as JSON arrays, with no numeric conversion
        /// of "size" keys.
        /// </summary>
        private string apiPut(string apiUrn, Dictionary<string, List<string>> postData)
        {
            var responseMessage = string.Empty;
            using (var wc = new WebClient())
            {
                try
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    //jsonで処理するよう設定
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    //token設定
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.subKarteToken);
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string id = Properties.Settings1.Default.loginUserName;
                        string pw = Properties.Settings1.Default.loginUserPassword;
                        string encoded
                          = System.Convert.ToBase64String(
                            System.Text.Encoding.ASCII.GetBytes(id + ":" + pw));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + encoded;
                    }
                    //APIに対してリクエストを送信し、レスポンスを取得
                    responseMessage = wc.UploadString(new Uri(apiUrl + apiUrn), "PUT", JsonConvert.SerializeObject(postData, Newtonsoft.Json.Formatting.Indented));
                }
                catch (WebException e)
                {
                    HttpException err = new HttpException(e);
                    if (err.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = err.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred & !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }
                    throw err;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            return responseMessage;
        }

        /// <summary>
        /// PUTs a two-level dictionary, which Newtonsoft writes as nested JSON objects, e.g.
        /// {"item": {"name": "x"}}. Inner values stay strings and a null inner dictionary becomes
        /// JSON null.
        /// </summary>
        private string apiPut(string apiUrn, Dictionary<string, Dictionary<string, string>> postData)
        {
            var responseMessage = string.Empty;
            using (var wc = new WebClient())
            {
                try
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    //jsonで処理するよう設定
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    //token設定
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.subKarteToken);
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string id = Properties.Settings1.Default.loginUserName;
                        string pw = Properties.Settings1.Default.loginUserPassword;
                        string encoded
                          = System.Convert.ToBase64String(
                            System.Text.Encoding.ASCII.GetBytes(id + ":" + pw));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + encoded;
                    }
                    //APIに対してリクエストを送信し、レスポンスを取得
                    responseMessage = wc.UploadString(new Uri(apiUrl + apiUrn), "PUT", JsonConvert.SerializeObject(postData, Newtonsoft.Json.Formatting.Indented));
                }
                catch (WebException e)
                {
                    HttpException err = new HttpException(e);
                    if (err.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = err.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred & !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }
                    throw err;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            return responseMessage;
        }

        /// <summary>
        /// Sends the fields as a PATCH through UploadString, which takes the method name as a
        /// string. The body is built by convertJson, as in the flat POST and PUT helpers.
        /// </summary>
        private string apiPatch(string apiUrn, NameValueCollection postData)
        {
            var responseMessage = string.Empty;
            using (var wc = new WebClient())
            {
                try
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    //jsonで処理するよう設定
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    //token設定
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.subKarteToken);
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string id = Properties.Settings1.Default.loginUserName;
                        string pw = Properties.Settings1.Default.loginUserPassword;
                        string encoded
                          = System.Convert.ToBase64String(
                            System.Text.Encoding.ASCII.GetBytes(id + ":" + pw));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + encoded;
                    }
                    //APIに対してリクエストを送信し、レスポンスを取得
                    responseMessage = wc.UploadString(new Uri(apiUrl + apiUrn), "PATCH", convertJson(postData));
                }
                catch (WebException e)
                {
                    HttpException err = new HttpException(e);
                    if (err.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = err.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred & !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }
                    throw err;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            return responseMessage;
        }

        /// <summary>
        /// Issues DELETE through UploadString with an empty body and returns whatever text the
        /// server answers with, which may be empty. Errors update the shared flags and are thrown
        /// as in apiGet.
        /// </summary>
        private string apiDelete(string apiUrn)
        {
            var responseMessage = string.Empty;
            using (var wc = new WebClient())
            {
                try
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    //jsonで処理するよう設定
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    //token設定
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.subKarteToken);
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string id = Properties.Settings1.Default.loginUserName;
                        string pw = Properties.Settings1.Default.loginUserPassword;
                        string encoded
                          = System.Convert.ToBase64String(
                            System.Text.Encoding.ASCII.GetBytes(id + ":" + pw));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + encoded;
                    }
                    //APIに対してリクエストを送信し、レスポンスを取得
                    responseMessage = wc.UploadString(new Uri(apiUrl + apiUrn), "DELETE", string.Empty);
                }
                catch (WebException e)
                {
                    HttpException err = new HttpException(e);
                    if (err.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = err.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred & !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }
                    throw err;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            return responseMessage;
        }

        /// <summary>
        /// Probes apiUrl + apiUrn with a GET, discards the response bytes and returns true if the
        /// request completes. Its Bearer header comes from careNaviToken, not the subKarteToken the
        /// other helpers use, though Basic credentials replace it in the same way. A WebException
        /// updates the flags and is thrown, so a failing HTTP status never yields false; false
        /// comes only from other exceptions, such as a malformed URI.
        /// </summary>
        private bool apiHelthCheck(string apiUrn)
        {
            using (var wc = new WebClient())
            {
                try
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    //jsonで処理するよう設定
                    wc.Headers.Add("Content-Type", "application/json");
                    wc.Headers.Add("Accept", "application/json");
                    //token設定
                    wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + Properties.Settings.Default.careNaviToken);
                    if (Properties.Settings1.Default.loginUserName != "" && Properties.Settings1.Default.loginUserPassword != "")
                    {
                        string id = Properties.Settings1.Default.loginUserName;
                        string pw = Properties.Settings1.Default.loginUserPassword;
                        string encoded
                          = System.Convert.ToBase64String(
                            System.Text.Encoding.ASCII.GetBytes(id + ":" + pw));
                        wc.Headers[HttpRequestHeader.Authorization] = "Basic " + encoded;
                    }
                    //APIに対してリクエストを送信し、レスポンスを取得
                    wc.DownloadData(new Uri(apiUrl + apiUrn));
                    return true;
                }
                catch (WebException e)
                {
                    HttpException err = new HttpException(e);
                    if (err.PermanentFailureOccurred)
                    {
                        permanentFailureOccurred = err.PermanentFailureOccurred;
                        temporaryFailureOccurred = false;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }

                    if (err.TemporaryFailureOccurred & !permanentFailureOccurred)
                    {
                        permanentFailureOccurred = false;
                        temporaryFailureOccurred = err.TemporaryFailureOccurred;
                        OccurrenceDateTime = err.OccurrenceDateTime;
                    }
                    // Callers must catch HttpException to learn that the endpoint failed. The
                    // flags are set before the throw, so they are already current when the caller
                    // handles it.
                    throw err;

                }
                catch (Exception)
                {
                    // Any other exception is swallowed and reported as false without changing the
                    // flags.
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds the JSON body for NameValueCollection input, mapping each key to its value as a
        /// string. The exception is a value that parses as a double under a key whose name contains
        /// "size" (case-sensitive), which is written as a whole JSON number. Example: size="1024"
        /// gives 1024, fileSize="12.7" gives 13, count="5" stays "5", and Size="8" stays "8".
        /// </summary>
        private string convertJson(NameValueCollection postData)
        {
            var jsonData = new Dictionary<string, dynamic>();
            // Enumerating a NameValueCollection yields its keys. A key added several times has its
            // values joined with commas by the indexer, so it arrives here as one string and
            // cannot be added to the dictionary twice.
            foreach (string key in postData)
            {
                // A null value fails the parse and is added as null, which serializes as JSON
                // null.
                if (double.TryParse(postData[key], out double number))
                {
                    if (key.Contains("size"))
                    {
                        // Convert.ToInt64 rounds to the nearest integer with ties to even, so 2.5
                        // becomes 2 and 3.5 becomes 4. Values beyond the Int64 range throw
                        // OverflowException.
                        jsonData.Add(key, Convert.ToInt64(number));
                    }
                    else
                    {
                        // The original text is kept, not the parsed double, so a value such as
                        // "007" is sent exactly as given.
                        jsonData.Add(key, postData[key]);
                    }
                }
                else
                {
                    jsonData.Add(key, postData[key]);
                }
            }

            // Indented formatting only adds whitespace; the object the server parses is the same
            // either way.
            return JsonConvert.SerializeObject(jsonData, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Reports whether the value is non-blank text that parses as a 32-bit integer: "42" and "
        /// 42 " give true, while "4.2", "3000000000" and whitespace give false. The dynamic
        /// argument is bound at run time to the string overloads of IsNullOrWhiteSpace and
        /// TryParse, so it is expected to hold a string.
        /// </summary>
        private bool isNumeric(dynamic input)
        {
            int result = 0;
            if (!string.IsNullOrWhiteSpace(input))
            {
                return int.TryParse(input, out result);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a query string that starts with "?" and joins key=value pairs with "&amp;", with
        /// no trailing separator: {a=1, b=2} gives "?a=1&amp;b=2". An empty collection gives just
        /// "?". Keys and values are inserted as given, without URL encoding.
        /// </summary>
        private string toQueryString(NameValueCollection nameValueCollection)
        {
            var queryString = new StringBuilder();
            queryString.Append("?");
            // count holds the 1-based position of the current key and advances only after a key
            // that is not last. With two keys, the first sees count 1 (not 2), appends "&" and
            // moves count to 2; the second sees count equal to Count and appends no separator.
            int count = 1;
            foreach (var key in nameValueCollection.AllKeys)
            {
                if (count == nameValueCollection.Count)
                {
                    queryString.Append(key + "=" + nameValueCollection.Get(key));
                }
                else
                {
                    queryString.Append(key + "=" + nameValueCollection.Get(key) + "&");
                    count += 1;
                }
            }
            return queryString.ToString();
        }

        /// <summary>
        /// Uploads the local file at filePath to bucketName under keyName with TransferUtility,
        /// which blocks until the upload finishes or throws. The client depends on sessionToken:
        /// without one, the key pair is used against a fixed local service URL with path-style
        /// addressing; with one, the three temporary credentials are used against the
        /// ap-northeast-1 region.
        /// </summary>
        private static void uploadS3(string accessKey, string secretKey, string sessionToken, string bucketName, string filePath, string keyName)
        {
            try
            {
                AmazonS3Client s3Client = null;
                // Null and empty tokens are treated alike, so both select the local endpoint.
                if (string.IsNullOrEmpty(sessionToken))
                {
                    AmazonS3Config config = new AmazonS3Config
                    {
                        ServiceURL = "http://localhost:9000",
                        ForcePathStyle = true
                    };
                    s3Client = new AmazonS3Client(accessKey, secretKey, config);
                }
                else
                {
                    s3Client = new AmazonS3Client(accessKey, secretKey, sessionToken, RegionEndpoint.APNortheast1);
                }
                // The stacked using blocks dispose the transfer utility first and then the client,
                // whichever branch created it.
                using (s3Client)
                using (var transferUtility = new TransferUtility(s3Client))
                {
                    //アップロード開始
                    transferUtility.Upload(filePath, bucketName, keyName);
                }
            }
            catch (AmazonS3Exception es3)
            {
                // S3 service errors and any other failure are both logged through loggerService
                // and then rethrown, so the caller still receives the exception.
                loggerService.Exception(es3);
                throw es3;
            }
            catch (Exception e)
            {
                loggerService.Exception(e);
                throw e;
            }
        }
    }
}
