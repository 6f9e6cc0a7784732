using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Obrotro.Euem.Sems.Plugins.Support
{
    [RunInstaller(true)]
    public class WmiPluginInstaller : Installer
    {
        private IContainer components;

        public WmiPluginInstaller()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Closes parentKey before returning the child, so nesting calls releases each intermediate
        /// key and the caller owns only the returned key. Throws if the subkey can neither be
        /// opened nor created.
        /// </summary>
        private static RegistryKey OpenOrCreateKey(RegistryKey parentKey, string name)
        {
            RegistryKey subKey = parentKey.OpenSubKey(name, true);

            if (null == subKey)
            {
                subKey = parentKey.CreateSubKey(name);

                if (null == subKey)
                {
                    throw new System.InvalidOperationException(string.Format("Failed to create subkey '{0}\\{1}'", 
                        parentKey.Name, name));
                }
            }
            parentKey.Close();

            return subKey;
        }

        /// <summary>
        /// Creates SOFTWARE\Obrotro\Euem\Plugins\WmiPlugin under HKLM and records the full path of
        /// this assembly as AssemblyFile. Any exception, including one from base.Install, is
        /// passed on, so installation fails when the key was not written.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            try
            {
                base.Install(stateSaver);

                var key = OpenOrCreateKey(OpenOrCreateKey(OpenOrCreateKey(OpenOrCreateKey(Registry.LocalMachine.OpenSubKey("SOFTWARE", true), "Obrotro"), "Euem"), "Plugins"), "WmiPlugin");

                var asmLoc = new FileInfo(Assembly.GetExecutingAssembly().Location);
                key.SetValue("AssemblyFile", asmLoc.FullName);
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Removes the WmiPlugin key together with its subtree and does nothing if the Plugins key
        /// is absent. The Obrotro, Euem and Plugins keys are left in place.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            var pluginkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Euem\Plugins", true);

            if (pluginkey != null)
            {
                pluginkey.DeleteSubKeyTree("WmiPlugin");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
