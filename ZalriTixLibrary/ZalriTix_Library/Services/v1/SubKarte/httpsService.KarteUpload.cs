/*
 * Registers a chart file with the SubKarte API, uploads the file and its thumbnail to S3, then
 * reports the stored object keys back to the API. The POST response supplies both the temporary S3
 * credentials with the bucket and the object keys, which feed the two uploads and the closing
 * PATCH. On an HttpException the patient is refreshed with updatePatient and the upload is
 * retried, limited by the shared karteCount field. Other failures are logged and rethrown.
 */
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using ZalriTix_Library.Errors;
using ZalriTix_Library.Services.v1.SubKarte;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace ZalriTix_Library.Services.v1.SubKarte
{
    /// <summary>
    /// SubKarteにカルテファイルをアップロード
    /// </summary>
    public partial class httpsService : IDisposable
    {
        #region uploadKarteFile
        /// <summary>
        /// Either returns true or throws; no path returns false.
        /// </summary>
        public bool uploadKarteFile(string karteNumber, string fileName, string thumbnailFileName, string filePath, string thumbnailFilePath)
        {
            try
            {
                var sendValue = new NameValueCollection { { "name", fileName }, { "thumbnail_name", thumbnailFileName }, { "path", filePath } };
                dynamic response = JObject.Parse(apiPost("/api/" + apiVersion + "/" + Properties.Settings.Default.subKarteOrganizationPublicId + "/patients/" + karteNumber + "/kartes", sendValue));

                // S3にアップロード
                uploadS3(response.s3_config.data.access_key_id.ToString(),
                            response.s3_config.data.secret_access_key.ToString(),
                            response.s3_config.data.session_token.ToString(),
                            response.s3_config.data.bucket.ToString(),
                            filePath,
                            response.karte.data.s3_object_key.ToString());
                // The thumbnail uses the same temporary credentials and bucket, under its own key
                // from the karte data.
                uploadS3(response.s3_config.data.access_key_id.ToString(),
                            response.s3_config.data.secret_access_key.ToString(),
                            response.s3_config.data.session_token.ToString(),
                            response.s3_config.data.bucket.ToString(),
                            thumbnailFilePath,
                            response.karte.data.thumbnail_s3_object_key.ToString());

                // Reports where both objects were stored; last_updated_at is local time formatted
                // by the current culture.
                NameValueCollection data = new NameValueCollection();
                // S3のオブジェクトキー
                data.Add("s3_object_key", response.karte.data.s3_object_key.ToString());
                data.Add("thumbnail_s3_object_key", response.karte.data.thumbnail_s3_object_key.ToString());
                // 最終更新日時
                data.Add("last_updated_at", DateTime.Now.ToString());

                // The PATCH targets the karte created by the POST, identified by its public_id.
                apiPatch(string.Format("/api/{0}/{1}/patients/{2}/kartes/{3}/file", apiVersion, Properties.Settings.Default.subKarteOrganizationPublicId, karteNumber, response.karte.data.public_id), data);
                return true;
            }
            catch (HttpException ex)
            {
                // karteCount is a class field, so attempts are counted across calls unless it is
                // reset elsewhere. Example: the 1st and 2nd HttpException (counts 1 and 2) retry
                // if updatePatient returns true; the 3rd (count 3) is logged and rethrown.
                karteCount++;
                if (karteCount < 3 && updatePatient(Properties.Settings.Default.subKarteOrganizationPublicId, karteNumber) == true)
                {
                    // Exceptions from the retried call propagate; once it completes, this call
                    // returns true.
                    uploadKarteFile(karteNumber,fileName,thumbnailFileName,filePath,thumbnailFilePath);
                    return true;
                }
                else
                {
                    // Logs the exception itself, then a marker message naming this method and
                    // catch branch.
                    loggerService.Exception(ex, null);
                    loggerService.Exception(null, null, "☆【e-Record】uploadKarteFileメソッドのHttpExceptionでエラーが発生。");
                    throw ex;
                }
            }
            catch (WebException e)
            {
                loggerService.Exception(e, null);
                loggerService.Exception(null, null, "☆【e-Record】uploadKarteFileメソッドのWebExceptionでエラーが発生。");
                throw e;
            }
            catch (Exception e)
            {
                loggerService.Exception(e, null);
                loggerService.Exception(null, null, "☆【e-Record】uploadKarteFileメソッドのExceptionでエラーが発生。");
                throw e;
            }
            finally
            {
                // Runs after success or failure, so only the thumbnail file is removed; the file
                // at filePath is kept.
                if(File.Exists(thumbnailFilePath) == true)
                {
                    File.Delete(thumbnailFilePath);
                }
            }
        }
        #endregion
    }
}
