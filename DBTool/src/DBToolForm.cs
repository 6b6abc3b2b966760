/*
 * Converts a chosen .bak backup into a SQLite database file at a user-chosen destination, in two
 * background steps. The UI thread checks paths and asks for confirmation in MigrateDB, then starts
 * the load worker. The load worker copies the backup to a temporary file, checks versions and
 * backup kind, and applies it to a SQL Server conversion database. When the load ends with _result
 * 0, its completion handler starts the save worker. The save worker builds a SQLite schema from a
 * script, copies every SQL Server table into it, merges the capability XML and copies the file to
 * the destination. The workers share _result, the _execCancel flag, the temporary paths and both
 * connections, and they split the progress bar 0–70 and 70–100.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using System.IO;

using Lorvolin.Bus.Asx.FW.DBConnectionLib;
using Lorvolin.Bus.Asx.FW.RegistryLib;
using Lorvolin.Bus.Asx.FW.APLogLib;
using Lorvolin.Bus.Asx.FW.Common;
using Lorvolin.Bus.Asx.FW.SVControlLib;
using Lorvolin.Bus.Asx.FW.Equipments;
using System.Data.SqlClient;
using System.Data.Common;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceProcess;
using System.Data.SQLite;

namespace DBTool
{
    public class DBToolForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Describes one column of a SQL Server table as read by GetItems; SaveDoWork sets primary
        /// on at most one column per table.
        /// </summary>
        public struct TableItem
        {
            public string name;
            public string type;
            /// <summary>
            /// Holds max_length from sys.columns, in bytes, which is -1 for the (max) types.
            /// </summary>
            public int size;
            public bool primary;
        };

        /// <summary>
        /// Set by MigrateDB from the backup path so that its extension can be checked.
        /// </summary>
        FileInfo info;
        /// <summary>
        /// Runs LoadDoWork; started from MigrateDB with the backup path as its argument.
        /// </summary>
        private System.ComponentModel.BackgroundWorker _loadBGWorker = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// Runs SaveDoWork; started only by the load completion handler, and only when _result is
        /// 0.
        /// </summary>
        private System.ComponentModel.BackgroundWorker _setBGWorker = new System.ComponentModel.BackgroundWorker();
        /// <summary>
        /// Status code shared by both workers and errMsgDisp: 0 is success, and other values pick a
        /// message there. Execute_Cancel sets -1, which matches no case, so the status label is
        /// cleared.
        /// </summary>
        private int _result = 0;
        /// <summary>
        /// Holds the temporary backup copy path (FilePath), the data file path, the backup kind and
        /// version, and the Result of its own operations.
        /// </summary>
        private SqlMaintenance _sqlMaintenance = new SqlMaintenance();
        /// <summary>
        /// Set by GetDataFilePath from the settings folder so that the data file path can be read.
        /// </summary>
        private RegistryKey _key;
        /// <summary>
        /// Path returned by CapabilityInfoManager.SplitFile; stays null until the split succeeds.
        /// Every cancel path deletes the file, and a successful save deletes it after JoinFile.
        /// </summary>
        private string _capabilityInfoTempXmlPath;

        private string _equipmentLoginId = string.Empty;
        private List<SqlApplyOldDatabaseSetting.RecorderCameraInfo> _getTargetList = new List<SqlApplyOldDatabaseSetting.RecorderCameraInfo>();
        private List<SqlApplyOldDatabaseSetting.RecorderCameraInfo> _otherEquipmentList = new List<SqlApplyOldDatabaseSetting.RecorderCameraInfo>();
        private List<SqlApplyOldDatabaseSetting.RecorderCameraInfo> _otherEquipmentGroupList = new List<SqlApplyOldDatabaseSetting.RecorderCameraInfo>();
        private List<SqlApplyOldDatabaseSetting.RecorderCameraInfo> _otherEquipmentMapList = new List<SqlApplyOldDatabaseSetting.RecorderCameraInfo>();
        private Collection<EquipmentModel> _equipments = new Collection<EquipmentModel>();

        /// <summary>
        /// Final destination taken from txtAfter; written only by the File.Copy at the end of
        /// SaveDoWork.
        /// </summary>
        private string _saveFilePath = "";
        /// <summary>
        /// Work file tempNew.bak, in TEMP or the backup folder, into which the SQLite database is
        /// built before it is copied to _saveFilePath.
        /// </summary>
        private string _saveFileTmpPath = "";
        /// <summary>
        /// Schema script read by CreateSQLiteDB; the relative name is resolved against the
        /// process's current directory.
        /// </summary>
        private string asdbtxt = "T_ASDB.txt";

        /// <summary>
        /// Opened by ConnectionOpen on _saveFileTmpPath; all SQLite inserts of the save phase run
        /// on it inside one transaction.
        /// </summary>
        private SQLiteConnection _SQLiteConn;
        /// <summary>
        /// Opened by SQLServerConnectionOpen at the start of the save phase; every read of source
        /// tables and catalog views uses it.
        /// </summary>
        private SqlConnection _SQLSvrConn;

        /// <summary>
        /// Passed unchanged to ApplyOldDatabase during the load phase.
        /// </summary>
        private int _mVersion = 0;

        /// <summary>
        /// The two copy streams are fields so that the finally block of LoadDoWork and
        /// execLoadForceCancel can dispose them whatever the exit path.
        /// </summary>
        private FileStream inputFileStream;
        private FileStream tempFileStream;
        /// <summary>
        /// Set only by DBToolForm_FormClosing on the UI thread and polled by both workers between
        /// steps; nothing resets it, so one close request ends both phases.
        /// </summary>
        private bool _execCancel;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblState;
        private System.Windows.Forms.Button btnExecute;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.ProgressBar prgBar;
        private System.Windows.Forms.Button btnBefore;
        private System.Windows.Forms.Button btnAfter;
        private System.Windows.Forms.TextBox txtBefore;
        private System.Windows.Forms.TextBox txtAfter;
        private System.Windows.Forms.Label lblBefore;
        private System.Windows.Forms.Label lblAfter;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;

        /// <summary>
        /// Wires both workers to their handlers; mVersion is kept for ApplyOldDatabase.
        /// </summary>
        public DBToolForm(int mVersion)
        {
            InitializeComponent();
            _mVersion = mVersion;

            //読込用
            _loadBGWorker.WorkerSupportsCancellation = true;
            _loadBGWorker.WorkerReportsProgress = true;
            _loadBGWorker.DoWork += new DoWorkEventHandler(loadBGWorker_DoWork);
            _loadBGWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(loadBGWorker_RunWorkerCompleted);
            _loadBGWorker.ProgressChanged += new ProgressChangedEventHandler(loadBGWorker_ProgressChanged);

            //保存用
            _setBGWorker.WorkerSupportsCancellation = true;
            _setBGWorker.WorkerReportsProgress = true;
            _setBGWorker.DoWork += new DoWorkEventHandler(setBGWorker_DoWork);
            _setBGWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(setBGWorker_RunWorkerCompleted);
            _setBGWorker.ProgressChanged += new ProgressChangedEventHandler(setBGWorker_ProgressChanged);

            // Destination and Execute stay disabled until importFileExistsCheck finds an existing
            // source file.
            txtAfter.Enabled = false;
            btnAfter.Enabled = false;
            btnExecute.Enabled = false;
        }

        /// <summary>
        /// SV読込バックグラウンド処理
        /// </summary>
        private void loadBGWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // e.Argument is the backup path that MigrateDB passed to RunWorkerAsync.
            LoadDoWork(e.Argument.ToString());
        }

        /// <summary>
        /// SV読込バックグラウンド処理完了処理
        /// </summary>
        private void loadBGWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A close requested during loading completes here, after the worker stops, whatever
            // code the load ended with.
            if (_execCancel)
            {
                Close();
                return;
            }

            // On a load error only Execute is re-enabled here; the source box and its button keep
            // the state btnExecute_Click gave them.
            if (0 != _result)
            {
                //エラー
                errMsgDisp();
                prgBar.Visible = false;
                btnExecute.Enabled = true;
            }
            else
            {
                //エラーなし
                lblState.Text = Properties.Resources.Msg5;
                // Starting the save from this handler keeps load and save strictly in order;
                // _result is still 0, so the save starts from a success code.
                _setBGWorker.RunWorkerAsync();
            }
        }

        private void loadBGWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Maps load progress into the first 70 of the bar; ReportProgress(40) gives 70 * 40 /
            // 100 = 28.
            prgBar.Value = (70 * e.ProgressPercentage / 100);
        }

        /// <summary>
        /// 保存バックグラウンド処理
        /// </summary>
        private void setBGWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SaveDoWork();
        }

        /// <summary>
        /// 保存バックグラウンド処理完了処理
        /// </summary>
        private void setBGWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // SaveDoWork rethrows its errors, but this handler reads only _result: a failed save
            // has set 13, which shows Err17, and success keeps 0, which shows Msg4.
            errMsgDisp();
            prgBar.Visible = false;
            txtBefore.Enabled = true;
            btnBefore.Enabled = true;

            // Re-enables the destination and Execute controls only if the source file still
            // exists.
            importFileExistsCheck();

            // BackgroundWorker is no longer busy when this handler runs, so the close that follows
            // does not ask the question in DBToolForm_FormClosing again.
            if (_execCancel)
            {
                Close();
            }
        }

        private void setBGWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Maps save progress onto the last 30 of the bar; ReportProgress(85) gives 70 + 30 *
            // 85 / 100 = 70 + 25 = 95.
            prgBar.Value = (70 + 30 * e.ProgressPercentage / 100);
        }

        /// <summary>
        /// エラーメッセージ表示
        /// </summary>
        private void errMsgDisp()
        {
            // Turns _result into status text; codes with no case here, such as -1, 7, 8 or 12,
            // leave the label empty.
            string msg = string.Empty;

            switch (_result)
            {
                //正常終了
                case 0:
                    msg = Properties.Resources.Msg4;
                    break;

                //ファイルコピーエラー
                case 1:
                    msg = Properties.Resources.Err8;
                    break;
                //インポートファイルエラー
                case 2:
                    msg = Properties.Resources.Err9;
                    break;
                //接続エラー
                case 3:
                    msg = Properties.Resources.Err10;
                    break;
                //サービス停止エラー
                case 4:
                    msg = Properties.Resources.Err11;
                    break;
                //サービス開始エラー
                case 5:
                    msg = Properties.Resources.Err12;
                    break;
                //サービス起動状態エラー
                case 6:
                    msg = Properties.Resources.Err13;
                    break;

                //SQLServerバージョンチェックアウト
                case 9:
                    msg = Properties.Resources.Err14;
                    break;
                //データベースバージョンチェックアウト
                case 10:
                    msg = Properties.Resources.Err15;
                    break;

                //変換用SVバージョンチェックアウト
                case 11:
                    msg = Properties.Resources.Err16;
                    break;

                //読込中止
                case 13:
                    msg = Properties.Resources.Err17;
                    break;

                //中止
                case (int)MaintenanceRet.ExceptionError:
                    msg = Properties.Resources.Err18;
                    break;

                default:
                    msg = "";
                    break;
            }
            lblState.Text = msg;
        }

        /// <summary>
        /// 読込準備での中止時処理
        /// </summary>
        private void Execute_Cancel()
        {
            // -1 reaches the default case of errMsgDisp, so a cancelled preparation clears the
            // status label instead of showing a message.
            _result = -1;
            errMsgDisp();
            prgBar.Visible = false;
            txtBefore.Enabled = true;
            btnBefore.Enabled = true;
            // Restores the destination and Execute controls according to whether the source file
            // exists.
            importFileExistsCheck();
        }

        /// <summary>
        /// 取込実行ボタン
        /// </summary>
        private void btnExecute_Click(object sender, EventArgs e)
        {
            // Every input is locked for the whole run; they come back through Execute_Cancel, the
            // completion handlers or importFileExistsCheck.
            prgBar.Value = 0;
            prgBar.Visible = true;
            txtBefore.Enabled = false;
            btnBefore.Enabled = false;
            txtAfter.Enabled = false;
            btnAfter.Enabled = false;
            btnExecute.Enabled = false;
            MigrateDB();
        }

        /// <summary>
        /// 読込中止時共通処理
        /// </summary>
        private void execLoadForceCancel()
        {
            // 一時ファイルを破棄する
            tempFileStream.Dispose();
            // 元ファイルを破棄する
            File.Delete(_sqlMaintenance.FilePath);

            // SVからCapabilityInfo.xmlを取得できた場合
            if (_capabilityInfoTempXmlPath != null)
            {
                // Removes the capability XML split from the backup, if the split got that far.
                CapabilityInfoManager.Instance.DeleteFile(_capabilityInfoTempXmlPath);
            }
        }

        /// <summary>
        /// Waits until nothing else holds the SQLite work file by retrying a shared read open every
        /// 100 ms. After DB_CLOSE_TIMER failed tries it returns without an error, and the caller
        /// goes on either way.
        /// </summary>
        private void dbFileUnHandle()
        {
            try
            {
                // Collects garbage first so that SQLite objects no longer referenced can release
                // their file handles before the first try.
                GC.Collect();

                int cnt = 0;

                FileStream fs = null;
                while (true)
                {
                    try
                    {
                        // A successful open means the file is free; the loop ends and the stream
                        // is closed at once.
                        fs = new FileStream(_saveFileTmpPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        break;
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(100);
                        cnt++;
                        // 1200 failed tries at 100 ms each give up after about 120 seconds.
                        if (cnt >= DB_CLOSE_TIMER) 
                        {
                            return;
                        }
                    }
                }
                fs.Close();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Number of 100 ms retries allowed by dbFileUnHandle.
        /// </summary>
        private const int DB_CLOSE_TIMER  = 1200;
        /// <summary>
        /// DBの移行
        /// </summary>
        private void MigrateDB()
        {
            // Runs on the UI thread. Any failed check or declined question ends in Execute_Cancel,
            // and only a fully checked request starts the load worker.
            string backupFilePath = "";
            backupFilePath = txtBefore.Text;

            _saveFilePath = txtAfter.Text;
            // The work file sits in TEMP or, if that is missing, in the backup folder, as
            // GetTempNewDbPath decides.
            _saveFileTmpPath = GetTempNewDbPath();

            try
            {
                // Probes write access to the temporary output path and to the target. An existing
                // file is opened for writing. Otherwise a file is created and deleted at once.
                foreach (string probePath in new string[] { _saveFileTmpPath, _saveFilePath })
                {
                    if (File.Exists(probePath))
                    {
                        FileStream aFile = new FileStream(probePath, FileMode.Open,
                                        System.IO.FileAccess.Write);
                        aFile.Close();
                    }
                    else
                    {
                        FileStream aFile = new FileStream(probePath, FileMode.CreateNew,
                                        System.IO.FileAccess.Write);
                        aFile.Close();
                        // The created probe file is removed again, so the probe leaves no empty
                        // file behind.
                        File.Delete(probePath);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any error in either probe, such as a missing folder or denied access, shows Err3
                // before anything has been started.
                MessageBox.Show(
                    Properties.Resources.Err3,
                    Properties.Resources.Err4,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1,
                    0);
                Execute_Cancel();
                return;
            }

            // A leftover work file needs confirmation (Conf1) before it is deleted; otherwise
            // Conf3 is asked. Both questions default to Cancel through Button2.
            if (File.Exists(_saveFileTmpPath))
            {
                if (MessageBox.Show(Properties.Resources.Conf1,
                           Properties.Resources.Conf2,
                           MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2,
                           0) != DialogResult.OK)
                {
                    Execute_Cancel();
                    return;
                }
                try
                {
                    // Deleting the old work file makes SaveDoWork's File.Exists check fail, so
                    // CreateSQLiteDB builds a fresh schema.
                    File.Delete(_saveFileTmpPath);
                }
                catch
                {
                    MessageBox.Show(
                        Properties.Resources.Err5,
                        Properties.Resources.Err4,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, 0);
                    Execute_Cancel();
                    return;
                }
            }
            else
            {
                if (MessageBox.Show(Properties.Resources.Conf3,
                           Properties.Resources.Conf2,
                           MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2,
                           0) != DialogResult.OK)
                {
                    Execute_Cancel();
                    return;
                }
            }

            // Equals is ordinal and case-sensitive here, so "data.bak" passes while "data.BAK" is
            // rejected with Err6.
            info = new FileInfo(backupFilePath);
            //拡張子チェック
            if (!info.Extension.Equals(BACKUP_FILE_EXTENSION))
            {
                MessageBox.Show(
                    Properties.Resources.Err6,
                    Properties.Resources.Err7,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, 0);
                Execute_Cancel();
                return;
            }

            // Both paths must be set before the worker starts, because LoadDoWork and
            // execLoadForceCancel read FilePath from the worker thread.
            _sqlMaintenance.DataFilePath = GetDataFilePath();
            _sqlMaintenance.FilePath = GetTempDbPath();

            lblState.Text = Properties.Resources.Msg1;
            _loadBGWorker.RunWorkerAsync(backupFilePath);
        }

        /// <summary>
        /// 読込用バックグラウンド処理
        /// </summary>
        /// <param name="loadFilePath">バックアップファイルパス</param>
        private void LoadDoWork(string loadFilePath)
        {
            // Runs on the worker thread and reports through _result, which the completion handler
            // uses to decide whether the save starts. A stale temp.bak is removed before copying.
            if (File.Exists(_sqlMaintenance.FilePath))
            {
                File.Delete(_sqlMaintenance.FilePath);
            }

            _loadBGWorker.ReportProgress(10);

            try
            {
                // バックアップファイル⇒Temp
                try
                {
                    inputFileStream = new FileStream(loadFilePath, FileMode.Open, FileAccess.Read);
                    tempFileStream = new FileStream(_sqlMaintenance.FilePath, FileMode.Create, FileAccess.ReadWrite);

                    int b = 0;
                    // The copy is byte-by-byte so that cancel is checked after each byte. On
                    // cancel, the finally block closes both streams and deletes the copy.
                    while ((b = inputFileStream.ReadByte()) != -1)
                    {
                        tempFileStream.WriteByte((byte)b);
                        if (_execCancel) { return; }
                    }
                    // Both streams are closed before the split reads the copy; the finally block
                    // only disposes them again.
                    inputFileStream.Close();
                    tempFileStream.Close();

                    _loadBGWorker.ReportProgress(30);

                    // Cancel after the copy has finished: the copy is deleted here, and no split
                    // file exists yet.
                    if (_execCancel)
                    {
                        tempFileStream.Dispose();
                        File.Delete(_sqlMaintenance.FilePath);
                        return;
                    }

                    // バックアップファイルの壊れをチェックする
                    _capabilityInfoTempXmlPath =
                        CapabilityInfoManager.Instance.
                        SplitFile(_sqlMaintenance.FilePath);

                    _loadBGWorker.ReportProgress(40);

                    // A cancel after the split goes through execLoadForceCancel, which also
                    // deletes the split capability XML.
                    if (_execCancel)
                    {
                        execLoadForceCancel();
                        return;
                    }

                    // SQLServerのバージョンチェック
                    _result = CheckSqlServerVersionAgreement();
                    // A nonzero result here is 11 from CheckSqlServerVersionAgreement, which
                    // errMsgDisp shows as Err16.
                    if (_result != 0)
                    {
                        return;
                    }
                }
                catch (System.Exception ex)
                {
                    // Any exception from copy, split or version check is logged and becomes code 1
                    // (Err8).
                    APLog.Print("FileCopyError", APLog.LogLevel.ERROR, ex.ToString());
                    _result = 1;
                    return;
                }

                _loadBGWorker.ReportProgress(50);

                // バージョン取得
                _result = GetVersion();
                // GetVersion passes on _sqlMaintenance.Result, so any nonzero code from it reaches
                // errMsgDisp unchanged.
                if (_result != 0)
                {
                    return;
                }

                // 対応する種別のバックアップのみ取込可能にする
                if (!(_sqlMaintenance.BackupExeDistinction == ConstantManager.LINEUP_ASM200_VALUE
                   || _sqlMaintenance.BackupExeDistinction == ConstantManager.LINEUP_ASM20_VALUE))
                {
                    // Only the two accepted backup kinds go on; any other becomes code 9 (Err14).
                    _result = 9;
                    return;
                }

                // The finally block always calls ChangeCmdShell(CMDSHELL_OFF), even on exits
                // before this line.
                _sqlMaintenance.ChangeCmdShell(CMDSHELL_ON);
                // A failure to switch the shell setting is reported as code 1.
                if (_sqlMaintenance.Result != 0)
                {
                    _result = 1;
                    return;
                }

                _loadBGWorker.ReportProgress(60);

                if (_execCancel)
                {
                    execLoadForceCancel();
                    return;
                }

                // BCP処理
                ApplyOldDatabaseSetting aodb = new ApplyOldDatabaseSetting();
                // NotApply leads on to ImportConvDBData. Codes 1 or 10 end the load. Any other
                // value goes on to the version rewrite, where _result is set back to 0.
                _result = aodb.ApplyOldDatabase(_sqlMaintenance.FilePath,                       // BCPファイルのパス
                                                GetDatabaseFilePath(),                          // AS200が指すDBファイルバス
                                                _sqlMaintenance.BackupExeDistinction,
                                                _sqlMaintenance.BackupDBVersion,
                                                _mVersion);
                
                if (_result == (int)MaintenanceRet.NotApply)
                {
                    // 取り出したmdfデータで、SQLバックアップを行うため、プールをクリアしてデータ参照しているのにロックする
                    SqlConnection.ClearAllPools();

                    // A cancel here returns without execLoadForceCancel; the finally block still
                    // removes the temp copy and, because _execCancel is set, the split XML.
                    if (_execCancel)
                    {
                        return;
                    }

                    // Nativeで吐き出したSQLデータ(mdfで吐き出し)をConverter版SQLデータにConverter特有のISAPI情報を追加しバックアップファイル化する
                    _sqlMaintenance.ImportConvDBData();
                    
                    if (_sqlMaintenance.Result != 0)
                    {
                        // The import's own error code is passed on as _result.
                        _result = _sqlMaintenance.Result;
                        return;
                    }
                   
                }
                else if (_result.Equals(1) || _result.Equals(10)) // エラーの場合は処理を終了する
                {
                    // _SQLSvrConn is only opened by the save phase, so on a first run it is still
                    // null; the null-conditional call skips it then.
                    _SQLSvrConn?.Close();
                    return;
                }

                // 最後にバージョン情報を削除して登録する
                DatabaseMaintenance dbTool = new DatabaseMaintenance();
                // The existing version row is removed before the new one is added. ASM200 backups
                // get "300","50", and the only other accepted kind gets "290","50".
                dbTool.DelVersionInfo();
                if (_sqlMaintenance.BackupExeDistinction == ConstantManager.LINEUP_ASM200_VALUE)
                {
                    dbTool.AddVersionInfo("300", "50");
                }
                else
                {
                    dbTool.AddVersionInfo("290", "50");
                }

                // Reaching here means success, even if ApplyOldDatabase returned a code other than
                // NotApply, 1 or 10.
                _result = 0;

                _loadBGWorker.ReportProgress(100);

            }
            catch
            {
                // Any other exception becomes code 1, and the split XML is deleted with
                // File.Delete instead of through CapabilityInfoManager.
                _result = 1;
                if (_capabilityInfoTempXmlPath != null)
                {
                    File.Delete(_capabilityInfoTempXmlPath);
                }
            }
            finally
            {
                // CmdShellを元に戻す
                _sqlMaintenance.ChangeCmdShell(CMDSHELL_OFF);

                // 読込元ファイルを閉じる
                if (inputFileStream != null)
                {
                    inputFileStream.Dispose();
                }

                // Tempファイルの削除
                if (tempFileStream != null)
                {
                    tempFileStream.Dispose();
                    // The temp copy of the backup is removed on every exit, success included; the
                    // save phase reads from SQL Server, not from this file.
                    File.Delete(_sqlMaintenance.FilePath);
                }

                // 中断の場合、SVのデータをすべて入れた一時キャパファイルを破棄する
                if (_execCancel && _capabilityInfoTempXmlPath != null)
                {
                    // On success the split XML is kept, because SaveDoWork still needs it for
                    // JoinFile.
                    CapabilityInfoManager.Instance.DeleteFile(_capabilityInfoTempXmlPath);
                }
            }
        }

        /// <summary>
        /// Reads the SQLPath value under the SQLServer key of the settings folder; the value is
        /// stored in _sqlMaintenance.DataFilePath.
        /// </summary>
        private string GetDataFilePath()
        {
            APLog.Print("TRACE", APLog.LogLevel.TRACE, "DataBaseMaintenance.GetDataFilePath()");

            _key = RegistryFolder.Instance.GetKey(XML_DATA_KEY_NAME);
            return _key.GetStringValue(DATA_FILE_KEY_NAME);
        }

        /// <summary>
        /// Gives the temp.bak path inside TEMP, or inside the backup folder when TEMP is unset or
        /// missing; with TEMP set to an existing folder D the result is D\temp.bak.
        /// </summary>
        private static string GetTempDbPath()
        {
            // TEMPフォルダを取得する
            string filePath = System.Environment.GetEnvironmentVariable("TEMP");
            // TEMPフォルダがなかった場合はbackupフォルダを対象とする
            if ((null == filePath) || (false == Directory.Exists(filePath)))
            {
                filePath = ConstantManager.GetBackupPath();
            }

            return filePath + "\\" + TEMP_DB_FILE;
        }

        /// <summary>
        /// Same folder choice as GetTempDbPath, so tempNew.bak and temp.bak always sit side by
        /// side.
        /// </summary>
        private static string GetTempNewDbPath()
        {
            // TEMPフォルダを取得する
            string filePath = System.Environment.GetEnvironmentVariable("TEMP");
            // TEMPフォルダがなかった場合はbackupフォルダを対象とする
            if ((null == filePath) || (false == Directory.Exists(filePath)))
            {
                filePath = ConstantManager.GetBackupPath();
            }

            return filePath + "\\" + TEMP_NEW_DB_FILE;
        }

        /// <summary>
        /// 取込先と取込DBのSQLバージョンチェック
        /// </summary>
        /// <returns></returns>
        private int CheckSqlServerVersionAgreement()
        {
            APLog.Print("TRACE", APLog.LogLevel.TRACE, "DataBaseMaintenance.CheckSqlServerVersionAgreement()");

            string[] sqlServerVersion = CapabilityInfoManager.SQLServerVersion;
            string[] sqlServerVersionBackup = CapabilityInfoManager.SQLServerVersionBackup;
            string sqlVersion = null;
            string sqlVersionBackup = null;
            int sqlRtn = 0;

            if ((null != sqlServerVersion) && (null != sqlServerVersionBackup))
            {
                // バージョン情報より主バージョン(第１要素)と従バージョン(第２要素)を比較する
                for (int count = 0; count < 2; count++)
                {
                    if ( (count < sqlServerVersion.Length) && (count < sqlServerVersionBackup.Length) )
                    {
                        sqlVersion += sqlServerVersion[count];
                        sqlVersionBackup += sqlServerVersionBackup[count];
                    }
                }
                if (0 > String.Compare(sqlVersion, sqlVersionBackup))
                {
                    APLog.Print("TRACE", APLog.LogLevel.TRACE, "DataBaseMaintenance.CheckSqlServerVersionAgreement() SQLServerバージョンエラー");
                    APLog.Print("TRACE", APLog.LogLevel.TRACE, "DataBaseMaintenance.CheckSqlServerVersionAgreement() SQLServerバージョン=" + sqlVersion);
                    APLog.Print("TRACE", APLog.LogLevel.TRACE, "DataBaseMaintenance.CheckSqlServerVersionAgreement() SQLServerバージョン(バックアップファイル)=" + sqlVersionBackup);
                    sqlRtn = 11;
                }
            }

            return sqlRtn;
        }


        /// <summary>
        /// バージョン情報取得
        /// </summary>
        private int GetVersion()
        {
            // Runs the version query through DBConnection.ExecTransCommand and returns the Result
            // it leaves in _sqlMaintenance.
            APLog.Print("TRACE", APLog.LogLevel.TRACE, "DataBaseMaintenance.CheckVersionAgreement()");

            DBConnection.ExecTransCommand(_sqlMaintenance.GetVersionExecTrans);
            return _sqlMaintenance.Result;
        }

        //AS200が指すDBのバスを取得する
        private static string GetDatabaseFilePath()
        {
            // 一時環境フォルダを特定する
            string filePath = System.Environment.GetEnvironmentVariable("TEMP");

            // 一時環境フォルダがなかった場合は、backupフォルダを対象とする
            if ((filePath == null) || 
                (Directory.Exists(filePath) == false))
            {
                filePath = ConstantManager.GetBackupPath();
            }

            return filePath;
        }

        /// <summary>
        /// Builds the SQLite file in the work path, copies every table of the conversion database
        /// into it, merges the capability XML and copies the result to the destination. It is
        /// called only after a successful load.
        /// </summary>
        private void SaveDoWork()
        {
            try
            {
                string sqliteFilePath = _saveFileTmpPath;

                // Normally always true, since MigrateDB deleted any old work file after
                // confirmation.
                if (!File.Exists(sqliteFilePath))
                {
                    CreateSQLiteDB();
                }
                _setBGWorker.ReportProgress(5);

                // One SQLite transaction covers all inserts and is committed once after the last
                // table.
                ConnectionOpen(sqliteFilePath);
                SQLiteTransaction tran = _SQLiteConn.BeginTransaction();

                SQLServerConnectionOpen();
                List<String> tables;
                // Table names come from sys.tables of the conversion database; each must exist
                // with matching columns in the SQLite schema, or its copy fails.
                GetAllTables(out tables);

                Dictionary<string, List<TableItem>> listItem = new Dictionary<string, List<TableItem>>();

                int cnt = 0;
                foreach (string table in tables)
                {
                    List<TableItem> items;
                    GetItems(table, out items);
                    // The loop stops at the first column that matches, so at most one column per
                    // table is marked primary.
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (IsPrimaryKey(table, items[i].name))
                        {
                            TableItem x = items[i];
                            x.primary = true;
                            items[i] = x;
                            break;
                        }
                    }
                    listItem.Add(table, items);
                    // Scales the metadata step into 5–15; with 4 tables the reports are 5, 7, 10
                    // and 12. An empty table list skips the loop, so it never divides by zero.
                    _setBGWorker.ReportProgress( (5 + 10 * cnt / tables.Count ));
                    cnt++;
                }
                _setBGWorker.ReportProgress(25);

                //中止時は作成した取込DBファイル及び一時保存用の一時キャパファイル(※存在する場合)を削除する
                if (_execCancel)
                {
                    // SVのデータを集めたキャパファイルが存在している場合
                    if (_capabilityInfoTempXmlPath != null)
                    {
                        CapabilityInfoManager.Instance.DeleteFile(_capabilityInfoTempXmlPath);
                    }

                    // Nothing has been inserted yet, so the commit writes nothing. The connection
                    // is closed and the file freed before the work file is deleted; the finally
                    // block then drops the conversion database again.
                    tran.Commit();
                    _SQLiteConn.Close();
                    _SQLiteConn.Dispose();

                    dbFileUnHandle();
                    File.Delete(sqliteFilePath);

                    _SQLSvrConn.Close();
                    SqlApplyOldDatabaseSetting sods = new SqlApplyOldDatabaseSetting();
                    sods.DropConvDatabase();

                    return;
                }

                cnt = 0;
                foreach (string table in tables)
                {
                    // These two tables have image columns, so they are copied with typed
                    // parameters instead of generated SQL text. A table that fails to copy fails
                    // the save.
                    bool copied;
                    if (table.Equals("T_MMAP"))
                    { 
                        copied = CopyMapData();
                    }
                    else if (table.Equals("T_MCAMERA_ARRANGE"))
                    {
                        copied = CopyCameraArrangeData();
                    }
                    else
                    { 
                        copied = CopyData(table, listItem[table]);
                    }
                    if (!copied)
                    {
                        throw new DataException("Copy failed: " + table);
                    }
                    // Scales the copy step into 15–85; with 4 tables the reports are 15, 32, 50
                    // and 67.
                    _setBGWorker.ReportProgress(15 +(70 * cnt / tables.Count)   );
                    cnt++;

                    if (_execCancel)
                    {
                        // This cancel returns without a commit; the finally block disposes the
                        // connection and drops the conversion database.
                        return;
                    }
                }
                tran.Commit();
                _SQLiteConn.Close();
                _SQLiteConn.Dispose();

                // The file must be released before JoinFile and File.Copy open it.
                dbFileUnHandle();

                _setBGWorker.ReportProgress(85);

                if (_execCancel)
                {
                    // SVのデータを集めたキャパファイルが存在している場合
                    if (_capabilityInfoTempXmlPath != null)
                    {
                        CapabilityInfoManager.Instance.DeleteFile(_capabilityInfoTempXmlPath);
                    }

                    // After a committed save, a cancel deletes the finished work file instead of
                    // copying it out.
                    File.Delete(sqliteFilePath);

                    _SQLSvrConn.Close();
                    SqlApplyOldDatabaseSetting sods = new SqlApplyOldDatabaseSetting();
                    sods.DropConvDatabase();

                    return;
                }

                //SVから入手したキャパファイル(※存在する場合)をデータベースファイルに統合する
                if (_capabilityInfoTempXmlPath != null)
                {
                    // Merges the capability XML split off by the load phase into the SQLite file,
                    // then deletes the XML.
                    CapabilityInfoManager.Instance.JoinFile(
                        sqliteFilePath,
                        _capabilityInfoTempXmlPath);
                    _setBGWorker.ReportProgress(90);

                    CapabilityInfoManager.Instance.DeleteFile(_capabilityInfoTempXmlPath);
                }

                // Overwrites any existing destination; MigrateDB has already checked that this
                // path can be written.
                File.Copy(_saveFileTmpPath, _saveFilePath, true);
                _setBGWorker.ReportProgress(95);

            }
            catch
            {
                // Any failure becomes code 13, which shows Err17; the exception is rethrown to the
                // worker, whose completion handler does not read it.
                _result = 13;
                throw;
            }
            finally
            {
                // On every exit path, both connections are closed and the conversion database is
                // dropped. A transaction still open is rolled back, so the temporary file is freed.
                if (_SQLiteConn != null)
                {
                    // Dispose runs even after the Close and Dispose on the normal path.
                    _SQLiteConn.Dispose();
                }
                _SQLSvrConn?.Close();

                SqlApplyOldDatabaseSetting sods = new SqlApplyOldDatabaseSetting();
                sods.DropConvDatabase();

                // 100 maps to a full bar through setBGWorker_ProgressChanged.
                _setBGWorker.ReportProgress(100);

            }
        }

        /// <summary>
        /// Runs the schema script on an empty database at the work path. Lines between markers are
        /// joined without separators and run as one statement at each &lt;END&gt;. "CREATE TABLE A
        /// (" and "X INTEGER)" followed by &lt;END&gt; run "CREATE TABLE A (X INTEGER)". Any text
        /// after the last &lt;END&gt; is never run.
        /// </summary>
        private void CreateSQLiteDB()
        {
            //SQLiteConnectionオブジェクトを作成する
            SQLiteConnection cn = new SQLiteConnection();
            // The script is decoded as Shift_JIS.
            StreamReader sr = new StreamReader(asdbtxt, Encoding.GetEncoding("shift_jis"));

            try
            {
                //接続文字列を設定する
                string asdbpath = _saveFileTmpPath;

                if (File.Exists(asdbpath))
                {
                    // Removing any existing file makes every CREATE statement run on an empty
                    // database.
                    File.Delete(asdbpath);
                }

                cn.ConnectionString = "Data Source=" + asdbpath + ";Version=3;";

                //SQLiteに接続する
                cn.Open();

                SQLiteCommand comm = cn.CreateCommand();

                string tablestring = "";
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // <BEGIN> lines are skipped, and any other non-<END> line is added to the
                    // pending statement.
                    if (!line.Equals("<BEGIN>"))
                    {
                        if(line.Equals("<END>"))
                        {
                            comm.CommandText = tablestring;
                            comm.ExecuteNonQuery();
                            tablestring = "";
                        }
                        else
                        {
                            tablestring += line;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are shown and rethrown, so the save stops instead of going on with an
                // incomplete schema.
                MessageBox.Show(ex.ToString());
                throw;
            }
            finally
            {
                cn.Close();
                sr.Close();
            }
        }

        /// <summary>
        /// Stores the open connection in _SQLiteConn for the transaction and the copy methods; the
        /// path goes unquoted into the connection string.
        /// </summary>
        private void ConnectionOpen(string asdbpath)
        {
            _SQLiteConn = new SQLiteConnection();

            //接続文字列を設定する
            _SQLiteConn.ConnectionString = "Data Source=" + asdbpath + ";Version=3;";
            _SQLiteConn.Open();
        }

        private void SQLServerConnectionOpen()
        {
            _SQLSvrConn = new SqlConnection();
            // Connects to the ASDB_conv catalog on the local ASM200 instance with the "Conv"
            // connection of connection.xml.
            _SQLSvrConn.ConnectionString = SecureStringConverter.Decode(DBConnection.GetConnectionString("Conv"));
            // Must be open before GetAllTables, GetItems, IsPrimaryKey and the copy methods, which
            // all create commands on it.
            _SQLSvrConn.Open();

        }

        /// <summary>
        /// Returns table names without schema, in whatever order the server returns them.
        /// </summary>
        private void GetAllTables(out List<String> tables)
        {
            SqlCommand comm = _SQLSvrConn.CreateCommand();
            comm.CommandText = "select name from sys.tables";
            tables = new List<string>();

            SqlDataReader sdr = comm.ExecuteReader();
            while (sdr.Read())
            {
                tables.Add(sdr.GetString(0));
            }
            sdr.Close();
        }

        private void GetItems(String table, out List<TableItem> items)
        {
            SqlCommand comm = _SQLSvrConn.CreateCommand();
            comm.CommandText = "select object_name(object_id),name,type_name(user_type_id),max_length from sys.columns c where object_id=object_id(@name)";
            // object_id('dbo.' + table) limits the lookup to the dbo schema; a table in another
            // schema yields no columns.
            comm.Parameters.AddWithValue("@name", "dbo." + table);
            items = new List<TableItem>();

            SqlDataReader sdr = comm.ExecuteReader();
            while (sdr.Read())
            {
                TableItem item = new TableItem();

                item.name = sdr.GetString(1);
                item.type = sdr.GetString(2);
                // max_length is a smallint column, so it is read as SqlInt16.
                item.size = sdr.GetSqlInt16(3).Value;
                item.primary = false;
                items.Add(item);

            }
            sdr.Close();

        }

        /// <summary>
        /// Reads only the first primary-key column row the server returns for a table of that name
        /// and compares it ordinally with name. A table without a primary key leaves primarykey
        /// empty, so the result is false.
        /// </summary>
        private bool IsPrimaryKey(string table, string name)
        {
            SqlCommand comm = _SQLSvrConn.CreateCommand();
            comm.CommandText = "SELECT cols.name FROM sys.tables tbls\r\n" +
                "                INNER JOIN sys.key_constraints key_const ON tbls.object_id = key_const.parent_object_id\r\n" +
                "                AND key_const.type = 'PK'\r\n" +
                "                INNER JOIN sys.index_columns idx_cols ON key_const.parent_object_id = idx_cols.object_id\r\n" +
                "                AND key_const.unique_index_id  = idx_cols.index_id\r\n" +
                "                INNER JOIN sys.columns cols ON idx_cols.object_id = cols.object_id\r\n" +
                "                AND idx_cols.column_id = cols.column_id\r\n" +
                "\t            where tbls.name = @table";
            comm.Parameters.AddWithValue("@table", table);
            SqlDataReader sdr = comm.ExecuteReader();
            string primarykey = "";
            while (sdr.Read())
            {
                primarykey = sdr.GetString(0);
                break;
            }
            sdr.Close();
            if (name.Equals(primarykey))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies T_MMAP with typed parameters so that MAP_IMAGE keeps its bytes. Any exception
        /// returns false, which SaveDoWork turns into a DataException.
        /// </summary>
        private bool CopyMapData()
        {
            try
            {
                SQLiteCommand comm1 = _SQLiteConn.CreateCommand();
                comm1.CommandText = "INSERT INTO T_MMAP (" +
                    "MAP_SEQ, " +
                    "MAP_NAME, " +
                    "MAP_IMAGE, " +
                    "INS_DATETIME, " +
                    "UPD_DATETIME) " +
                    "VALUES (" +
                    "@1," +
                    "@2," +
                    "@3," +
                    "@4," +
                    "@5)";
                SqlCommand comm2 = _SQLSvrConn.CreateCommand();
                comm2.CommandText = "SELECT * FROM T_MMAP";
                SqlDataReader sdr = comm2.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {
                        // Rows whose MAP_IMAGE is NULL are not copied.
                        if (sdr["MAP_IMAGE"] != DBNull.Value)
                        {
                            // The direct casts need the columns to be int, string and datetime and
                            // not NULL; otherwise the cast throws and the copy returns false.
                            int MAP_SEQ = (int)sdr["MAP_SEQ"];
                            string MAP_NAME = (string)sdr["MAP_NAME"];
                            byte[] MAP_IMAGE = new MemoryStream((byte[])sdr["MAP_IMAGE"]).ToArray();
                            DateTime INS_DATETIME = (DateTime)sdr["INS_DATETIME"];
                            DateTime UPD_DATETIME = (DateTime)sdr["UPD_DATETIME"];
                            comm1.Parameters.Add(new SQLiteParameter("@1", MAP_SEQ));
                            comm1.Parameters.Add(new SQLiteParameter("@2", MAP_NAME));
                            comm1.Parameters.Add(new SQLiteParameter("@3", MAP_IMAGE));
                            comm1.Parameters.Add(new SQLiteParameter("@4", INS_DATETIME));
                            comm1.Parameters.Add(new SQLiteParameter("@5", UPD_DATETIME));
                            comm1.ExecuteNonQuery();
                        }
                    }
                }
                sdr.Close();
            }
            catch (System.Exception ex)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies T_MCAMERA_ARRANGE with typed parameters. Unlike the map copy, it copies every row
        /// and passes a null image as a null parameter value.
        /// </summary>
        private bool CopyCameraArrangeData()
        { 
            try
            {
                SQLiteCommand comm1 = _SQLiteConn.CreateCommand();
                comm1.CommandText = "INSERT INTO T_MCAMERA_ARRANGE (" +
                    "CAMERA_ARRANGE_SEQ, " +
                    "PARENT_MAP_SEQ, " +
                    "ORIGIN_CAMERA_ID, " +
                    "CAMERA_ICON_STATUS, " +
                    "CAMERA_X_COORDINATES, " +
                    "CAMERA_Y_COORDINATES, " +
                    "INS_DATETIME, " +
                    "UPD_DATETIME, " +
                    "CAMERA_ICON_IMAGE) " +
                    "VALUES (" +
                    "@1," +
                    "@2," +
                    "@3," +
                    "@4," +
                    "@5," +
                    "@6," +
                    "@7," +
                    "@8," +
                    "@9)";
                SqlCommand comm2 = _SQLSvrConn.CreateCommand();
                comm2.CommandText = "SELECT * FROM T_MCAMERA_ARRANGE";
                SqlDataReader sdr = comm2.ExecuteReader();
                if (sdr.HasRows)
                {
                    while (sdr.Read())
                    {

                        int CAMERA_ARRANGE_SEQ = (int)sdr["CAMERA_ARRANGE_SEQ"];
                        int PARENT_MAP_SEQ = (int)sdr["PARENT_MAP_SEQ"];
                        int ORIGIN_CAMERA_ID = (int)sdr["ORIGIN_CAMERA_ID"];
                        // CAMERA_ICON_STATUS is unboxed as byte, so the source column must be
                        // tinyint; the value is then widened to int.
                        int CAMERA_ICON_STATUS = (byte)sdr["CAMERA_ICON_STATUS"];
                        int CAMERA_X_COORDINATES = (int)sdr["CAMERA_X_COORDINATES"];
                        int CAMERA_Y_COORDINATES = (int)sdr["CAMERA_Y_COORDINATES"];
                        DateTime INS_DATETIME = (DateTime)sdr["INS_DATETIME"];
                        DateTime UPD_DATETIME = (DateTime)sdr["UPD_DATETIME"];
                        byte[] CAMERA_ICON_IMAGE = null;
                        if (sdr["CAMERA_ICON_IMAGE"] != DBNull.Value)
                        {
                            CAMERA_ICON_IMAGE = new MemoryStream((byte[])sdr["CAMERA_ICON_IMAGE"]).ToArray();
                        }

                        comm1.Parameters.Add(new SQLiteParameter("@1", CAMERA_ARRANGE_SEQ));
                        comm1.Parameters.Add(new SQLiteParameter("@2", PARENT_MAP_SEQ));
                        comm1.Parameters.Add(new SQLiteParameter("@3", ORIGIN_CAMERA_ID));
                        comm1.Parameters.Add(new SQLiteParameter("@4", CAMERA_ICON_STATUS));
                        comm1.Parameters.Add(new SQLiteParameter("@5", CAMERA_X_COORDINATES));
                        comm1.Parameters.Add(new SQLiteParameter("@6", CAMERA_Y_COORDINATES));
                        comm1.Parameters.Add(new SQLiteParameter("@7", INS_DATETIME));
                        comm1.Parameters.Add(new SQLiteParameter("@8", UPD_DATETIME));
                        comm1.Parameters.Add(new SQLiteParameter("@9", CAMERA_ICON_IMAGE));

                        comm1.ExecuteNonQuery();
                    }
                }
                sdr.Close();
            }
            catch (System.Exception ex)
            {
                // Any exception from reading or inserting makes the table count as failed.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies one table by reading it whole into a DataTable and sending one literal INSERT per
        /// row to SQLite. The first failing insert returns false; rows inserted before it stay in
        /// the open transaction.
        /// </summary>
        private bool CopyData(string table, List<TableItem> items)
        {
            //取込元テーブルのデータを取得する
            DataTable dt = new DataTable();
            try
            {
                SqlCommand comm = _SQLSvrConn.CreateCommand();
                // The table name is bracket-quoted with ] doubled for the SELECT; the INSERT below
                // uses the bare name.
                comm.CommandText = "select * from [" + table.Replace("]", "]]") + "]";
                SqlDataAdapter adapter = new SqlDataAdapter(comm);
                adapter.Fill(dt);

                adapter.Dispose();
            }
            catch (System.Exception ex)
            {
                return false;
            }

            foreach (DataRow dr in dt.Rows)
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("INSERT INTO ");
                sql.Append(table);

                StringBuilder columns = new StringBuilder();
                StringBuilder values = new StringBuilder();

                foreach (DataColumn dc in dt.Columns)
                {
                    //Unique制約追加対応
                    TableItem primaryKey = items.Find((x) => x.primary == true);
                    columns.AppendFormat("{0},", dc.ColumnName);

                    if (dc.DataType == typeof(string))
                    {
                        // Strings are quoted with ' doubled: O'Hara becomes 'O''Hara'. A NULL
                        // string gives '' through DBNull.ToString(), so it is stored as an empty
                        // string.
                        values.AppendFormat("'{0}',", dr[dc.ColumnName].ToString().Replace("'", "''"));
                    }
                    else if (dc.DataType == typeof(DateTime))
                    {
                        DateTime dateValue;
                        // An empty or NULL date becomes DateTime.MinValue, written as
                        // '0001-01-01T00:00:00' in the sortable "s" format.
                        if (string.IsNullOrEmpty(dr[dc.ColumnName].ToString()))
                        {
                            dateValue = DateTime.MinValue;
                        }
                        else
                        {
                            dateValue = DateTime.Parse(dr[dc.ColumnName].ToString());
                        }
                        values.AppendFormat("'{0}',", dateValue.ToString("s"));
                    }
                    else
                    {
                        string value = dr[dc.ColumnName].ToString();
                        if (dc.DataType == typeof(bool))
                        {
                            bool boolValue;
                            // bool.TryParse reads "True" or "False"; a NULL gives an empty string,
                            // fails to parse and is written as 0.
                            bool.TryParse(dr[dc.ColumnName].ToString(), out boolValue);
                            if (boolValue)
                            {
                                value = "1";
                            }
                            else
                            {
                                value = "0";
                            }
                        }
                        // NULL long and int values become 0 instead of NULL.
                        if (dc.DataType == typeof(long) && value.Equals(""))
                        {
                            value = "0";

                        }
                        if (dc.DataType == typeof(int) && value.Equals(""))
                        {
                            value = "0";

                        }
                        // A NULL binary value becomes NULL; any other binary value is written as
                        // the literal 0, so its bytes are not copied by this method.
                        if (dc.DataType == typeof(byte[]))
                        {
                            if (value.Equals(""))
                            {
                                value = "NULL";
                            }
                            else
                            {
                                value = "0";

                            }
                        }
                        // Any other type is written as its ToString() text without quotes.
                        values.AppendFormat("{0},", value);
                    }
                }
                // Drops the trailing comma that each loop pass leaves after the last column and
                // value.
                columns.Remove(columns.Length - 1, 1);
                values.Remove(values.Length - 1, 1);

                sql.AppendFormat(" ({0}) VALUES ({1})", columns.ToString(), values.ToString());
                try
                {
                    DbCommand comm = _SQLiteConn.CreateCommand();
                    comm.CommandText = sql.ToString();
                    comm.ExecuteNonQuery();
                }
                catch (System.Exception ex)
                {
                    return false;
                }
            }
            return true;

        }

        /// <summary>
        /// バックアップファイル選択処理
        /// </summary>
        private void btnBefore_Click(object sender, EventArgs e)
        {
            // Cancelling the dialog runs Execute_Cancel, which clears the status label and
            // re-checks the current source path.
            openFileDialog.FileName = "";
            openFileDialog.Title = Properties.Resources.Msg2;
            openFileDialog.InitialDirectory = SetupData.Instance.SetUpDataOpenDialogDirectory;
            openFileDialog.DefaultExt = "bak";
            openFileDialog.Filter = "Export files (*.bak)|*.bak";
            if (openFileDialog.ShowDialog() != DialogResult.OK)
            {
                Execute_Cancel();
                return;
            }

            txtBefore.Text = openFileDialog.FileName;

            // The TextChanged handler has already run the same check after the assignment; this
            // call repeats it.
            importFileExistsCheck();
        }

        /// <summary>
        /// Suggests a destination file name from the source name: "Setupdata_ABC.bak" gives
        /// "Convertdata_ABC.bak", since Substring(10) drops the ten-character prefix, and
        /// "site.bak" gives "Convertdata_site.bak".
        /// </summary>
        private void btnAfter_Click(object sender, EventArgs e)
        {
            string saveStr = System.IO.Path.GetFileNameWithoutExtension(txtBefore.Text);
            if (saveStr.IndexOf("Setupdata_") == 0)
            {
                saveStr = "Convertdata_" + saveStr.Substring(10) + BACKUP_FILE_EXTENSION;
            }
            else
            {
                saveStr = "Convertdata_" + saveStr + BACKUP_FILE_EXTENSION;
            }

            folderBrowserDialog.SelectedPath = SetupData.Instance.SetUpDataOpenDialogDirectory;
            folderBrowserDialog.ShowNewFolderButton = true;
            if (folderBrowserDialog.ShowDialog() != DialogResult.OK)
            {
                Execute_Cancel();
                return;
            }

            // The path is built without checks; MigrateDB probes whether it can be written.
            txtAfter.Text = folderBrowserDialog.SelectedPath + "\\" + saveStr;  
        }

        /// <summary>
        /// 取込元のファイルパスが変更された時の処理
        /// </summary>
        private void txtBefore_TextChanged(object sender, EventArgs e)
        {
            // Every edit of the source path re-runs the existence check, so Execute is enabled
            // only while the typed path names an existing file.
            importFileExistsCheck();
        }

        /// <summary>
        /// ファイルの存在チェック処理
        /// 登録されているファイルパスに実際にファイルが存在しているかどうかをチェックする
        /// </summary>
        private void importFileExistsCheck()
        {
            // ファイルが存在しない場合は 編集不可にする
            if (false == File.Exists(txtBefore.Text))
            {
                // 取込をロックする
                txtAfter.Enabled = false;
                btnAfter.Enabled = false;
                btnExecute.Enabled = false;
            }
            // ファイルが存在する場合は 編集可能にする
            else
            {
                // 取込をロックを解除する
                txtAfter.Enabled = true;
                btnAfter.Enabled = true;
                btnExecute.Enabled = true;
            }
        }

        /// <summary>
        /// 画面終了時処理
        /// </summary>
        private void DBToolForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A close while either worker runs is always cancelled. Answering Yes sets
            // _execCancel, and the completion handler calls Close once the worker has stopped.
            if (_loadBGWorker.IsBusy || _setBGWorker.IsBusy)
            {
                if (MessageBox.Show(Properties.Resources.Msg3,
                           Properties.Resources.Conf2,
                           MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // The second check handles workers that ended while the question was open; the
                    // form is then closed directly.
                    if (_loadBGWorker.IsBusy || _setBGWorker.IsBusy)
                    {
                        _execCancel = true;
                    }
                    else
                    {
                        Close();
                    }
                }
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Disposes the designer components container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: control properties come from the form's resources, and the click,
        /// TextChanged and FormClosing handlers are wired here.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DBToolForm));
            this.lblState = new System.Windows.Forms.Label();
            this.btnExecute = new System.Windows.Forms.Button();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.prgBar = new System.Windows.Forms.ProgressBar();
            this.btnBefore = new System.Windows.Forms.Button();
            this.btnAfter = new System.Windows.Forms.Button();
            this.txtBefore = new System.Windows.Forms.TextBox();
            this.txtAfter = new System.Windows.Forms.TextBox();
            this.lblBefore = new System.Windows.Forms.Label();
            this.lblAfter = new System.Windows.Forms.Label();
            this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.SuspendLayout();
            // 
            // lblState
            // 
            resources.ApplyResources(this.lblState, "lblState");
            this.lblState.Name = "lblState";
            this.lblState.UseCompatibleTextRendering = true;
            // 
            // btnExecute
            // 
            resources.ApplyResources(this.btnExecute, "btnExecute");
            this.btnExecute.BackColor = System.Drawing.Color.SteelBlue;
            this.btnExecute.ForeColor = System.Drawing.Color.White;
            this.btnExecute.Name = "btnExecute";
            this.btnExecute.UseVisualStyleBackColor = false;
            this.btnExecute.Click += new System.EventHandler(this.btnExecute_Click);
            // 
            // openFileDialog
            // 
            this.openFileDialog.FileName = "openFileDialog";
            resources.ApplyResources(this.openFileDialog, "openFileDialog");
            // 
            // saveFileDialog
            // 
            resources.ApplyResources(this.saveFileDialog, "saveFileDialog");
            // 
            // prgBar
            // 
            resources.ApplyResources(this.prgBar, "prgBar");
            this.prgBar.Name = "prgBar";
            // 
            // btnBefore
            // 
            resources.ApplyResources(this.btnBefore, "btnBefore");
            this.btnBefore.BackColor = System.Drawing.Color.SteelBlue;
            this.btnBefore.ForeColor = System.Drawing.Color.White;
            this.btnBefore.Name = "btnBefore";
            this.btnBefore.UseVisualStyleBackColor = false;
            this.btnBefore.Click += new System.EventHandler(this.btnBefore_Click);
            // 
            // btnAfter
            // 
            resources.ApplyResources(this.btnAfter, "btnAfter");
            this.btnAfter.BackColor = System.Drawing.Color.SteelBlue;
            this.btnAfter.ForeColor = System.Drawing.Color.White;
            this.btnAfter.Name = "btnAfter";
            this.btnAfter.UseVisualStyleBackColor = false;
            this.btnAfter.Click += new System.EventHandler(this.btnAfter_Click);
            // 
            // txtBefore
            // 
            resources.ApplyResources(this.txtBefore, "txtBefore");
            this.txtBefore.Name = "txtBefore";
            this.txtBefore.TextChanged += new System.EventHandler(this.txtBefore_TextChanged);
            // 
            // txtAfter
            // 
            resources.ApplyResources(this.txtAfter, "txtAfter");
            this.txtAfter.Name = "txtAfter";
            // 
            // lblBefore
            // 
            resources.ApplyResources(this.lblBefore, "lblBefore");
            this.lblBefore.Name = "lblBefore";
            // 
            // lblAfter
            // 
            resources.ApplyResources(this.lblAfter, "lblAfter");
            this.lblAfter.Name = "lblAfter";
            // 
            // folderBrowserDialog
            // 
            resources.ApplyResources(this.folderBrowserDialog, "folderBrowserDialog");
            // 
            // DBToolForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnExecute);
            this.Controls.Add(this.lblAfter);
            this.Controls.Add(this.lblBefore);
            this.Controls.Add(this.txtAfter);
            this.Controls.Add(this.txtBefore);
            this.Controls.Add(this.btnAfter);
            this.Controls.Add(this.btnBefore);
            this.Controls.Add(this.prgBar);
            this.Controls.Add(this.lblState);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DBToolForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DBToolForm_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// 拡張子（バックアップファイル用）
        /// </summary>
        private const string BACKUP_FILE_EXTENSION = ".bak";

        /// <summary>
        /// ファイル拡張子フィルタ（バックアップファイル用）
        /// </summary>
        private const string DIALOG_FILTER_STRING = "bak files (*.bak)|*.bak";

        /// <summary>
        /// 拡張子（タイムラインバックアップファイル用）
        /// </summary>
        private const string TL_BACKUP_FILE_EXTENSION = ".tba";

        /// <summary>
        /// ファイル拡張子フィルタ（タイムラインバックアップファイル用）
        /// </summary>
        private const string TL_DIALOG_FILTER_STRING = "timeline bak files (*.tba)|*.tba";

        /// <summary>
        /// 共通設定ファイル－TOPノード名
        /// </summary>
        private const string XML_DATA_KEY_NAME = "SQLServer";
        /// <summary>
        /// 共通設定ファイル－アプリケーション情報設定ノード名
        /// </summary>
        private const string DATA_FILE_KEY_NAME = "SQLPath";

        /// <summary>
        /// SQLServerサービス名
        /// </summary>
        private const string SQL_SERVICE_NAME = "MSSQL$ASM200";

        /// <summary>
        /// Autodeleterサービス名
        /// </summary>
        private const string AUTO_DELETE_SERVICE_NAME = "AutoDeleter";

        /// <summary>
        /// アラーム受信サービスサービス名
        /// </summary>
        private const string ALARM_RECEIVER_SERVICE_NAME = "LorvolinAlarmReceiver";

        /// <summary>
        /// ASM200 タイムラインサーバーサービス名
        /// </summary>
        private const string TIMELINE_SERVER_SERVICE_NAME = "ASM200 Time Line Service";

        /// <summary>
        /// インポート時「AS200が指すDB」に作成するファイル名
        /// </summary>
        private const string TEMP_DB_FILE               = "temp.bak";
        /// <summary>
        /// Name of the SQLite work file that GetTempNewDbPath places next to temp.bak.
        /// </summary>
        private const string TEMP_NEW_DB_FILE           = "tempNew.bak";

        /// <summary>
        /// データベースバージョン(バックアップチェックで利用)
        /// </summary>
        public const string DB_VERSION = "511";

        /// <summary>
        /// バッチファイル[1]　CmdShellの除外、又はサービス停止
        /// </summary>
        private const int CMDSHELL_ON = 1;

        /// <summary>
        /// バッチファイル[0]　CmdShellの復帰、又はサービス起動
        /// </summary>
        private const int CMDSHELL_OFF = 0;

        /// <summary>
        /// 縮小閾値
        /// </summary>
        private const int MAX_SCREEN_MINI = 20;

        /// <summary>
        /// 画面カメラ数閾値
        /// </summary>
        private const int MAX_SCREEN = 68;

        /// <summary>
        /// 警報枠の閾値
        /// </summary>
        private const int MAX_OPE_SCREEN = 16;

        /// <summary>
        /// 共通設定ファイルキー
        /// </summary>
        private const string XML_SYSTEM_KEY_NAME = "ASM200_Setting";
        private const string XML_SYSTEM_CONST_KEY_NAME = "ASM200_Constant";

        /// <summary>
        /// Each settings key name below has a matching name with a Default suffix, such as
        /// LanguageSetting and LanguageDefault.
        /// </summary>
        private const string LANGUAGE_KEY_NAME           = "LanguageSetting";
        private const string DATETIME_FORMAT_KEY_NAME    = "DateFormatSetting";
        private const string HOUR_FORMAT_KEY_NAME        = "TimeFormatSetting";
        private const string LANGUAGE_CONST_KEY_NAME = "LanguageDefault";
        private const string DATETIME_FORMAT_CONST_KEY_NAME = "DateFormatDefault";
        private const string HOUR_FORMAT_CONST_KEY_NAME = "TimeFormatDefault";
        private const string COLOR_TYPE_KEY_NAME = "ColorTypeSetting";
        private const string COLOR_TYPE_CONST_KEY_NAME = "ColorTypeDefault";
        private const string AUDIO_LIVE_PLAY_KEY_NAME = "AudioLivePlay";
        private const string AUDIO_LIVE_PLAY_CONST_KEY_NAME = "AudioLivePlayDefault";

        /// <summary>
        /// Another key pair with a Default form, as above.
        /// </summary>
        private const string HD300_REFRESH_RATE_KEY_NAME = "HD300RefreshRate";

        private const string HD300_REFRESH_RATE_CONST_KEY_NAME = "HD300RefreshRateDefault";

        private const string OPE_START_MONITOR_KEY_NAME = "OpeStartMonitor";
        private const string OPE_START_MONITOR_CONST_KEY_NAME = "OpeStartMonitorDefault";

        private const string IMAGE_DISPLAY_METHOD_KEY_NAME = "ImageDisplayMethodSetting";

        private const string IMAGE_DISPLAY_METHOD_CONST_KEY_NAME = "ImageDisplayMethodDefault";

        private const string OUTER_INTERFACE_KEY_NAME = "OuterInterface";

        private const string OUTER_INTERFACE_CONST_KEY_NAME = "OuterInterfaceDefault";

        private const string OUTER_INTERFACE_PORT_KEY_NAME = "OuterInterfacePort";

        private const string OUTER_INTERFACE_PORT_CONST_KEY_NAME = "OuterInterfacePortDefault";

        private const string SMOOTH_FAST_PLAY_KEY_NAME = "SmoothFastPlay";

        private const string SMOOTH_FAST_PLAY_CONST_KEY_NAME = "SmoothFastPlayDefault";

        private const string FISHEYE_DECODE_MODE_KEY_NAME = "FishEyeDecodeMode";

        private const string FISHEYE_DECODE_MODE_CONST_KEY_NAME = "FishEyeDecodeModeDefault";

        private const string FACE_SEARCH_MONITOR_STARTER_KEY_NAME = "FaceSearchMonitorStarter";

        private const string FACE_SEARCH_MONITOR_STARTER_CONST_KEY_NAME = "FaceSearchMonitorStarterDefault";

        private const string SMOOTH_VIEW_MODE_KEY_NAME = "SmoothView";

        private const string SMOOTH_VIEW_MODE_CONST_KEY_NAME = "SmoothViewDefault";

        private const string LOGO_MODE_KEY_NAME = "Logo";

        private const string LOGO_MODE_CONST_KEY_NAME = "LogoDefault";

        private const string HALFTONE_MODE_KEY_NAME = "Halftone";

        private const string HALFTONE_MODE_CONST_KEY_NAME = "HalftoneDefault";

        private const string FULLRANGE_MODE_KEY_NAME = "Fullrange";

        private const string FULLRANGE_MODE_CONST_KEY_NAME = "FullrangeDefault";

        private const string DRAW_MODE_KEY_NAME = "Drawmode";

        private const string DRAW_MODE_CONST_KEY_NAME = "DrawmodeDefault";

        private const string MICVOLUME_MODE_KEY_NAME = "MicVolume";

        private const string MICVOLUME_MODE_CONST_KEY_NAME = "MicVolumeDefault";

        private const string USE_DISPLAY_SIZE_KEY_NAME = "UseDisplaySize";

        private const string USE_DISPLAY_SIZE_CONST_KEY_NAME = "UseDisplaySizeDefault";

        private const string PANEL_BAR_KEY_NAME = "PanelBar";

        private const string PANEL_BAR_CONST_KEY_NAME = "PanelBarDefault";

        private const string HIERARCHY_MODE_KEY_NAME = "HierarchyMode";

        private const string HIERARCHY_MODE_CONST_KEY_NAME = "HierarchyModeDefault";

        // 再起動後データ再生設定
        private const string PLAY_CONTINUE_KEY_NAME = "PlayContinue";

        /// <summary>
        /// Pairs with PlayContinue in the same way as the keys above.
        /// </summary>
        private const string PLAY_CONTINUE_CONST_KEY_NAME = "PlayContinueDefault";

    }
}
