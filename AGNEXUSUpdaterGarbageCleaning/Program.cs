/*
 * Deletes every file directly in one fixed folder whose name ends in one of the listed extensions,
 * and prints each deletion or failure. Subfolders are never searched. A failed deletion of one
 * file is reported and the next file is tried, but an error while listing the folder ends the
 * whole run.
 */
using System;
using System.IO;

namespace AG_NEXUS__Updater_Garbage_Cleaning
{
    class Program
    {
        static void Main(string[] args)
        {
            // 指定したいフォルダを入力
            string targetFolder = @"C:\Nexus";
        
            // 削除対象の拡張子
            string[] extensions = { ".config", ".pdb", ".xml", ".json", ".settings", ".install", ".installed", ".text" };

            // If the folder is missing, nothing is deleted and the program exits after printing
            // the path.
            if (!Directory.Exists(targetFolder))
            {
                Console.WriteLine("指定されたフォルダが存在しません: " + targetFolder);
                return;
            }

            try
            {
                foreach (string ext in extensions)
                {
                    // A three-character extension pattern also matches longer extensions ("*.xml"
                    // catches "a.xmlx"), so only names ending in the extension itself are kept.
                    string[] files = Array.FindAll(Directory.GetFiles(targetFolder, "*" + ext, SearchOption.TopDirectoryOnly), f => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase));

                    foreach (string file in files)
                    {
                        // A locked or read-only file fails here alone, so the remaining files
                        // still get deleted.
                        try
                        {
                            File.Delete(file);
                            Console.WriteLine("削除しました: " + file);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("削除失敗: " + file + " → " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when listing fails, for example if the folder vanishes mid-run, which
                // skips all extensions not yet processed.
                Console.WriteLine("処理中にエラーが発生しました: " + ex.Message);
            }
        }
    }
}
