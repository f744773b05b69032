using System;
using System.Collections.Generic;
using System.IO;

namespace ZalriTix_Library.Utilities
{
    /// <summary>
    ///  簡易的なCSV 読み込みクラス。
    /// </summary>
    public class CsvReader
    {
        private readonly List<string[]> result;
        /// <summary>
        ///  Constructor.
        /// </summary>
        /// <param name="path"> 対象csvファイルのフルパス</param>
        public CsvReader(string path)
        {
            List<string[]> resultSrc = new List<string[]>();

            // Uses the reader's default encoding, UTF-8 with BOM detection, unlike the code page
            // 932 used for patient CSVs.
            StreamReader sr = new StreamReader(path);

            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine();
                // Every quote is stripped before splitting, so quoted commas still split the
                // field.
                resultSrc.Add(line.Replace("\"", "").Split(','));
            }

            //ファイルを閉じる
            sr.Close();
            result = resultSrc;
        }

        /// <summary>
        ///  getter method. returns read csv result.
        ///  value split by ','.
        /// </summary>
        /// <returns>  csv結果</returns>
        public List<string[]> getResult()
        {
            return result;
        }
    }
}
