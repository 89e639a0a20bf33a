// Stand-in for Windows PowerShell's System.Management.Automation, which is not on these machines
// (the served reference assemblies don't run on Mono): the snap-in installer only. Install
// registers the snap-in where Windows PowerShell looks for it; Uninstall removes it.
using System.Collections;
using System.Configuration.Install;
using System.IO;
using Microsoft.Win32;

namespace System.Management.Automation
{
	public abstract class PSSnapIn : Installer
	{
		public abstract string Name { get; }

		public abstract string Description { get; }

		public abstract string Vendor { get; }

		string RegistryKey { get { return @"SOFTWARE\Microsoft\PowerShell\1\PowerShellSnapIns\" + Name; } }

		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);
			var assembly = GetType().Assembly;
			using (var key = Registry.LocalMachine.CreateSubKey(RegistryKey))
			{
				key.SetValue("Description", Description);
				key.SetValue("Vendor", Vendor);
				key.SetValue("AssemblyName", assembly.FullName);
				key.SetValue("ModuleName", assembly.Location);
				key.SetValue("ApplicationBase", Path.GetDirectoryName(assembly.Location));
			}
		}

		public override void Uninstall(IDictionary savedState)
		{
			base.Uninstall(savedState);
			Registry.LocalMachine.DeleteSubKeyTree(RegistryKey, false);
		}
	}
}
