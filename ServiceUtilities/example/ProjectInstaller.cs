using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ServiceUtilities.Example
{
    /// <summary>
    /// A service's installer using ServiceUtilities: the service starts once it is installed,
    /// restarts after its first two failures and is left stopped after the third.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public readonly ServiceInstaller ServiceInstaller = new ServiceInstaller
        {
            ServiceName = "ExcelRefresher",
            StartType = ServiceStartMode.Automatic
        };

        public ProjectInstaller()
        {
            ServiceInstaller.StartOnInstall();
            ServiceInstaller.SetRecoveryOptions(TimeSpan.FromDays(1), null, null,
                FailureAction.RestartNow, FailureAction.RestartFifteenSeconds, FailureAction.None);

            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(ServiceInstaller);
        }
    }
}
