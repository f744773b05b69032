using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ZalriTix_Library.Services
{
    /// <summary>
    /// File rules of the upload modules.
    /// Patients live in folders named by their id under Settings.iExpPath; a file's patient id is
    /// the name of that folder. todaykan.csv (today's patient list) has none.
    /// The imaging program writes, for each image, a sidecar .xml beside its .jpg twin (the image,
    /// and the thumbnail of every kind), a .pdf twin for documents, and the tag SourceZipFile (CT
    /// zip) or SourceMovieFile (movie) naming the file to upload; the sidecar's leaf elements are
    /// the meta data.
    /// e-Record files are PDFs: scan*.pdf and questionnaire*.pdf in a patient folder, and exported
    /// charts ExpKarte*.pdf anywhere, whose patient id is the Subject of the PDF's document info.
    /// </summary>
    public class asUtilityService
    {
        private static readonly asUtilityService instance = new asUtilityService();

        public static asUtilityService Instance()
        {
            return instance;
        }

        public bool isTodayKanCsv(string fileName)
        {
            return Path.GetFileName(fileName).ToLower() == "todaykan.csv";
        }

        public bool isXml(string path)
        {
            return hasExtension(path, ".xml");
        }

        public bool isPdf(string xmlPath)
        {
            return isXml(xmlPath) && File.Exists(Path.ChangeExtension(xmlPath, ".pdf"));
        }

        public bool isMovie(string xmlPath)
        {
            return readTag(xmlPath, "SourceMovieFile") != null;
        }

        public bool isCtImageType(string xmlPath)
        {
            return readTag(xmlPath, "SourceZipFile") != null;
        }

        public bool isScan(string path)
        {
            return isPatientPdf(path, "scan");
        }

        public bool isQuestionnaires(string path)
        {
            return isPatientPdf(path, "questionnaire");
        }

        public bool isExpKartePdf(string path)
        {
            return hasExtension(path, ".pdf") && Path.GetFileName(path).StartsWith("ExpKarte", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The patient folder's name, or null when the file is not inside one under iExpPath.
        /// </summary>
        public string getPatientId(string path)
        {
            string root = Properties.Settings.Default.iExpPath.TrimEnd('\\', '/');
            if (root == "" || path == null)
            {
                return null;
            }
            string full = Path.GetFullPath(path);
            root = Path.GetFullPath(root);
            if (!full.StartsWith(root + "\\") && !full.StartsWith(root + "/"))
            {
                return null;
            }
            string[] parts = full.Substring(root.Length + 1).Split('\\', '/');
            return parts.Length > 1 && parts[0] != "" ? parts[0] : null;
        }

        public string getPatientIdFromExpKarte(string path)
        {
            string pdf = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(path));
            Match match = Regex.Match(pdf, @"/Subject\s*\(([^)]+)\)");
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// The sidecar's leaf elements by name; image_date falls back to the file's time.
        /// </summary>
        public Dictionary<string, string> getMetaData(string xmlPath)
        {
            var metaData = new Dictionary<string, string>();
            foreach (XElement element in XDocument.Load(xmlPath).Descendants().Where(element => !element.HasElements))
            {
                if (!metaData.ContainsKey(element.Name.LocalName))
                {
                    metaData.Add(element.Name.LocalName, element.Value);
                }
            }
            if (!metaData.ContainsKey("image_date"))
            {
                metaData.Add("image_date", File.GetLastWriteTime(xmlPath).ToString("yyyy/MM/dd HH:mm:ss"));
            }
            return metaData;
        }

        /// <summary>
        /// null when the sidecar has no SourceZipFile tag, "" when the tag is empty.
        /// </summary>
        public string generateZipPath(string xmlPath)
        {
            return readTag(xmlPath, "SourceZipFile");
        }

        /// <summary>
        /// The movie to upload, or null when the sidecar names none.
        /// </summary>
        public string generateMoviePath(string xmlPath)
        {
            string moviePath = readTag(xmlPath, "SourceMovieFile");
            return string.IsNullOrEmpty(moviePath) ? null : moviePath;
        }

        public FileInfo getThumbnailFile(string directory, string fileName)
        {
            return new FileInfo(Path.Combine(directory, fileName));
        }

        private bool hasExtension(string path, string extension)
        {
            return string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase);
        }

        private bool isPatientPdf(string path, string prefix)
        {
            return hasExtension(path, ".pdf") && Path.GetFileName(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && getPatientId(path) != null;
        }

        private string readTag(string xmlPath, string tag)
        {
            return isXml(xmlPath) ? XDocument.Load(xmlPath).Descendants(tag).FirstOrDefault()?.Value.Trim() : null;
        }
    }
}
