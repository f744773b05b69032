/*
 * Uploads a local file to an S3 bucket in the Asia Pacific (Tokyo) region, logging any failure
 * against the file path before passing it on to the caller.
 */
using Amazon.S3.Transfer;

using ZalriTix_Library.Services;

using Amazon.S3;
using Amazon.S3.Model;
using ZalriTix_Library.Models;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalriTix_Queue_Service.Services
{
    public partial class zalriTixFsService
    {
        private static void s3Upload(string accessKey,string secretKey,string bucketName,string filePath, string keyName)
        {
            try
            {
                // A new client and transfer utility are built for each call and disposed once it
                // ends, so nothing is shared between uploads.
                using (var client = new AmazonS3Client(accessKey, secretKey, Amazon.RegionEndpoint.APNortheast1))
                using (var utility = new TransferUtility(client))
                {
                    // Blocks until the transfer finishes, storing the file under keyName as the
                    // object key.
                    utility.Upload(filePath, bucketName, keyName);
                }
            }
            catch (AmazonS3Exception ex)
            {
                // The failure is logged with the file path and then thrown again, so the caller
                // still sees it.
                loggerService.Exception(ex,filePath);
                throw ex;
            }
            catch (Exception ex)
            {
                loggerService.Exception(ex, filePath);
                throw ex;
            }
        }

        public zalriTixFsService()
        {

        }
    }
}
