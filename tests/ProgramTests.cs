/*
 * Tests the command-line program and the installers from outside. RefreshExcel starts
 * RefreshExcel.exe under mono in a chosen working folder and returns its standard output and exit
 * code. The tests check refreshed files, usage messages and exit codes, a registry entry written
 * by the PowerShell snap-in installer, and how the service installer behaves after install.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ServiceUtilities.Example;
using Xunit;

namespace ExcelRefresh.Tests
{
	public class ProgramTests
	{
		static string RefreshExcel(string folder, string arguments, out int exitCode)
		{
			var program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RefreshExcel.exe");
			// The program path is quoted so that a base directory with spaces stays one argument.
			// The arguments are passed through unchanged.
			var start = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments)
			{
				WorkingDirectory = folder,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using (var process = Process.Start(start))
			{
				// Standard output is read to the end before WaitForExit, so the child can't block
				// on a full output pipe.
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				exitCode = process.ExitCode;
				return output;
			}
		}

		[Fact]
		public void RefreshExcel_SavesToSAndCopiesToB()
		{
			var folder = TestWorkbook.NewFolder();
			var path = TestWorkbook.Create(Path.Combine(folder, "Book.xlsx"));
			int exitCode;
			// Going by the expected files, {0} is the folder, {1} the name without extension, {2}
			// the extension and {3} a date. So Book.xlsx is saved as Book.saved.xlsx and archived
			// as Book\Archive<yyyyMMdd>.xlsx.
			RefreshExcel(folder, "\"" + path + "\" \"/S:{0}\\{1}.saved{2}\" \"/B:{0}\\{1}\\Archive{3:yyyyMMdd}.xlsx\"", out exitCode);

			Assert.Equal(0, exitCode);
			Assert.True(TestWorkbook.PivotRefreshed(Path.Combine(folder, "Book.saved.xlsx"), 1) > DateTime.Now.AddMinutes(-1));
			Assert.True(TestWorkbook.PivotRefreshed(Path.Combine(folder, "Book", "Archive" + DateTime.Now.ToString("yyyyMMdd") + ".xlsx"), 1) > DateTime.Now.AddMinutes(-1));
			// The input keeps its 2000 pivot date because the refreshed result went to the /S path
			// instead.
			Assert.Equal(TestWorkbook.LongAgo, TestWorkbook.PivotRefreshed(path, 1));
		}

		/// <summary>
		/// Every case except Broken.xlsx exits 0 and prints the syntax, and /? still prints
		/// "Refreshing Book.xlsx". Broken.xlsx has a dotted catalog name, so its refresh fails with
		/// exit code 1.
		/// </summary>
		[Theory]
		[InlineData("", "An Excel input file is required", 0)]
		[InlineData("Missing.xlsx", "File not found: Missing.xlsx", 0)]
		[InlineData("Book.xlsx /X", "Command not recognized: /X", 0)]
		[InlineData("Book.xlsx /?", "Refreshing Book.xlsx", 0)]
		[InlineData("Broken.xlsx", "Error: ", 1)]
		public void RefreshExcel_ReportsWhatItCantDo(string arguments, string message, int expectedExitCode)
		{
			var folder = TestWorkbook.NewFolder();
			TestWorkbook.Create(Path.Combine(folder, "Book.xlsx"));
			TestWorkbook.Create(Path.Combine(folder, "Broken.xlsx"), model: "Data Source=$Embedded$;Initial Catalog=Sales.Model");
			int exitCode;
			var output = RefreshExcel(folder, arguments, out exitCode);

			Assert.Contains(message, output);
			Assert.Equal(expectedExitCode, exitCode);
			// The syntax text is expected exactly when the exit code is 0.
			Assert.Equal(expectedExitCode == 0, output.Contains("Syntax:"));
		}

		[Fact]
		public void SnapIn_InstallRegistersItWithPowerShell()
		{
			var snapIn = new ExcelCmdletSnapIn();
			snapIn.Install(new Hashtable());
			try
			{
				using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1\PowerShellSnapIns\ExcelSnapIn"))
				{
					Assert.Equal("Commands to Refresh Data-Bound Excel Workbooks", key.GetValue("Description"));
					Assert.Equal(typeof(ExcelCmdletSnapIn).Assembly.Location, key.GetValue("ModuleName"));
				}
			}
			finally
			{
				// Uninstall runs in finally so the registry entry is removed even when an
				// assertion fails.
				snapIn.Uninstall(null);
			}
		}

		[Fact]
		public void ServiceInstaller_StartsTheServiceAfterInstall()
		{
			var installer = new ProjectInstaller();
			// OnAfterInstall is protected, so it is found by reflection and invoked on the service
			// installer. Invoke wraps whatever the method throws in a TargetInvocationException.
			var afterInstall = typeof(Installer).GetMethod("OnAfterInstall", BindingFlags.NonPublic | BindingFlags.Instance);
			// Mono has no service manager, so starting the service is as far as it goes here.
			var error = Assert.Throws<TargetInvocationException>(() => afterInstall.Invoke(installer.ServiceInstaller, new object[] { new Hashtable() }));
			Assert.IsType<NotImplementedException>(error.InnerException);
			// The stack trace ties the NotImplementedException to StartService rather than to an
			// earlier step.
			Assert.Contains("ServiceControllerExtensions.StartService", error.InnerException.StackTrace);
			// SetRecoveryOptions hands the service manager a SERVICE_FAILURE_ACTIONS: five fields of a pointer's size.
			Assert.Equal(5 * IntPtr.Size, Marshal.SizeOf(typeof(ServiceUtilities.ServiceFailureActions)));
		}
	}
}
