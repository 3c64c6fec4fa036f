/*
 * Starts the Windows Forms application. On the first run of a network-deployed install, it first
 * gives the application's Add/Remove Programs entry an icon, publisher and version.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Deployment.Application;

namespace PelleRio
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Runs before Application.Run, which does not return until the main form closes.
            SetAddRemoveProgramsIcon();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormMain());
        }

        /// <summary>
        /// Searches the current user's Uninstall registry keys for the one whose DisplayName equals
        /// the product name, writes the icon path and details into it, and stops at the first
        /// match. It does nothing outside a first network-deployed run or when the icon file is
        /// missing beside the executable, and any exception is swallowed so startup continues.
        /// </summary>
        static void SetAddRemoveProgramsIcon()
        {
            if (ApplicationDeployment.IsNetworkDeployed &&
                ApplicationDeployment.CurrentDeployment.IsFirstRun)
            {
                try
                {
                    string iconSourcePath = Path.Combine(Application.StartupPath, "PelleRio.ico");

                    if (!File.Exists(iconSourcePath))
                        return;

                    RegistryKey myUninstallKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
                    string[] mySubKeyNames = myUninstallKey.GetSubKeyNames();

                    for (int i = 0; i < mySubKeyNames.Length; i++)
                    {
                        RegistryKey myKey = myUninstallKey.OpenSubKey(mySubKeyNames[i], true);
                        object myValue = myKey.GetValue("DisplayName");

                        if (myValue != null && myValue.ToString() == Application.ProductName)
                        {
                            myKey.SetValue("DisplayIcon", iconSourcePath);
                            myKey.SetValue("Publisher", Application.CompanyName);
                            myKey.SetValue("DisplayVersion", Application.ProductVersion);

                            break;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
