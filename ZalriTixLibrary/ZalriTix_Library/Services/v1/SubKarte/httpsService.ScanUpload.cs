/*
 * Registers a scan with the sub-karte API, uploads the original and thumbnail files to S3 with the
 * credentials and object keys that the registration returns, then patches the scan record with
 * those keys. An HttpException can lead to a patient update and a rerun of the whole sequence,
 * limited by the karteCount field. The thumbnail file on disk is deleted on every exit path.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using ZalriTix_Library.Errors;
using Newtonsoft.Json.Linq;
using System.Collections.Specialized;
using Amazon.S3;
using Amazon.S3.Model;

namespace ZalriTix_Library.Services.v1.SubKarte
{
    public partial class httpsService : IDisposable
    {
        #region SCANEXT-WAI SCAN取込
        /// <summary>
        /// J-MED-I スキャン連携用API
        /// </summary>
        public bool uploadScanFile(string karteNumber, string fileName, string thumbnailFileName, string filePath, string thumbnailFilePath)
        {
            try
            {
                var data = new NameValueCollection()
                {   /// SCANNEXTデータ登録 'name'にはオリジナルファイル名を、'thumbnail_name'にはサムネイル名をセットする
                    { "name", fileName },
                    { "thumbnail_name", thumbnailFileName },
                    { "path", filePath },
                };
                // The response is read dynamically: data.s3_config gives the access key, secret,
                // session token and bucket for both uploads, and data.scan gives the object keys
                // and the public_id used in the PATCH below.
                dynamic res = JObject.Parse(apiPost("/api/" + apiVersion + "/" + Properties.Settings.Default.subKarteOrganizationPublicId + "/patients/" + karteNumber + "/scans", data));
                ///S3 オリジナルファイルコピー
                uploadS3((string)res.data.s3_config.access_key_id.ToString(), (string)res.data.s3_config.secret_access_key.ToString(), (string)res.data.s3_config.session_token.ToString(), (string)res.data.s3_config.bucket.ToString(), filePath, (string)res.data.scan.s3_object_key.ToString());

                /// S3 サムネイルファイルコピー
                uploadS3((string)res.data.s3_config.access_key_id.ToString(), (string)res.data.s3_config.secret_access_key.ToString(), (string)res.data.s3_config.session_token.ToString(), (string)res.data.s3_config.bucket.ToString(), thumbnailFilePath, (string)res.data.scan.thumbnail_s3_object_key.ToString());

                // The patch is built only after both uploadS3 calls have returned, reporting the
                // object keys back to the scan record.
                var patch = new NameValueCollection();
                patch.Add("s3_object_key", res.data.scan.s3_object_key.ToString());
                patch.Add("thumbnail_s3_object_key", res.data.scan.thumbnail_s3_object_key.ToString());
                // DateTime.Now.ToString() gives local time in the current culture's format.
                patch.Add("last_updated_at", System.DateTime.Now.ToString());

                // The scan's public_id from the POST response picks the record that the PATCH
                // updates.
                string apiUrn = string.Format("/api/{0}/{1}/patients/{2}/scans/{3}/file", new object[] { apiVersion, Properties.Settings.Default.subKarteOrganizationPublicId, karteNumber, res.data.scan.public_id });
                apiPatch(apiUrn, patch);

                return true;
            }
            catch (HttpException e)
            {
                // karteCount is a field that is not reset here, so it counts across calls:
                // failures at counts 1 and 2 retry, and the third logs and rethrows.
                karteCount++;
                if (karteCount < 3 &&
                   updatePatient(Properties.Settings.Default.subKarteOrganizationPublicId, karteNumber))
                {
                    // The nested call's result is not used; if it throws, that exception leaves
                    // this catch block instead of true being returned.
                    uploadScanFile(karteNumber, fileName, thumbnailFileName, filePath, thumbnailFilePath);
                    return true;
                }
                loggerService.Exception(e);
                loggerService.Exception(null, null, "☆【e-Record】uploadScanFileメソッドのHttpExceptionでエラーが発生。");
                throw e;
            }
            catch (WebException ex)
            {
                // WebException is logged and rethrown with no retry.
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【e-Record】uploadScanFileメソッドのWebExceptionでエラーが発生。");
                throw ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex);
                loggerService.Exception(null, null, "☆【e-Record】uploadScanFileメソッドのExceptionでエラーが発生。");
                throw ex;
            }
            finally
            {
                /// サムネイルファイル削除
                if (File.Exists(thumbnailFilePath))
                {
                    // Only the thumbnail is removed; the original file at filePath stays on disk.
                    File.Delete(thumbnailFilePath);
                }
            }
        }
        #endregion
    }
}
