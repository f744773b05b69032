using System;

namespace ZalriTix_Library.Errors
{
    /// <summary>
    /// Any failure of PatientInfomationReader.LoadFromCsv: a missing file, a bad birthday …
    /// </summary>
    public class PatientCsvExeption : Exception
    {
        public PatientCsvExeption(Exception innerException) : base("患者CSVを読み込めません: " + innerException.Message, innerException)
        {
        }
    }
}
