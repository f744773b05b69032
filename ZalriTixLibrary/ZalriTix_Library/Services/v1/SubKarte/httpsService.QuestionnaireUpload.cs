/*
 * Uploads a questionnaire answer file and its thumbnail for one patient. It first registers the
 * files with the API by POST, and the response supplies S3 credentials, a bucket and object keys.
 * It then sends both files to S3 under those keys and PATCHes the questionnaire record with the
 * keys and an update time. An HTTP error may refresh the patient and retry, limited by a shared
 * counter, while other errors are logged and rethrown.
 */
using ZalriTix_Library.Errors;
using ZalriTix_Library.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Data.SqlClient;
using ZalriTix_Library.Services.v1;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace ZalriTix_Library.Services.v1.SubKarte
{
    public partial class httpsService : IDisposable
    {
        /// <summary>
        /// アンケート回答をアップロード。
        /// 
        /// 引数は連携で問診回答を保存するSubKarteAnserPrintBaseMethodの戻り値から参照する。
        /// ・fileName
        /// ・thumbnailFileName
        /// ・filePath
        /// ・thumbnailFilePath
        /// </summary>
        public bool uploadQuestionnairesFile(string karteNumber, string fileName, string thumbnailFileName, string filePath, string thumbnailFilePath)
        {
            try
            {
                var requestData = new NameValueCollection
                {
                    { "name", fileName },
                    { "thumbnail_name", thumbnailFileName },
                    { "path", filePath },
                };

                // The response must carry data.s3_config and data.questionnaire, or the dynamic
                // lookups below fail and the error ends in the general Exception catch.
                dynamic result = JObject.Parse(apiPost(
                    "/api/" + apiVersion + "/" + Settings.Default.subKarteOrganizationPublicId + "/patients/" + karteNumber + "/questionnaires",
                    requestData)
                    );

                dynamic s3_config = result.data.s3_config;
                dynamic questionnaire = result.data.questionnaire;

                uploadS3(
                    s3_config.access_key_id.ToString(),
                    s3_config.secret_access_key.ToString(),
                    s3_config.session_token.ToString(),
                    s3_config.bucket.ToString(),
                    filePath,
                    questionnaire.s3_object_key.ToString()
                    );

                // Both uploads reuse the same credentials and bucket; only the local path and
                // object key differ.
                uploadS3(
                    s3_config.access_key_id.ToString(),
                    s3_config.secret_access_key.ToString(),
                    s3_config.session_token.ToString(),
                    s3_config.bucket.ToString(),
                    thumbnailFilePath,
                    questionnaire.thumbnail_s3_object_key.ToString()
                    );

                // This point is reached only if both uploadS3 calls return without throwing, so
                // the record is updated only after both files are sent.
                var patch = new NameValueCollection();
                patch.Add("s3_object_key", questionnaire.s3_object_key.ToString());
                patch.Add("thumbnail_s3_object_key", questionnaire.thumbnail_s3_object_key.ToString());
                // DateTime.Now.ToString() gives local time in the current culture's format.
                patch.Add("last_updated_at", DateTime.Now.ToString());

                string subKarteUrl = string.Format("/api/{0}/{1}/patients/{2}/questionnaires/{3}/file", apiVersion, Settings.Default.subKarteOrganizationPublicId, karteNumber, questionnaire.public_id);
                apiPatch(subKarteUrl, patch);

                return true;
            }
            catch (HttpException ex)
            {
                // Starting from 0, the first and second failures raise the counter to 1 and 2 and
                // retry, and the third rethrows. It is a field not reset in this method, so
                // earlier calls use up the same budget.
                questionnaireCount++; //リトライ回数指定用　Secretが切り替わっていないかもしれないため保険としてリトライ回数指定
                if (questionnaireCount < 3 && updatePatient(Settings.Default.subKarteOrganizationPublicId, karteNumber) == true)
                {
                    // The nested call's result is ignored; true is returned once it comes back
                    // without throwing, and any exception it throws passes on to the caller.
                    uploadQuestionnairesFile(karteNumber, fileName, thumbnailFileName, filePath, thumbnailFilePath);
                    return true;
                }

                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【e-Record】uploadQuestionnairesFileメソッドのHttpExceptionでエラーが発生。");

                throw ex;
            }
            catch (WebException ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【e-Record】uploadQuestionnairesFileメソッドのWebExceptionでエラーが発生。");

                throw ex;
            }
            catch(Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【e-Record】uploadQuestionnairesFileメソッドのExceptionでエラーが発生。");

                throw ex;
            }
            finally
            {
                // Runs on success and failure alike. The existence check matters because a nested
                // retry's finally may already have deleted the thumbnail. The main file at
                // filePath is left in place.
                if (File.Exists(thumbnailFilePath))
                {
                    File.Delete(thumbnailFilePath);
                }
            }
        }
    }
}
