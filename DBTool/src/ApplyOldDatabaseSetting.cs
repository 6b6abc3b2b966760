/*
 * Wraps one SqlApplyOldDatabaseSetting helper and drives the migration of an old backup database
 * into the current one. ApplyOldDatabase copies its arguments onto the helper. It then runs three
 * steps in order: create the conversion database, create the temporary database, and run the
 * helper's ApplyOldDatabaseExecTrans inside a transaction on the "Conv" connection. The read-only
 * properties pass the helper's login ID and lists through, so they are meaningful after that run.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Lorvolin.Bus.Asx.FW.APLogLib;
using Lorvolin.Bus.Asx.FW.Common;
using Lorvolin.Bus.Asx.FW.DBConnectionLib;

namespace DBTool
{
    /// <summary>
    /// マイグレーション処理対象モデル
    /// </summary>
    public class ApplyOldDatabaseSetting : IDisposable
    {
        /// <summary>
        /// Created once per instance and reused by every ApplyOldDatabase call, so settings from
        /// one call stay on it until the next call overwrites them.
        /// </summary>
        private SqlApplyOldDatabaseSetting _sqlApplyOldDatabaseSetting = new SqlApplyOldDatabaseSetting();

        /// <summary>
        /// 機器ログインID
        /// </summary>
        public string EquipmentLoginId { get { return _sqlApplyOldDatabaseSetting.EquipmentLoginId; } }

        /// <summary>
        /// 機器ログインID非表示フラグ
        /// </summary>
        public bool EquipmentLoginIdDisableFlag { get { return _sqlApplyOldDatabaseSetting.EquipmentLoginIdDisableFlag; } }

        /// <summary>
        /// 取得対象のカメラ情報一覧
        /// </summary>
        public List<SqlApplyOldDatabaseSetting.RecorderCameraInfo> GetTargetList { get { return _sqlApplyOldDatabaseSetting.GetTargetList; } }

        /// <summary>
        /// 他の機器情報一覧
        /// </summary>
        public List<SqlApplyOldDatabaseSetting.RecorderCameraInfo> OtherEquipmentList { get { return _sqlApplyOldDatabaseSetting.OtherEquipmentList; } }

        /// <summary>
        /// 他の機器のグループ情報一覧
        /// </summary>
        public List<SqlApplyOldDatabaseSetting.RecorderCameraInfo> OtherEquipmentGroupList { get { return _sqlApplyOldDatabaseSetting.OtherEquipmentGroupList; } }

        /// <summary>
        /// 他の機器のマップ情報一覧
        /// </summary>
        public List<SqlApplyOldDatabaseSetting.RecorderCameraInfo> OtherEquipmentMapList { get { return _sqlApplyOldDatabaseSetting.OtherEquipmentMapList; } }

        /// <summary>
        /// バックアップファイルからデータを取得し、データベースに氏名取得情報を反映する
        /// </summary>
        /// <param name="backupFilePath">バックアップファイルのパス</param>
        /// <param name="databaseFilePass">バックアップファイル内の対象データベースファイルのパス</param>
        /// <param name="backupDBLineup">バックアップファイル作成時のデータベースファイルの系列(ASM20/ASM200)</param>
        /// <param name="backupDBVersion">バックアップファイル作成時のデータベースファイルのバージョン</param>
        /// <param name="mVersion">dbへの移行元のversion</param>
        /// <returns></returns>
        public int ApplyOldDatabase(string backupFilePath, string databaseFilePass, string backupDBLineup, string backupDBVersion, int mVersion = 11)
        {
            APLog.Print(APLog.TRACE_LOG, APLog.LogLevel.INFO, "ApplyOldDatabaseSetting.ApplyOldDatabase()");

            //バックアップファイルのパス・バックアップファイル内のデータベースファイルのパスの設定
            _sqlApplyOldDatabaseSetting.BackupFilePath = backupFilePath;
            _sqlApplyOldDatabaseSetting.DatabaseFilePath = databaseFilePass;
            _sqlApplyOldDatabaseSetting.BackupDBVersion = backupDBVersion;

            //バックアップファイル作成時のデータベースファイルの系列をセット
            string lineup = null;
            // Maps the lineup value to its display string; for example, LINEUP_ASM20_VALUE becomes
            // LINEUP_ASM20_STRING. Any other value, including null, leaves lineup null, and that
            // null is still stored on the helper.
            switch (backupDBLineup)
            {
                case ConstantManager.LINEUP_ASM20_VALUE:
                    lineup = ConstantManager.LINEUP_ASM20_STRING;
                    break;
                case ConstantManager.LINEUP_ASM200_VALUE:
                    lineup = ConstantManager.LINEUP_ASM200_STRING;
                    break;
                default:
                    break;
            }
            _sqlApplyOldDatabaseSetting.BackupDBLineup = lineup;

            // Stays 1 unless the transaction step is reached, so a non-OK return from either
            // create step yields 1.
            int result = 1;
            try
            {
                // Clears idle pooled connections before each create step, so no pooled connection
                // stays open while that database is created.
                SqlConnection.ClearAllPools();
                // The temporary database is only created after the conversion database reports
                // DBRetOk.
                if (_sqlApplyOldDatabaseSetting.CreateConvDatabase(mVersion).Equals(RetValue.DBRetOk))
                {
                    SqlConnection.ClearAllPools();
                    if (_sqlApplyOldDatabaseSetting.CreateTempDatabase().Equals(RetValue.DBRetOk))
                    {
                        // The helper's ApplyOldDatabaseExecTrans is the transaction body;
                        // ExecTransCommand's own return value is not used.
                        DBConnection.ExecTransCommandCallback callback = new DBConnection.ExecTransCommandCallback(_sqlApplyOldDatabaseSetting.ApplyOldDatabaseExecTrans);
                        DBConnection.ExecTransCommand("Conv", callback);
                        // The outcome comes from the helper's Result property, which the callback
                        // is expected to have set.
                        result = _sqlApplyOldDatabaseSetting.Result;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the three steps, including one from the transaction, is
                // logged in full and turned into a return of 1.
                APLog.Print(APLog.TRACE_LOG, APLog.LogLevel.ERROR, ex.ToString());
                return 1;
            }

            return result;
        }

        /// <summary>
        /// リソースを破棄する
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// リソースを破棄する
        /// </summary>
        /// <param name="disposing">マネージオブジェクトを破棄するか</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_sqlApplyOldDatabaseSetting != null)
                {
                    _sqlApplyOldDatabaseSetting.Dispose();
                    // Nulling the helper makes a second Dispose a no-op; after that, reading any
                    // of the pass-through properties or calling ApplyOldDatabase throws
                    // NullReferenceException.
                    _sqlApplyOldDatabaseSetting = null;
                }
            }
        }
    }
}
