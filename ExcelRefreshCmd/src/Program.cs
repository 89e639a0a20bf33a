/*
 * Runs a console program that shares one queue between a folder scanner and a refresh engine and
 * keeps both alive until a key is pressed. Main registers an app-wide unhandled-exception handler
 * before starting the work, then TestNewExcelEngine builds both objects around the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using ExcelRefresh.Excel;

namespace ExcelRefreshCmd
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("Excel Refresher (Command-Line Version) Started.");
            Console.WriteLine();

            //Attach an event handler, the final safety net
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            //Run the Excel Refresh engine.
            TestNewExcelEngine();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
        }

        private static void TestNewExcelEngine()
        {
            // This single instance goes to both constructors, so the scanner and the engine work
            // on the same queue.
            var filesToRefresh = new ConcurrentQueue<FileToRefresh>();

            try
            {
                using (new FileScavenger(Settings.FoldersToScan, filesToRefresh))
                using (
                    new ExcelRefreshEngine(Settings.MaxThreads, Settings.RefreshTimeout, filesToRefresh))
                {
                    Trace.WriteLine("Engine running. Press any key to exit...");
                    // Blocking here keeps both objects alive; after a key press the engine is
                    // disposed first, then the scanner.
                    Console.ReadKey();
                }
            }
            catch (ThreadAbortException ex)
            {
                // Cancels the automatic rethrow at the end of this catch, so the method returns
                // normally.
                Thread.ResetAbort();
                Console.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Waits for a key so the error message stays visible before the program exits.
                Console.ReadKey();
            }
        }
    }
}
