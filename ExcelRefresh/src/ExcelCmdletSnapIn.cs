/*
 * Registers a PowerShell snap-in whose name, vendor and description identify the Excel refresh
 * cmdlets, and RunInstaller lets installutil register it.
 */
using System.Management.Automation;
using System.ComponentModel;

namespace ExcelRefresh
{
    [RunInstaller(true)]
    public class ExcelCmdletSnapIn : PSSnapIn
    {
        public override string Description
        {
            get { return "Commands to Refresh Data-Bound Excel Workbooks"; }
        }

        public override string Name
        {
            get { return "ExcelSnapIn"; }
        }

        public override string Vendor
        {
            get { return "CodePlex"; }
        }
    }
}
