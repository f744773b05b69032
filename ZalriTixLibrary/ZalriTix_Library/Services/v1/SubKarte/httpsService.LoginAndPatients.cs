/*
 * Wraps calls to the e-Record HTTP API, each under a path built from apiVersion, and sends
 * requests through the shared apiPost and apiHelthCheck helpers. login refreshes authentication
 * and stores the returned organization name, public id, token and clinic id in application
 * settings. createPatient and updatePatient send patient data, and updateTodayKan sends visit
 * records. Every catch block logs the exception and then a message naming the method and endpoint.
 * login, healthCheck and createPatient rethrow after logging, while updateTodayKan and
 * updatePatient return false instead.
 */
using ZalriTix_Library.Errors;
using ZalriTix_Library.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;

namespace ZalriTix_Library.Services.v1.SubKarte
{
    public partial class httpsService : IDisposable
    {
        /// <summary>
        /// ログインし、組織情報とトークンを設定に保存する。
        /// </summary>
        /// <returns>bool or Exception</returns>
        public bool login()
        {
            try {
                // The response fields are read through dynamic member access on the parsed JSON.
                // Bad JSON, or a body without data.organization, fails at runtime and is handled
                // by the general Exception catch below.
                dynamic resp = JObject.Parse(apiPost($"/api/{apiVersion}/nexus/auth/refresh"));

                // These four assignments change the settings only in memory until Save runs.
                Properties.Settings.Default.subKarteOrganizationName = (string)resp.data.organization.name;
                Properties.Settings.Default.subKarteOrganizationPublicId = (string)resp.data.organization.public_id;
                Properties.Settings.Default.subKarteToken = (string)resp.data.token;
                Properties.Settings.Default.gPlusOcClinicId = (string)resp.data.organization.g_plus_oc_clinic_id;
                // Save runs after all four values are assigned, so they are persisted together,
                // and the file backup runs only after that.
                Properties.Settings.Default.Save();
                settingService.BackupSettingsToFile();
                return true;
            }
            catch (HttpException e)
            {
                loggerService.Exception(e);
                // A second log entry with a null exception records which method and endpoint
                // failed, next to the full exception logged just above.
                loggerService.Exception(null, null, $"☆【e-Record】loginメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/nexus/auth/refresh");
                // After logging, the exception is rethrown, so callers of login must handle
                // failures themselves. The bool result is true only on success.
                throw e;
            }
            catch (WebException e)
            {
                loggerService.Exception(e);
                loggerService.Exception(null, null, $"☆【e-Record】loginメソッドのWebExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/nexus/auth/refresh");
                throw e;
            }
            catch (Exception e)
            {
                // C# requires the general Exception catch to come after HttpException and
                // WebException. Those two get their own messages only to label the failure type.
                loggerService.Exception(e);
                loggerService.Exception(null, null, $"☆【e-Record】loginメソッドのExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/nexus/auth/refresh");
                throw e;
            }
        }

        public object healthCheck()
        {
            try {
                // Whatever apiHelthCheck returns is passed through unchanged. The declared type is
                // object, so callers must know the concrete type.
                return apiHelthCheck($"/api/{apiVersion}/health-check");
            }
            catch (HttpException e)
            {
                loggerService.Exception(e);
                loggerService.Exception(null, null, $"☆【e-Record】healthCheckメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/health-check");
                throw e;
            }
            catch (WebException e)
            {
                loggerService.Exception(e);
                loggerService.Exception(null, null, $"☆【e-Record】healthCheckメソッドのWebExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/health-check");
                throw e;
            }
            catch (Exception e)
            {
                loggerService.Exception(e);
                loggerService.Exception(null, null, $"☆【e-Record】healthCheckメソッドのExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/health-check");
                throw e;
            }
        }

        /// <summary>
        /// 本日の患者来院記録
        /// </summary>
        /// <param name="organizationKey"></param>
        /// <param name="requestData"></param>
        /// <returns>bool</returns>
        public bool updateTodayKan(string organizationKey, Dictionary<string, List<string>> requestData)
        {
            try {
                var uri = $"/api/{apiVersion}/{organizationKey}/patient_visits";
                // The response body is ignored. Success means only that apiPost returned without
                // throwing.
                apiPost(uri, requestData);
                return true;
            }
            catch (HttpException e)
            {
                loggerService.Exception(e);
                loggerService.Exception(null, null, $"☆【e-Record】updateTodayKanメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/{organizationKey}/patient_visits");
                // Unlike login, this method swallows the failure and returns false, so callers
                // must check the result to detect errors.
                return false;
            }
            catch (WebException e)
            {
                loggerService.Exception(e);
                loggerService.Exception(null, null, $"☆【e-Record】updateTodayKanメソッドのWebExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/{organizationKey}/patient_visits");
                return false;
            }
            catch (Exception e)
            {
                loggerService.Exception(e);
                loggerService.Exception(null, null, $"☆【e-Record】updateTodayKanメソッドのExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/{organizationKey}/patient_visits");
                return false;
            }
        }

        /// <summary>
        /// 起動時の患者表示データの作成
        /// </summary>
        /// <param name="organizationKey"></param>
        /// <param name="requestData"></param>
        /// <returns>object or Exception</returns>
        public object createPatient(string organizationKey, NameValueCollection requestData)
        {
            try {
                // The parsed JObject is returned as object. A body that is not a JSON object
                // throws during parsing and is logged and rethrown like an HTTP failure.
                return JObject.Parse(apiPost($"/api/{apiVersion}/organizations/{organizationKey}/ag-patients", requestData));
            }
            catch (HttpException e)
            {
                loggerService.Exception(e);
                loggerService.Exception(null, null, $"☆【e-Record】createPatientメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/organizations/{organizationKey}/ag-patients");
                throw e;
            }
            catch (WebException e)
            {
                loggerService.Exception(e);
                loggerService.Exception(null, null, $"☆【e-Record】createPatientメソッドのWebExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/organizations/{organizationKey}/ag-patients");
                throw e;
            }
            catch (Exception e)
            {
                loggerService.Exception(e);
                loggerService.Exception(null, null, $"☆【e-Record】createPatientメソッドのExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/organizations/{organizationKey}/ag-patients");
                throw e;
            }
        }

        /// <summary>
        /// ヘッダーの患者情報更新
        /// </summary>
        /// <param name="publicId"></param>
        /// <param name="patientNumber"></param>
        /// <returns>bool</returns>
        public bool updatePatient(string publicId, string patientNumber)
        {
            // Building the request (getting the shared reader instance, loading the CSV and
            // reading the patient fields) happens outside the try block. Exceptions from these
            // steps are not logged here and propagate to the caller even though the method returns
            // bool.
            AGCAM40D.Utilities.PatientInfomationReader ptInfo = AGCAM40D.Utilities.PatientInfomationReader.Instance();
            // LoadFromCsv fills PatientObj for the given patientNumber, so it must run before
            // PatientObj is read on the next line.
            ptInfo.LoadFromCsv(patientNumber);

            AGCAM40D.Utilities.Patient ptObj = ptInfo.PatientObj;
            // Field names here are the form keys the patients endpoint receives. birth_date is
            // sent as whatever string BirthDay.ToString() produces.
            NameValueCollection requestData = new NameValueCollection
            {
                { "name", ptObj.KanjiName },
                { "name_kana", ptObj.KanaName },
                { "karte_number", ptObj.Code },
                { "birth_date", ptObj.BirthDay.ToString() },
                { "gender", ptObj.Gender },
            };

            try
            {
                // Unlike createPatient's organizations/.../ag-patients path, this path puts
                // publicId directly after the version.
                apiPost($"/api/{apiVersion}/{publicId}/patients", requestData);
                return true;
            }
            catch (HttpException e)
            {
                loggerService.Exception(e);
                loggerService.Exception(null, null, $"☆【e-Record】updatePatientメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/{publicId}/patients");
                // As in updateTodayKan, every failure type is logged and turned into false rather
                // than rethrown.
                return false;
            }
            catch (WebException e)
            {
                loggerService.Exception(e);
                loggerService.Exception(null, null, $"☆【e-Record】updatePatientメソッドのWebExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/{publicId}/patients");
                return false;
            }
            catch (Exception e)
            {
                loggerService.Exception(e);
                loggerService.Exception(null, null, $"☆【e-Record】updatePatientメソッドのExceptionでエラーが発生。エンドポイント: /api/{apiVersion}/{publicId}/patients");
                return false;
            }
        }
    }
}
