/*
 * Starts the database tool only when a SQL Server instance named ASM200 is registered and the
 * reported SQL Server version is 9 or 11. Main first checks the registry, then reads the version
 * and creates a stored procedure through SqlMaintenance. It then opens DBToolForm with that
 * version number. Any other outcome shows the same warning box and ends the program without
 * opening a window.
 */
using System;
using System.Windows.Forms;
using Lorvolin.Bus.Asx.FW.Equipments;
using Lorvolin.Bus.Asx.FW.APLogLib;
using System.ServiceProcess;
using Microsoft.Win32;

namespace DBTool
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // A missing instance exits here with the same message as an unsupported version, so
            // the two cases look alike to the user.
            if (!GetRegSQLServerInstalledInstancesValue())
            {
                MessageBox.Show(
                            DBTool.Properties.Resources.Err1,
                            DBTool.Properties.Resources.Err2,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Exclamation,
                            MessageBoxDefaultButton.Button1,
                            0
                        );
                return;
            }
            // Element 0 of the version result is converted to an int, and only 9 and 11 pass the
            // check below.
            int sqlVersion = Convert.ToInt32(CapabilityInfoManager.Instance.GetSqlServerVersion()[0]);
            if (sqlVersion == 9 || sqlVersion == 11)
            {
                //マイグレーション用ストアドの作成
                SqlMaintenance sqlm = new SqlMaintenance();
                // This runs before any window exists, so an exception thrown here ends the program
                // before the form appears.
                sqlm.CreateSPASDBconv();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new DBToolForm(sqlVersion));
            }
            else
            {
                MessageBox.Show(
                            DBTool.Properties.Resources.Err1,
                            DBTool.Properties.Resources.Err2,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Exclamation,
                            MessageBoxDefaultButton.Button1,
                            0
                        );
            }
        }
        /// <summary>
        /// Returns true only if the InstalledInstances value lists an entry exactly equal to
        /// ASM200, compared case-sensitively with ==. A missing key or value gives false.
        /// </summary>
        private static Boolean GetRegSQLServerInstalledInstancesValue()
        {
            Boolean bRet = false;
            string[] sValue = null;
            string sRegName = string.Empty;

            APLog.Print(
                "TRACE",
                APLog.LogLevel.Information,
                "DBToolForm.GetRegSQLServerInstalledInstancesValue()"
            );

            // Osのbit数判定
            if (Environment.Is64BitOperatingSystem)
            {
                // 64bitの場合
                sRegName = @"Software\Wow6432Node\Microsoft\Microsoft SQL Server";

            }
            else
            {
                // 32bitの場合
                sRegName = @"Software\Microsoft\Microsoft SQL Server";
            }

            // レジストリキーのOpen
            RegistryKey RegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey
                (sRegName);

            // On a 64-bit OS the Wow6432Node path is read, which is the 32-bit registry view.
            if (RegKey != null)
            {
                // InstalledInstancesの値取得
                sValue = (string[])RegKey.GetValue("InstalledInstances");

                if (sValue != null)
                {
                    // sValueの中からASM200を検索する
                    for (int i = 0; i < sValue.Length; i++)
                    {
                        if (sValue[i] == "ASM200")
                        {
                            bRet = true;
                            break;
                        }
                    }
                }

                RegKey.Close();
            }

            return bRet;
        }

    }
}
