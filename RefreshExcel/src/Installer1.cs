/*
 * Adds the folder holding the executing assembly to the machine-wide Path variable on install, and
 * removes it on uninstall or rollback. Each action runs the base installer step first, then reads
 * Path, edits its semicolon-separated entries and writes it back through SystemPaths.
 */
namespace RefreshExcel
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Configuration.Install;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    [System.ComponentModel.RunInstaller(true)]
    public class Installer1 : Installer
    {
        /// <summary>
        /// A one-element array so it can be passed straight to Concat and Except.
        /// </summary>
        static readonly string[] MyPath = new[] { Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) };

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private static IEnumerable<string> SystemPaths
        {
            get { return Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine).Split(';'); }
            set
            {
                // Duplicates and empty segments are dropped, so installing twice leaves one entry,
                // and a trailing ";" adds no blank entry.
                var path = string.Join(";", value.Distinct().Where(s => !string.IsNullOrEmpty(s)).ToArray());
                Environment.SetEnvironmentVariable("Path", path, EnvironmentVariableTarget.Machine);
            }
        }

        /// <summary>
        ///  Required method for Designer support - do not modify 
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        public Installer1()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            SystemPaths = SystemPaths.Concat(MyPath);
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            // Except uses ordinal, case-sensitive comparison, so an entry differing only in letter
            // case stays.
            SystemPaths = SystemPaths.Except(MyPath);
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            SystemPaths = SystemPaths.Except(MyPath);
        }
    }
}
