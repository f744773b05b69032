/*
 * Reads one patient's record from a Shift_JIS CSV file in that patient's folder under the
 * configured iExpPath and keeps it as a shared Patient object. PatientInfomationReader is a lazily
 * created singleton. Each LoadFromCsv call replaces PatientObj with a new Patient filled from the
 * first line of the highest-numbered CSV file present. Columns are mapped by position and empty
 * columns are skipped. The birthday goes through ConvertToStandardDatetimeString before exact
 * parsing, and any failure during lookup, reading or parsing is rethrown wrapped in
 * PatientCsvExeption.
 */
using ZalriTix_Library.Errors;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AGCAM40D.Utilities
{
    /// <summary>
    /// Supported Gender String
    /// </summary>
    public class PatientInfomationReader
    {
        public static readonly string strMale = "男";
        public static readonly string strFemale = "女";
        /// <summary>
        /// Format produced by ConvertToStandardDatetimeString and expected by ParseExact in
        /// LoadFromCsv.
        /// </summary>
        public static readonly string ddMMyyyy = "dd/MM/yyyy";
        private static PatientInfomationReader _instance;
        private Patient _patientObj;
        /// <summary>
        /// Creates the reader on the first call; nothing is loaded until LoadFromCsv runs.
        /// </summary>
        public static PatientInfomationReader Instance()
        {
            if (_instance == null)
            {
                _instance = new PatientInfomationReader();
            }

            return _instance;
        }

        public Patient PatientObj
        {
            get
            {
                // Gives an empty Patient, with BirthDay set to today, when nothing has been loaded
                // yet.
                if (_patientObj == null)
                {
                    _patientObj = new Patient();
                }

                return _patientObj;
            }
            set
            {
                _patientObj = value;
            }
        }

        /// <summary>
        /// [ INFORMATION]
        ///  0.CODE (Patient Number)
        ///  1.SUBCODE (Insurer Number)
        ///  2.KARUTE_CODE (Karte Number)
        ///  3.KANA_NAME (Kana)
        ///  4.KANJI_NAME (Kanji)
        ///  5.BIRTHDAY (Birthday)
        ///  6.GENDER (Gender)
        ///  7.INSURANCE_BOOK (Health Insurance Card)
        ///  8.SYMBOL (Insurer Card)
        ///  9.NUMBER (Insurer Number)
        ///  10.INSURANCE_NAME (Insurer Name)
        ///  11.IMAGE_CODE (Folder Name For Images)
        ///  12.ETC1 (Etc)
        ///  13.ETC2 (Etc)
        ///  14.ETC3 (Etc)
        ///  15.ETC4 (Etc)
        ///  16.ETC5 (Etc)
        ///  17.ETC6 (Etc)
        ///  18.ETC7 (Etc)
        ///  19.AGE (Etc)
        ///  20.POST_CODE (Postal Code)
        ///  21.AD1 (Address 1)
        ///  22.AD2 (Address 1)
        ///  23.PHONE1 (Phone)
        ///  24.MAIL_ADDRESS (Mail)
        ///  25.LIST_DATA (Receipt Examination)
        /// </summary>
        public string Subcode { get; set; }
        /// <summary>
        /// Holds the patient ID from the latest LoadFromCsv call; it names both the folder and the
        /// CSV file prefix.
        /// </summary>
        public string FolderName { get; set; }
        /// <summary>
        /// Receiving Patient Information From Csv File
        /// </summary>
        public void LoadFromCsv(string _PatientID)
        {
            // The Patient is replaced before reading, so a failed load leaves a fresh, mostly
            // empty Patient rather than the previous patient's data.
            _patientObj = new Patient();
            FolderName = _PatientID;
            try
            {
                string csvFilename = "";
                // Probes numbers 20 down to 1 and stops at the first file that exists, so the
                // highest number wins. Example: with 123_1.csv and 123_3.csv in folder 123,
                // 123_3.csv is read. If none exists, the loop ends on the _1 name and opening that
                // file throws.
                for (int i = 20; i > 0; i--)
                {
                    csvFilename = FolderName + "_" + (i) + ".csv";

                    if (File.Exists(ZalriTix_Library.Properties.Settings.Default.iExpPath + "\\" + FolderName + "\\" + csvFilename))
                    {
                        break;
                    }
                }
                // Import to list.
                string csvFilePath = ZalriTix_Library.Properties.Settings.Default.iExpPath + "\\" + FolderName + "\\" + csvFilename;
                List<string> lines = new List<string>();
                // Code page 932 is Shift_JIS. The whole file is read into memory, although only
                // the first line is mapped below.
                using (StreamReader sr = new StreamReader(System.IO.File.OpenRead(csvFilePath), Encoding.GetEncoding(932)))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        lines.Add(line);
                    }
                }
                if (lines.Count > 0)
                {
                    string[] columns = lines[0].Split(new char[] { ',' });
                    for (int i = 0; i < 26; i++)
                    {
                        // Short lines are accepted: missing trailing columns leave their
                        // properties at the Patient defaults.
                        if (i >= columns.Length)
                        {
                            continue;
                        }

                        // An empty field is skipped, so its property stays null and Prepare or
                        // Address simply gets fewer entries, which shifts later items down.
                        if (string.IsNullOrEmpty(columns[i]))
                        {
                            continue;
                        }

                        string strColumnValue = columns[i];
                        // Remove Quote Character 
                        if (strColumnValue.StartsWith("\""))
                        {
                            strColumnValue = strColumnValue.Replace("\"", string.Empty);
                        }
                        switch (i)
                        {
                            case 0:
                                // The column content is ignored. Code takes the folder name, and
                                // only when column 0 is non-empty.
                                _patientObj.Code = FolderName;
                                break;
                            case 1:
                                _patientObj.SubCode = strColumnValue;
                                break;
                            case 2:
                                _patientObj.KaruteCode = strColumnValue;
                                break;
                            case 3:
                                _patientObj.KanaName = strColumnValue;
                                break;
                            case 4:
                                _patientObj.KanjiName = strColumnValue;
                                break;
                            case 5:
                                if (string.IsNullOrEmpty(strColumnValue))
                                {
                                    continue;
                                }
                                // Example: "19850312" becomes "12/03/1985" and parses to 12 March
                                // 1985. A value that is not exactly eight characters converts to
                                // an empty string, so ParseExact throws FormatException and the
                                // whole load fails.
                                _patientObj.BirthDay = DateTime.ParseExact(ConvertToStandardDatetimeString(strColumnValue), ddMMyyyy, CultureInfo.InvariantCulture);
                                break;
                            case 6:
                                _patientObj.Gender = strColumnValue;
                                break;
                            case 7:
                                _patientObj.InsuranceBook = strColumnValue;
                                break;
                            case 8:
                                _patientObj.Symbol = strColumnValue;
                                break;
                            case 9:
                                _patientObj.Number = strColumnValue;
                                break;
                            case 10:
                                _patientObj.InsuranceName = strColumnValue;
                                break;
                            case 11:
                                _patientObj.ImageCode = strColumnValue;
                                break;
                            case 12:
                            case 13:
                            case 14:
                            case 15:
                            case 16:
                            case 17:
                            case 18:
                            case 19:
                            case 25:
                                // Columns 12 to 19 and 25 are appended in column order, so the
                                // list holds at most nine entries.
                                _patientObj.Prepare.Add(strColumnValue);
                                break;
                            case 20:
                                _patientObj.PostCode = strColumnValue;
                                break;
                            case 21:
                            case 22:
                                // Columns 21 and 22 become Address entries in order, so an empty
                                // AD1 puts AD2 first.
                                _patientObj.Address.Add(strColumnValue);
                                break;
                            case 23:
                                _patientObj.PhoneNumber = strColumnValue;
                                break;
                            case 24:
                                _patientObj.Mail = strColumnValue;
                                break;
                            default:
                                break;
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Every exception, file-not-found included, surfaces as PatientCsvExeption built
                // from the original exception.
                throw new PatientCsvExeption(e);
            }
        }
        /// <summary>
        /// yyyyMMdd => dd/MM/yyyy
        /// </summary>
        public string ConvertToStandardDatetimeString(string inputStr)
        {
            // Reorders yyyyMMdd by fixed positions without checking for digits; a null or empty
            // input, or any other length, returns an empty string.
            string ret = "";
            if (!string.IsNullOrEmpty(inputStr))
            {
                if (inputStr.Length == 8)
                {
                    ret = inputStr.Substring(6, 2)+ "/" + inputStr.Substring(4, 2)+"/"+ inputStr.Substring(0, 4);
                }
            }
            return ret;
        }
    }
}
