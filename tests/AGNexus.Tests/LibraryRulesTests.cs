/*
 * Checks the library's classification rules. These cover how HttpException maps a failed request
 * to a status, an action and two failure flags, and how asUtilityService recognises file kinds and
 * reads patient ids and sidecar metadata. They also cover how PatientInfomationReader picks a
 * patient CSV and how CsvReader splits lines. The HTTP cases build real WebExceptions from
 * requests to the server at StandIn.Url, so the classification sees the same response objects a
 * live call produces. File cases create their inputs through Lib, or directly under
 * Settings.Default.iExpPath, and then only inspect the results.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using AGCAM40D.Utilities;
using Xunit;
using ZalriTix_Library.Errors;
using ZalriTix_Library.Properties;
using ZalriTix_Library.Services;
using ZalriTix_Library.Utilities;

namespace AGNexus.Tests
{
    [Collection("WorkingFolder")]
    public class LibraryRulesTests
    {
        /// <summary>
        /// Holds the instance returned by asUtilityService.Instance(), which every file-rule test
        /// uses.
        /// </summary>
        static readonly asUtilityService U = asUtilityService.Instance();

        // Real failures from the stand-in server (and from a port where nothing listens).
        static WebException Failure(string kind)
        {
            var client = new WebClient();
            string api = StandIn.Url + "/gshare/api/v2/";
            try
            {
                // Each case sends a request that must be refused. The cases are a bearer token
                // never issued, a signature with an unknown key, a workspace that does not exist,
                // a 503 forced by StandIn.Fail503, and a port with no listener.
                switch (kind)
                {
                    case "unknown token":
                        client.Headers["Authorization"] = "Bearer not-issued";
                        client.DownloadString(api + "workspaces/ws-1/nodes");
                        break;
                    case "unknown S3 key":
                        client.Headers["Authorization"] = "AWS4-HMAC-SHA256 Credential=AKIANOTISSUED/20240101/ap-northeast-1/s3/aws4_request";
                        client.UploadString(StandIn.Url + "/standin-uploads/a.txt", "PUT", "x");
                        break;
                    case "unknown workspace":
                        client.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:pw"));
                        client.DownloadString(api + "workspaces/unknown/nodes");
                        break;
                    case "503":
                        // The using block holds the forced 503 for this single request only.
                        using (StandIn.Fail503()) client.DownloadString(api + "health-check");
                        break;
                    case "no server":
                        client.DownloadString("http://127.0.0.1:1/");
                        break;
                }
            }
            catch (WebException e)
            {
                return e;
            }
            // Reaching this line means the request succeeded, which would make the case
            // meaningless, so the test stops with the case name.
            throw new Exception(kind + " did not fail");
        }

        /// <summary>
        /// Each row gives the expected Status, ErrorAction and the two flags. A refused connection
        /// has no response, so its Status is 0, and it is treated like a 503 as a temporary Pause.
        /// </summary>
        [Theory]
        [InlineData("unknown token", 401, "Logout", true, false)]
        [InlineData("unknown S3 key", 403, "Stop", true, false)]
        [InlineData("unknown workspace", 404, "Error", false, false)]
        [InlineData("503", 503, "Pause", false, true)]
        [InlineData("no server", 0, "Pause", false, true)]
        public void HttpExceptionClassifiesTheFailure(string kind, int status, string action, bool permanent, bool temporary)
        {
            var e = new HttpException(Failure(kind));
            Assert.Equal((status, action, permanent, temporary), (e.Status, e.ErrorAction, e.PermanentFailureOccurred, e.TemporaryFailureOccurred));
        }

        [Fact]
        public void FileTypes()
        {
            using (var lib = new Lib())
            {
                lib.File("123/doc.pdf");
                lib.File("123/img.jpg");
                string pdfXml = lib.File("123/doc.xml", "<Doc/>"), jpgXml = lib.File("123/img.xml", "<Image/>");
                Assert.True(U.isTodayKanCsv("TodayKan.csv"));
                Assert.False(U.isTodayKanCsv("123_1.csv"));
                Assert.True(U.isXml(jpgXml));
                Assert.False(U.isXml(lib.File("123/img.jpg")));
                // isPdf is asked about the sidecar xml. The two sidecars differ only in which file
                // shares their base name: doc.pdf beside doc.xml counts, while img.jpg beside
                // img.xml does not.
                Assert.True(U.isPdf(pdfXml));
                Assert.False(U.isPdf(jpgXml));
                Assert.True(U.isScan(lib.File("123/scan_0001.pdf")));
                Assert.False(U.isScan(lib.File("scan_0001.pdf"))); // not in a patient folder
                // Both files sit in the patient folder, so only the name prefix separates a
                // questionnaire from a scan.
                Assert.True(U.isQuestionnaires(lib.File("123/questionnaire_0001.pdf")));
                Assert.False(U.isQuestionnaires(lib.File("123/scan_0002.pdf")));
                string karte = Path.Combine(lib.W.Root, "ExpKarte_20240102.pdf");
                // The karte file is a minimal PDF body whose Subject holds 456.
                // getPatientIdFromExpKarte returns that value, and an ordinary scan PDF is not
                // taken as an ExpKarte.
                File.WriteAllText(karte, "%PDF-1.4\n1 0 obj\n<< /Title (karte) /Subject (456) >>\nendobj\n");
                Assert.True(U.isExpKartePdf(karte));
                Assert.False(U.isExpKartePdf(lib.File("123/scan_0003.pdf")));
                Assert.Equal("456", U.getPatientIdFromExpKarte(karte));
            }
        }

        [Fact]
        public void PatientIdIsTheFolderDirectlyUnderIExpPath()
        {
            using (var lib = new Lib())
            {
                // The id is the first folder under iExpPath, even for deeper files. A file
                // directly in iExpPath, a folder under a sibling whose name only starts with the
                // same text (Exp + "2"), or a folder outside iExpPath all give null.
                Assert.Equal("123", U.getPatientId(Path.Combine(lib.Exp, "123", "a.xml")));
                Assert.Equal("123", U.getPatientId(Path.Combine(lib.Exp, "123", "sub", "a.xml")));
                Assert.Null(U.getPatientId(Path.Combine(lib.Exp, "todaykan.csv")));
                Assert.Null(U.getPatientId(Path.Combine(lib.Exp + "2", "123", "a.xml")));
                Assert.Null(U.getPatientId(Path.Combine(lib.W.Root, "123", "a.xml")));
            }
        }

        [Fact]
        public void SidecarNamesTheUploadAndCarriesTheMetaData()
        {
            using (var lib = new Lib())
            {
                string ct = lib.File("123/ct.xml", "<Image><SourceZipFile>ct.zip</SourceZipFile><image_date>2024/01/02 03:04:05</image_date><Teeth><Tooth>11</Tooth></Teeth></Image>");
                string emptyZip = lib.File("123/ct2.xml", "<Image><SourceZipFile></SourceZipFile></Image>");
                string movie = lib.File("123/mv.xml", "<Image><SourceMovieFile>mv.mp4</SourceMovieFile></Image>");
                string plain = lib.File("123/img.xml", "<Image><Tooth>12</Tooth></Image>");
                // generateZipPath tells an empty SourceZipFile element (empty string) apart from a
                // missing one (null).
                Assert.Equal(("ct.zip", "", (string)null), (U.generateZipPath(ct), U.generateZipPath(emptyZip), U.generateZipPath(plain)));
                Assert.Equal((true, false), (U.isCtImageType(ct), U.isCtImageType(plain)));
                Assert.Equal((true, false), (U.isMovie(movie), U.isMovie(plain)));
                Assert.Equal(("mv.mp4", (string)null), (U.generateMoviePath(movie), U.generateMoviePath(plain)));
                var meta = U.getMetaData(ct);
                // Tooth is found even though it is nested inside Teeth.
                Assert.Equal(("2024/01/02 03:04:05", "11"), (meta["image_date"], meta["Tooth"]));
                // Without image_date, the file's last write time is used, formatted as yyyy/MM/dd
                // HH:mm:ss.
                Assert.Equal(File.GetLastWriteTime(plain).ToString("yyyy/MM/dd HH:mm:ss"), U.getMetaData(plain)["image_date"]);
            }
        }

        // Written at the very path the reader builds (iExpPath\id\id_n.csv), so it is found with or without MONO_IOMAP.
        static void PatientCsv(string id, int n, string line)
        {
            Directory.CreateDirectory(Path.Combine(Settings.Default.iExpPath, id));
            // Code page 932 is the Shift JIS encoding the reader test names, and each line ends in
            // CRLF.
            File.WriteAllText(Settings.Default.iExpPath + "\\" + id + "\\" + id + "_" + n + ".csv", line + "\r\n", Encoding.GetEncoding(932));
        }

        [Fact]
        public void PatientCsvIsReadFromItsHighestSuffixInShiftJis()
        {
            using (new Lib())
            {
                // Suffixes 3 and 12 make numeric order (12 is highest) differ from string order
                // ("3" sorts after "12"). The reader must therefore return the K12 row.
                PatientCsv("123", 3, "123,1,K3,ﾔﾏﾀﾞ ﾀﾛｳ,山田 太郎,19850423,男");
                // The second file also quotes every field, which checks that quotes are removed
                // before the fields are parsed.
                PatientCsv("123", 12, "\"123\",\"1\",\"K12\",\"ﾔﾏﾀﾞ ﾊﾅｺ\",\"山田 花子\",\"19900105\",\"女\"");
                var reader = PatientInfomationReader.Instance();
                reader.LoadFromCsv("123");
                var p = reader.PatientObj;
                // BirthDay comes from the yyyyMMdd field, so 19900105 becomes 5 January 1990.
                Assert.Equal(("123", "K12", "山田 花子", "女", new DateTime(1990, 1, 5)), (p.Code, p.KaruteCode, p.KanjiName, p.Gender, p.BirthDay));
                // No file exists for 999, so LoadFromCsv throws PatientCsvExeption instead of
                // returning an empty patient.
                Assert.Throws<PatientCsvExeption>(() => reader.LoadFromCsv("999"));
            }
        }

        [Fact]
        public void CsvReaderSplitsEachLineAndDropsQuotes()
        {
            using (var lib = new Lib())
            {
                string csv = lib.File("todaykan.csv", "\"123\",\"山田 太郎\",20240102\r\n456,鈴木,\r\n");
                // Quotes around a field are removed while the inner space stays. A trailing comma
                // yields an empty last field rather than dropping it.
                Assert.Equal(new[] { new[] { "123", "山田 太郎", "20240102" }, new[] { "456", "鈴木", "" } }, new CsvReader(csv).getResult());
            }
        }
    }
}
