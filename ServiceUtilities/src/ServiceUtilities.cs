/*
 * Adds installer hooks that start a Windows service and set its failure-recovery actions once
 * installation finishes, calling the service control manager through P/Invoke. Both installer
 * extensions only subscribe to AfterInstall, so their work runs after the service is registered.
 * Recovery setup goes through WithServiceHandle, which opens the manager, locks its database and
 * opens the service, then passes the service handle to SetRecovery. SetRecovery flattens the
 * actions into unmanaged memory and may first enable the shutdown privilege. The structs and enum
 * below mirror the native layouts these calls expect.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Security;
using System.Runtime.InteropServices;
using System.Configuration.Install;

namespace ServiceUtilities
{
    public static class ServiceControllerExtensions
    {
        /// <summary>
        /// Starts the service when AfterInstall fires, allowing it 30 seconds to reach Running; a
        /// slower start makes WaitForStatus throw and the failure escapes from the installer event.
        /// </summary>
        public static void StartOnInstall(this ServiceInstaller installer)
        {
            installer.AfterInstall += delegate(object o, InstallEventArgs e)
            {
                ServiceControllerExtensions.StartService(installer.ServiceName, new TimeSpan(0, 0, 30));
            };
        }

        /// <summary>
        /// Arguments are captured by the delegate and applied only after install, because
        /// OpenService can only find a service that is already registered.
        /// </summary>
        public static void SetRecoveryOptions(this ServiceInstaller installer, TimeSpan resetAfter, string commandToExecuteOnFail, string rebootMessage, params FailureAction[] failureActions)
        {
            installer.AfterInstall += delegate(object o, InstallEventArgs e)
            {
                WithServiceHandle(installer.ServiceName, (handle) =>
                    {
                        SetRecovery(handle, resetAfter, commandToExecuteOnFail, rebootMessage, failureActions);
                    });
            };
        }

        /// <summary>
        /// Start returns before the service is up, so WaitForStatus blocks until Running or throws
        /// a TimeoutException once waitTo has elapsed.
        /// </summary>
        public static void StartService(string serviceName, TimeSpan waitTo)
        {
            using (ServiceController svc = new ServiceController(serviceName))
            {
                svc.Start();
                svc.WaitForStatus(ServiceControllerStatus.Running, waitTo);
                svc.Close();
            }
        }

        /// <summary>
        /// Handles are acquired in the order manager, database lock, service, and released in
        /// reverse by nested finally blocks, so a throw at any step, including inside useHandle,
        /// still frees whatever was already opened. A zero handle counts as failure.
        /// </summary>
        static void WithServiceHandle(string serviceName, Action<IntPtr> useHandle)
        {
            IntPtr scmHndl = Win32.OpenSCManager(null, null, Win32.SC_MANAGER_ALL_ACCESS); // 0xf003f 
            if (scmHndl.ToInt64() <= 0)
                throw new Exception("Failed to Open Service Control Manager");

            try
            {
                IntPtr lockHndl = Win32.LockServiceDatabase(scmHndl);
                if (lockHndl.ToInt64() <= 0)
                    throw new Exception("Failed to Lock Service Database for Write");

                try
                {
                    IntPtr svcHndl = Win32.OpenService(scmHndl, serviceName, Win32.SERVICE_ALL_ACCESS);
                    if (svcHndl.ToInt64() <= 0)
                        throw new Exception("Failed to Open Service ");

                    try
                    {
                        useHandle(svcHndl);
                    }
                    finally
                    {
                        Win32.CloseServiceHandle(svcHndl);
                    }
                }
                finally
                {
                    Win32.UnlockServiceDatabase(lockHndl);
                }
            }
            finally
            {
                Win32.CloseServiceHandle(scmHndl);
            }
        }

        static void SetRecovery(IntPtr svcHndl, TimeSpan resetAfter, string commandToExecuteOnFail, string rebootMessage, params FailureAction[] failureActions)
        {
            // Empty or null input becomes a single None action; one or two actions get one None
            // appended, so [Restart] becomes [Restart, None]; three or more are passed unchanged.
            if (failureActions == null || failureActions.Length == 0)
                failureActions = new FailureAction[] { FailureAction.None };
            else if (failureActions.Length < 3)
                failureActions = failureActions.Concat(new FailureAction[] { FailureAction.None }).ToArray();

            // The service control manager rejects a reboot action unless the caller's token has
            // the shutdown privilege enabled, so it is turned on beforehand.
            if (failureActions.Any(fa => fa.Type == RecoverAction.Reboot))
                GrantShutdownPrivilege();


            int[] blobStructFlat = failureActions.SelectMany(fa => new int[] { (int)fa.Type, fa.Delay }).ToArray();
            IntPtr flatPointer = Marshal.AllocHGlobal(blobStructFlat.Length * 4);
            try
            {
                Marshal.Copy(blobStructFlat, 0, flatPointer, blobStructFlat.Length);

                ServiceFailureActions data = new ServiceFailureActions()
                {
                    dwResetPeriod = resetAfter == TimeSpan.Zero ? -1 : (int)resetAfter.TotalSeconds,
                    cActions = failureActions.Length,
                    lpCommand = commandToExecuteOnFail,
                    lpRebootMsg = rebootMessage,
                    lpsaActions = flatPointer
                };

                // Access denied raises a SecurityException, any other failure a Win32Exception.
                if (!Win32.ChangeServiceFailureActions(svcHndl, Win32.SERVICE_CONFIG_FAILURE_ACTIONS, ref data))
                {
                    // This value is reliable only because this import sets SetLastError = true.
                    int lasterror = Marshal.GetLastWin32Error();
                    if (lasterror == Win32.ERROR_ACCESS_DENIED)
                        throw new SecurityException("Access Denied while setting Failure Actions");
                    throw new Win32Exception(lasterror);
                }
            }
            finally
            {
                // Freed whether or not the call succeeded, and only after ChangeServiceConfig2 has
                // returned, since the struct points into this block.
                Marshal.FreeHGlobal(flatPointer);
            }

        }



        /// <summary>
        /// Enables SeShutdownPrivilege on the current process token; the change lasts for the
        /// process's lifetime, not just this call.
        /// </summary>
        private static void GrantShutdownPrivilege()
        {
            IntPtr tokenHandle = IntPtr.Zero;
            IntPtr currentProcess = Win32.GetCurrentProcess();

            if (!Win32.OpenProcessToken(currentProcess, Win32.TOKEN_ADJUST_PRIVILEGES | Win32.TOKEN_QUERY, ref tokenHandle))
                throw new SecurityException("Failed to grant shutdown privilege");

            try
            {
                long luidValue = 0;
                Win32.LookupPrivilegeValue(null, Win32.SE_SHUTDOWN_NAME, ref luidValue);

                TokenPrivileges newPrivileges = new TokenPrivileges
                {
                    PrivilegeCount = 1,
                    Privileges = 
                    {
                        Attributes = Win32.SE_PRIVILEGE_ENABLED,
                        Luid = luidValue
                    }
                };

                int returnLength = 0;

                // A false return with last error 0 is not treated as failure; the method throws
                // only when the call fails with a nonzero error.
                if (!Win32.AdjustTokenPrivileges(tokenHandle, false, ref newPrivileges, 0, IntPtr.Zero, ref returnLength) && Marshal.GetLastWin32Error() != 0)
                    throw new SecurityException("Failed to grant shutdown privilege");
            }
            finally
            {
                Win32.CloseHandle(tokenHandle);
            }
        }
    }

    /// <summary>
    /// Pack = 1 keeps the layout free of padding: a 4-byte count, then an 8-byte LUID and 4-byte
    /// attributes. This matches a native TOKEN_PRIVILEGES holding exactly one entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TokenPrivileges
    {
        public int PrivilegeCount;
        public LuidAndAttributes Privileges;
        public struct LuidAndAttributes
        {
            public long Luid;
            public int Attributes;
        }
    } 

    /// <summary>
    /// Signatures for the service control manager, token and handle functions used above. String
    /// parameters marshal as ANSI because no CharSet is given.
    /// </summary>
    public static class Win32
    {
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManager")]
        public static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, int dwDesiredAccess);

        public const int SC_MANAGER_ALL_ACCESS = 0xf003f;

        [DllImport("advapi32.dll", EntryPoint = "OpenService")]
        public static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, int dwDesiredAccess);

        public const int SERVICE_ALL_ACCESS = 0xf01ff;

        [DllImport("advapi32.dll", EntryPoint = "LockServiceDatabase")]
        public static extern IntPtr LockServiceDatabase(
            IntPtr hSCManager
            );

        /// <summary>
        /// ChangeServiceConfig2 is imported twice, once for each info struct. The dwInfoLevel
        /// passed must match the struct type, so use SERVICE_CONFIG_FAILURE_ACTIONS here and
        /// SERVICE_CONFIG_DESCRIPTION with ChangeServiceDescription.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", SetLastError = true)]
        public static extern bool ChangeServiceFailureActions(
            IntPtr hService,
            int dwInfoLevel,
            [MarshalAs(UnmanagedType.Struct)] ref ServiceFailureActions lpInfo
            );

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2")]
        public static extern bool ChangeServiceDescription(
            IntPtr hService,
            int dwInfoLevel,
            [MarshalAs(UnmanagedType.Struct)] ref ServiceDescription lpInfo
            );

        public const int SERVICE_CONFIG_DESCRIPTION = 1;
        public const int SERVICE_CONFIG_FAILURE_ACTIONS = 2;
        public const int SERVICE_NO_CHANGE = -1;

        [DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
        public static extern bool CloseServiceHandle(
            IntPtr
            hSCObject
            );

        [DllImport("advapi32.dll", EntryPoint = "UnlockServiceDatabase")]
        public static extern bool UnlockServiceDatabase(
            IntPtr hSCManager
            );

        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        public static extern int GetLastError();

        public const int ERROR_ACCESS_DENIED = 5;


        [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(
            IntPtr TokenHandle,
            bool DisableAllPrivileges,
            [MarshalAs(UnmanagedType.Struct)] ref TokenPrivileges NewState,
            int BufferLength,
            IntPtr PreviousState,
            ref int ReturnLength);

        [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValue")]
        public static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, ref long lpLuid);

        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken")]
        public static extern bool OpenProcessToken(IntPtr ProcessHandle, Int32 DesiredAccess, ref IntPtr TokenHandle);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        public static extern bool CloseHandle(IntPtr hndl);

        public const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        public const int TOKEN_QUERY = 0x00000008;

        public const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        public const int SE_PRIVILEGE_ENABLED = 0x00000002;

    }


    /// <summary>
    /// From http://msdn.microsoft.com/en-us/library/ms685126(VS.85).aspx
    /// </summary>
    public struct ServiceDescription
    {
        public string lpDescription;
    } 

    
    /// <summary>
    /// Values match the native SC_ACTION_TYPE codes, because SetRecovery writes them out as plain
    /// ints.
    /// </summary>
    public enum RecoverAction
    {
        None = 0,
        Restart = 1,
        Reboot = 2,
        RunCommand = 3
    }
    
    /// <summary>
    /// Field order follows the native SERVICE_FAILURE_ACTIONS struct, and the default sequential
    /// layout keeps it. The two strings are marshalled as pointers for the duration of the call.
    /// </summary>
    public struct ServiceFailureActions
    {
        /// <summary>
        /// Seconds without a failure before the failure count resets; SetRecovery passes -1 for
        /// never.
        /// </summary>
        public int dwResetPeriod;
        public string lpRebootMsg;
        public string lpCommand;
        /// <summary>
        /// Number of type/delay pairs at lpsaActions, which must equal the length of the flattened
        /// array divided by two.
        /// </summary>
        public int cActions;
        /// <summary>
        /// Holds the address of the unmanaged action array built in SetRecovery.
        /// </summary>
        public IntPtr lpsaActions;
    }

}
