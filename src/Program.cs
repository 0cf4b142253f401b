/*
 * Adds inbound Windows Firewall allow rules for one SQL Server instance service and for the SQL
 * Server Browser service. For each service it reads ImagePath from the registry, extracts the
 * executable path and calls RunNetsh twice, once for UDP and once for TCP. Rules are added in this
 * order: server UDP, server TCP, browser UDP, browser TCP. The first failure shows a message and
 * stops, and any earlier rules stay in place.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Forms;

namespace RegFirewallForSQL
{
    class Program
    {
        /// <summary>
        /// SQL Server とSQL Server Browser のファイアウォール例外登録
        /// </summary>
        static void Main(string[] args)
        {
            // One start-info object is shared by all four netsh calls; FileName and WindowStyle
            // are set once below, and only Arguments changes for each rule.
            ProcessStartInfo si = new ProcessStartInfo();

            RegistryKey rk = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\MSSQL$DBSAPP");
            // If the service key is missing, a message is shown and no rule is attempted.
            if (rk == null)
            {
                MessageBox.Show("SQL Server がインストールされていません。");
                return;
            }
            string keyval = (string)rk.GetValue("ImagePath");
            rk.Close();

            // Copies the quoted executable path: the first quote sets bfind, and the second ends
            // the loop, so trailing arguments are dropped. For "C:\s\sqlservr.exe" -sX, conffile
            // becomes C:\s\sqlservr.exe; a value with no quotes is copied whole.
            bool bfind = false;
            string conffile = "";
            for (int i = 0; i < keyval.Length; i++)
            {
                if (keyval.Substring(i, 1) == "\"")
                {
                    if (bfind == true)
                    {
                        break;
                    }
                    bfind = true;
                }
                else
                {
                    conffile += keyval.Substring(i, 1);
                }
            }

            si.FileName = "netsh";
            si.WindowStyle = ProcessWindowStyle.Hidden;
            // profile=private,public leaves the domain profile out of the rule.
            si.Arguments = "advfirewall firewall add rule name=\"SQL Server\" dir=in program=\"" + conffile + "\" action=allow protocol=UDP profile=private,public localip=any remoteip=any";
            if (!RunNetsh(si))
            {
                return;
            }

            si.Arguments = "advfirewall firewall add rule name=\"SQL Server\" dir=in program=\"" + conffile + "\" action=allow protocol=TCP profile=private,public localip=any remoteip=any";
            if (!RunNetsh(si))
            {
                return;
            }


            // The browser service is checked only after the server rules have been added. If it
            // is missing, the server rules remain in place.
            rk = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\SQLBrowser");
            if (rk == null)
            {
                MessageBox.Show("SQL Server Browser がインストールされていません。");
                return;
            }
            keyval = (string)rk.GetValue("ImagePath");
            rk.Close();

            // Both variables are reset because they still hold the values from the server path.
            bfind = false;
            conffile = "";
            for (int i = 0; i < keyval.Length; i++)
            {
                if (keyval.Substring(i, 1) == "\"")
                {
                    if (bfind == true)
                    {
                        break;
                    }
                    bfind = true;
                }
                else
                {
                    conffile += keyval.Substring(i, 1);
                }
            }

            si.Arguments = "advfirewall firewall add rule name=\"SQL Server Browser\" dir=in program=\"" + conffile + "\" action=allow protocol=UDP profile=private,public localip=any remoteip=any";
            if (!RunNetsh(si))
            {
                return;
            }

            si.Arguments = "advfirewall firewall add rule name=\"SQL Server Browser\" dir=in program=\"" + conffile + "\" action=allow protocol=TCP profile=private,public localip=any remoteip=any";
            if (!RunNetsh(si))
            {
                return;
            }

            // Reached only when all four netsh calls exited with code 0.
            MessageBox.Show("SQL Server のファイアウォール例外登録が完了しました。");
        }

        /// <summary>
        /// netsh を実行して終了を待ち、失敗したらそれを知らせる
        /// </summary>
        static bool RunNetsh(ProcessStartInfo si)
        {
            // Waits for netsh to finish so its exit code can decide whether the caller continues;
            // any nonzero code counts as failure.
            Process p = Process.Start(si);
            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                MessageBox.Show("SQL Server のファイアウォール例外登録に失敗しました。");
                return false;
            }
            return true;
        }
    }
}
