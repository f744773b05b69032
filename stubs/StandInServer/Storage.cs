// Stand-in: a local server on 127.0.0.1 that replaces the three cloud APIs (G-Share, FutureCareNavi, SubKarte),
// the S3 object storage and the version server that the uploader and its updater call. It is not the real service.
// This file: S3 objects (path-style, single and multipart uploads) kept under {data}/s3/, and the version server.
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServer
{
    internal static partial class Program
    {
        static string ObjectPath(string bucketName, string key)
        {
            string[] parts = key.Split('/');
            Need(parts.All(p => p != "" && p != "." && p != ".." && p.IndexOf('\\') < 0), 400, "unsafe object key: " + key);
            return Path.Combine(new[] { dataDir, "s3", bucketName }.Concat(parts).ToArray());
        }

        static void S3(Call c)
        {
            try
            {
                // Only the one configured bucket is answered, and any other gives 404
                // NoSuchBucket, while S3 serves every bucket the caller may reach.
                Need(c.Segments.Length >= 2 && c.Segments[0] == bucket, 404, "NoSuchBucket: only bucket " + bucket + " is held");
                string key = string.Join("/", c.Segments.Skip(1));
                string path = ObjectPath(bucket, key);
                string credential = Regex.Match(c.Header("Authorization") ?? c.Query["X-Amz-Credential"] ?? "", @"Credential=([^/]+)/").Groups[1].Value;
                // Only the access key id is checked against issued keys; the signature and session
                // token are never verified here, while S3 rejects a request with a bad signature.
                Need(Table("s3_credentials")[credential] != null, 403, "InvalidAccessKeyId: key not issued by this server: " + credential);
                string uploadId = c.Query["uploadId"];
                string parts = Path.Combine(dataDir, "s3-multipart", SafeName(uploadId));

                if (c.Method == "PUT" && uploadId == null)
                {
                    byte[] payload = Payload(c);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, payload);
                    Console.WriteLine($"  stored object s3://{bucket}/{key} ({payload.Length} bytes{(payload.Length != c.Body.Length ? ", aws-chunked body decoded" : "")}) at {path}");
                    c.Context.Response.AddHeader("ETag", Md5(payload));
                    c.Send(200, "application/xml", new byte[0]);
                }
                else if (c.Method == "PUT")
                {
                    Need(Directory.Exists(parts), 404, "NoSuchUpload: " + uploadId);
                    byte[] payload = Payload(c);
                    File.WriteAllBytes(Path.Combine(parts, int.Parse(c.Query["partNumber"]).ToString("D5")), payload);
                    Console.WriteLine($"  stored part {c.Query["partNumber"]} of s3://{bucket}/{key} ({payload.Length} bytes)");
                    c.Context.Response.AddHeader("ETag", Md5(payload));
                    c.Send(200, "application/xml", new byte[0]);
                }
                else if (c.Method == "POST" && c.Query["uploads"] != null)
                {
                    uploadId = Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(Path.Combine(dataDir, "s3-multipart", uploadId));
                    Xml(c, 200, "InitiateMultipartUploadResult", "Bucket", bucket, "Key", key, "UploadId", uploadId);
                }
                else if (c.Method == "POST" && uploadId != null)
                {
                    Need(Directory.Exists(parts), 404, "NoSuchUpload: " + uploadId);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var output = File.Create(path))
                    {
                        // Completion ignores the part list in the request body and joins every
                        // stored part; the five-digit part file names make ordinal order equal
                        // part-number order.
                        foreach (string part in Directory.GetFiles(parts).OrderBy(p => p, StringComparer.Ordinal))
                        {
                            byte[] bytes = File.ReadAllBytes(part);
                            output.Write(bytes, 0, bytes.Length);
                        }
                    }
                    Directory.Delete(parts, true);
                    Console.WriteLine($"  stored object s3://{bucket}/{key} ({new FileInfo(path).Length} bytes, multipart) at {path}");
                    // The ETag is the MD5 of the whole object, while S3 builds a multipart ETag
                    // from the parts' MD5s plus a part-count suffix.
                    Xml(c, 200, "CompleteMultipartUploadResult", "Location", $"{c.BaseUrl}/{bucket}/{key}", "Bucket", bucket, "Key", key, "ETag", Md5(File.ReadAllBytes(path)));
                }
                else if (c.Method == "DELETE" && uploadId != null)
                {
                    if (Directory.Exists(parts))
                    {
                        Directory.Delete(parts, true);
                    }
                    c.Send(204, "application/xml", new byte[0]);
                }
                else
                {
                    // GET, HEAD and every other operation answer 501 here, while S3 serves them.
                    Need(false, 501, "NotImplemented: " + c.Method);
                }
            }
            catch (HttpError e)
            {
                string[] codeAndMessage = e.Message.Split(new[] { ": " }, 2, StringSplitOptions.None);
                string code = codeAndMessage.Length == 2 && !codeAndMessage[0].Contains(" ") ? codeAndMessage[0] : "InvalidRequest";
                Xml(c, e.Status, "Error", "Code", code, "Message", e.Message);
            }
        }

        // The request body as stored: an aws-chunked body (streaming signature or trailer) is decoded to the file itself.
        static byte[] Payload(Call c)
        {
            string sha = c.Header("x-amz-content-sha256") ?? "";
            string encoding = c.Header("Content-Encoding") ?? "";
            if (!sha.StartsWith("STREAMING-") && !encoding.Contains("aws-chunked"))
            {
                return c.Body;
            }
            var output = new MemoryStream();
            int pos = 0;
            while (true)
            {
                int end = pos;
                while (end + 1 < c.Body.Length && !(c.Body[end] == '\r' && c.Body[end + 1] == '\n'))
                {
                    end++;
                }
                Need(end + 1 < c.Body.Length, 400, "IncompleteBody: aws-chunked body ends early");
                // Chunk signatures after ';' are dropped unchecked, while S3 verifies each one for
                // a signed streaming upload.
                int size = Convert.ToInt32(Encoding.ASCII.GetString(c.Body, pos, end - pos).Split(';')[0].Trim(), 16);
                pos = end + 2;
                if (size == 0)
                {
                    break;
                }
                Need(pos + size <= c.Body.Length, 400, "IncompleteBody: aws-chunked chunk ends early");
                output.Write(c.Body, pos, size);
                pos += size + 2;
            }
            byte[] payload = output.ToArray();
            string decoded = c.Header("x-amz-decoded-content-length");
            Need(decoded == null || long.Parse(decoded) == payload.Length, 400, "IncompleteBody: decoded length differs from x-amz-decoded-content-length");
            return payload;
        }

        static string Md5(byte[] bytes)
        {
            using (var md5 = MD5.Create())
            {
                return "\"" + BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() + "\"";
            }
        }

        static void Xml(Call c, int status, string root, params string[] fields)
        {
            string space = root == "Error" ? "" : " xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\"";
            var text = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<" + root + space + ">");
            for (int i = 0; i + 1 < fields.Length; i += 2)
            {
                text.Append($"<{fields[i]}>{SecurityElement.Escape(fields[i + 1])}</{fields[i]}>");
            }
            text.Append("</" + root + ">");
            c.Send(status, "application/xml", Encoding.UTF8.GetBytes(text.ToString()));
        }

        // GET: the update zips in the updates folder, newest first; POST: the version report of the updater, kept as sent.
        static void Versions(Call c)
        {
            if (c.Method == "POST")
            {
                string text = Encoding.UTF8.GetString(c.Body);
                JToken sent;
                try
                {
                    sent = ParseObject(text);
                }
                catch (JsonException)
                {
                    sent = text;
                }
                var report = new JObject { ["received_at"] = Now(), ["basic_user"] = BasicUser(c), ["body"] = sent };
                List("version_reports").Add(report);
                Save("version report", report);
                c.Reply(200, Data(report));
                return;
            }
            Need(c.Method == "GET", 405, "GET or POST only");
            var zips = Directory.GetFiles(updatesDir, "*.zip")
                .Select(f => new { Name = Path.GetFileName(f), Match = Regex.Match(Path.GetFileNameWithoutExtension(f), @"\d+(\.\d+){1,3}") })
                .Where(z => z.Match.Success)
                .OrderByDescending(z => new Version(z.Match.Value));
            var data = new JArray(zips.Select(z => new JObject { ["version"] = z.Match.Value, ["url"] = $"{c.BaseUrl}/downloads/{Uri.EscapeDataString(z.Name)}" }));
            c.Reply(200, Data(data));
        }

        static void Download(Call c)
        {
            Need(c.Segments.Length == 2 && (c.Method == "GET" || c.Method == "HEAD"), 404, "no such download");
            string file = Path.Combine(updatesDir, SafeName(c.Segments[1]));
            Need(File.Exists(file), 404, "no such download: " + c.Segments[1]);
            c.Send(200, "application/zip", File.ReadAllBytes(file));
        }
    }
}
