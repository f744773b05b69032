/*
 * Connects to the sub-karte API and performs its activation step. The constructor reads the base
 * URL and API version from settings and the API key from ProcessManagement.ApiToken. activate
 * posts the credentials to the versioned auth endpoint and parses the JSON reply. It then stores
 * the organization, token and clinic values in application settings, saves them and backs them up
 * to a file.
 */
using System;
using System.Net;
using System.Collections.Specialized;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using System.Net.Security;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using ZalriTix_Library.Errors;
using System.Windows.Forms;
using ZalriTix_Library;
using ZalriTix_Library.Models;

namespace ZalriTix_Library.Services.v1.SubKarte
{
    public partial class httpsService : IDisposable
    {
        /// <summary> ******** 接続先URL ********</summary>
        private readonly string apiUrl;                    //基本接続情報

        /// <summary>
        /// Inserted into every endpoint path shown here, for example
        /// "/api/{apiVersion}/nexus/auth".
        /// </summary>
        private readonly string apiVersion;                //APIバージョン

        /// <summary>
        /// Read once in the constructor, so a later change to ProcessManagement.ApiToken does not
        /// reach an existing instance.
        /// </summary>
        private readonly string apiKey;                    //認証情報

        private readonly dynamic s3configInfo;             //s3接続情報
        private int karteCount;         // カルテインポート総件数
        private int scanCount;          // 受付スキャン画像取込１件あたりの総件数
        private int questionnaireCount; // 問診結果取込件数

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public httpsService()
        {
            // サブカルテの基底URLを保持
            apiUrl = ZalriTix_Library.Properties.Settings1.Default.subKarteApiServer;

            //プロセス管理情報から認証用APIキーを取得
            apiKey = ProcessManagement.ApiToken;

            //設定情報からAPIバージョンを取得
            apiVersion = ZalriTix_Library.Properties.Settings1.Default.subKarteApiVersion;
        }

        /// <summary>
        /// サブカルテ認証処理
        /// </summary>
        /// <param name="requestData">認証情報</param>
        /// <returns></returns>
        public bool activate(NameValueCollection requestData)
        {
            // The post, parse, settings writes and backup share one try block, so true is returned
            // only when every step completes.
            try
            {
                //認証情報を取得するPostメソッドを実行
                string response = apiPost($"/api/{this.apiVersion}/nexus/auth", requestData);
                // Parsed as dynamic, so data.organization and the other members resolve at
                // runtime, and a reply without them throws inside this try block.
                dynamic jsonObj = JObject.Parse(response);

                //認証に成功した場合は認証情報を保存
                Properties.Settings.Default.subKarteOrganizationName = (string)jsonObj.data.organization.name;
                Properties.Settings.Default.subKarteOrganizationPublicId = (string)jsonObj.data.organization.public_id;
                Properties.Settings.Default.subKarteToken = (string)jsonObj.data.token;
                Properties.Settings.Default.subKarteRefreshToken = (string)jsonObj.data.refresh_token;
                Properties.Settings.Default.gPlusOcClinicId = (string)jsonObj.data.g_plus_oc_clinic_id;
                // Save runs after all five values are assigned and before the backup, so the
                // backup follows the saved state.
                Properties.Settings.Default.Save();

                // 外部ファイルへ設定をバックアップ
                settingService.BackupSettingsToFile();

                return true;
            }
            catch (ZalriTix_Library.Errors.HttpException ex)
            {
                // Each handler logs the exception and a message naming the endpoint, then
                // rethrows, so activate never returns false.
                loggerService.Exception(ex);
                loggerService.Exception(message: $"☆【e-Record】activateメソッドのHttpExceptionでエラーが発生。エンドポイント: /api/{this.apiVersion}/nexus/auth");
                throw ex;
            }
            catch (System.Net.WebException ex)
            {
                // The specific handlers come before the general Exception handler, so each failure
                // type gets its own log message.
                loggerService.Exception(ex);
                loggerService.Exception(message: $"☆【e-Record】activateメソッドのWebExceptionでエラーが発生。エンドポイント: /api/{this.apiVersion}/nexus/auth");
                throw ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(message: $"☆【e-Record】activateメソッドのExceptionでエラーが発生。エンドポイント: /api/{this.apiVersion}/nexus/auth");
                throw ex;
            }
        }
    }
}
