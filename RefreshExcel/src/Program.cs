/*
 * Reads a workbook path and optional switches from the command line, then asks
 * ExcelHelpers.RefreshWorkbook to refresh that workbook. Parsing errors print the message and the
 * help text, then end the run without touching the file. Errors during the refresh are printed to
 * both output streams and rethrown. The /S: and /B: paths pass through parseTargetPath, so they
 * may hold format placeholders built from the input file and the current time.
 */
using System;
using System.IO;
using ExcelRefresh.Excel;

namespace RefreshExcel
{
    class Program
    {
        static void Main(string[] args)
        {
            string backupPath = null;
            string savePath = null;
            string fileName = null;

            Console.WriteLine();
            Console.WriteLine("RefreshExcel - Refreshes data in an Excel workbook");
            Console.WriteLine("==================================================");
            Console.WriteLine();
            try
            {
                // The first argument must name an existing file; every argument after it is
                // treated as a switch.
                if (args.Length == 0 || string.IsNullOrEmpty(args[0]))
                {
                    throw new Exception("An Excel input file is required");
                }
                else if (File.Exists(args[0]))
                {
                    fileName = args[0].Replace("\"", "");
                }
                else
                {
                    throw new Exception("File not found: " + args[0]);
                }
                // A repeated /S: or /B: replaces the earlier value, and empty arguments are
                // skipped.
                for (int i = 1; i < args.Length; i++)
                {
                    string option = args[i];
                    if (!string.IsNullOrEmpty(option))
                    {
                        if( option[0] == '/' ){
                            // These prefixes are case-sensitive, unlike the help switches below,
                            // which are matched after ToUpperInvariant.
                            if(option.StartsWith("/S:")){
                                savePath = parseTargetPath( fileName, option.Substring(3));
                                continue;
                            }
                            else if (option.StartsWith("/B:"))
                            {
                                backupPath = parseTargetPath(fileName, option.Substring(3));
                                continue;
                            }
                            else
                            {
                                switch (option.Substring(1).ToUpperInvariant())
                                {
                                    case "H":
                                    case "?":
                                        ShowHelp();
                                        // Continue skips the throw below, so showing help here
                                        // does not stop the refresh that follows.
                                        continue;
                                }
                            }
                        }
                        // Reached by any argument that does not start with a slash or that matches
                        // none of the known switches.
                        throw new Exception("Command not recognized: " + option);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine();
                ShowHelp();
                return;
            }

            Console.WriteLine("Refreshing {0}", fileName);

            try
            {
                // Without /S: the refreshed workbook is saved over the input file; backupPath
                // stays null when /B: is absent.
                ExcelHelpers.RefreshWorkbook(fileName, savePath ?? fileName, backupPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex.Message);
                Console.Error.WriteLine("Error: {0}", ex.Message);
                // Rethrowing lets the process end as failed instead of exiting normally.
                throw;
            }
        }

        /// <summary>
        /// Fills the placeholders {0} folder, {1} name without extension, {2} extension with its
        /// dot, and {3} current time. For C:\Data\Sheet.xlsx, "{0}\{1}_old{2}" becomes
        /// C:\Data\Sheet_old.xlsx.
        /// </summary>
        private static string parseTargetPath(string sourceFile, string targetPath)
        {
            string ext = Path.GetExtension(sourceFile) ?? ".xlsx";
            string fileName = Path.GetFileNameWithoutExtension(sourceFile);
            string dirName = Path.GetDirectoryName(sourceFile);
            // Strips one pair of surrounding quotes, and only when both ends carry one.
            if (targetPath.StartsWith("\"") && targetPath.EndsWith("\""))
                targetPath = targetPath.Substring(1, targetPath.Length - 2);

            // For a file in a drive root the folder is "C:\", so "{0}\{1}" yields a doubled
            // backslash, which the Replace collapses to one.
            return string.Format(targetPath, dirName, fileName, ext,  DateTime.Now).Replace("\\\\","\\");
        }

        private static void ShowHelp()
        {
            Console.WriteLine("Syntax:     RefreshExcel filename.xlsx [options]");
            Console.WriteLine("Options:");
            Console.WriteLine("  /? or /h     : Show help");
            Console.WriteLine("  /S:path      : Save file to path.");
            Console.WriteLine("  /B:path      : Create a backup copy to path.");
            Console.WriteLine();
            Console.WriteLine("Format expressions available for path:");
            Console.WriteLine("  {0}          : Input folder path (exludes filename)");
            Console.WriteLine("  {1}          : Input file name (without extension)");
            Console.WriteLine("  {2}          : Input file extension");
            Console.WriteLine("  {3}          : Current Date Time.");
            Console.WriteLine();
            Console.WriteLine(" Usage Examples:");
            Console.WriteLine();
            Console.WriteLine("Open, refresh and save Sheet.xlsx:");
            Console.WriteLine("       RefreshExcel \"C:\\Sheet.xksx\"");
            Console.WriteLine();
            Console.WriteLine("Refresh Sheet.xlsx and save to another folder:");
            Console.WriteLine("       RefreshExcel \"C:\\Sheet.xksx\" /S:\"C:\\Refreshed\\Sheet.xlsx\"");
            Console.WriteLine();
            Console.WriteLine("Refresh Sheet.xlsx and save to a Sheet20131201.xlsx  (if today were 2013-12-01)  :");
            Console.WriteLine("       RefreshExcel \"C:\\Sheet.xksx\" /S:\"C:\\Sheet{3:yyyyMMdd}.xlsx\"");
            Console.WriteLine();
            Console.WriteLine("Refresh Sheet.xlsx and save an archive to a C:\\Sheet\\Archive 20131201.xlsx  (if today were 2013-12-01)  :");
            Console.WriteLine("       RefreshExcel \"C:\\Sheet.xksx\" /B:\"{0}\\{1}\\Archive{3:yyyyMMdd}.xlsx\"");
        }
    }
}
