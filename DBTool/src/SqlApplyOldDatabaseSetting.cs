/*
 * Prepares the conversion database ASDB_conv from an old backup and removes it again.
 * CreateConvDatabase, CreateTempDatabase and DropConvDatabase each pass a fixed sequence of
 * SqlCommands to ExecMasterCommands. That method runs them in order on one new connection to
 * Master and turns any SqlException into DBAccessErr. ApplyOldDatabaseExecTrans instead works
 * through the caller's DBConnection and reads ASDB_TEMP by a three-part name, so
 * CreateTempDatabase must have succeeded before it is called. That step reports its outcome in
 * Result rather than returning it, while the master-side methods return a RetValue, which
 * DropConvDatabase discards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;

using Lorvolin.Bus.Asx.FW.Common;
using Lorvolin.Bus.Asx.FW.APLogLib;
using Lorvolin.Bus.Asx.FW.DBConnectionLib;

namespace DBTool
{
	/// <summary>
	/// 旧バックアップのデータベースを移行用データベース(ASDB_conv)に反映する
	/// </summary>
	public class SqlApplyOldDatabaseSetting : IDisposable
	{
		/// <summary>
		/// 取得対象のカメラ情報
		/// </summary>
		public class RecorderCameraInfo
		{
		}

		/// <summary>マスターDB名</summary>
		private const string MASTER_DB_NAME = "Master";

		/// <summary>バックアップを復元する一時データベース名</summary>
		private const string TEMP_DB_NAME = "ASDB_TEMP";

		/// <summary>
		/// Each list is created once per instance and handed out by reference through its property,
		/// so whatever a caller adds to the returned list lands in this field.
		/// </summary>
		private List<RecorderCameraInfo> _getTargetList = new List<RecorderCameraInfo>();
		private List<RecorderCameraInfo> _otherEquipmentList = new List<RecorderCameraInfo>();
		private List<RecorderCameraInfo> _otherEquipmentGroupList = new List<RecorderCameraInfo>();
		private List<RecorderCameraInfo> _otherEquipmentMapList = new List<RecorderCameraInfo>();

		#region プロパティ

		/// <summary>バックアップファイルのパス</summary>
		public string BackupFilePath { get; set; }

		/// <summary>一時データベースファイルを置くフォルダ</summary>
		public string DatabaseFilePath { get; set; }

		/// <summary>バックアップファイル作成時のDBバージョン</summary>
		public string BackupDBVersion { get; set; }

		/// <summary>バックアップファイル作成時の系列(ASM20/ASM200)</summary>
		public string BackupDBLineup { get; set; }

		/// <summary>
		/// 処理結果
		/// </summary>
		/// <remarks>1:処理失敗、7:反映済、8:反映不要、10:DBバージョン不正</remarks>
		public int Result { get; private set; } = 1;

		/// <summary>機器ログインID</summary>
		public string EquipmentLoginId { get { return string.Empty; } }

		/// <summary>機器ログインID非表示フラグ</summary>
		public bool EquipmentLoginIdDisableFlag { get { return false; } }

		/// <summary>取得対象のカメラ情報一覧</summary>
		public List<RecorderCameraInfo> GetTargetList { get { return _getTargetList; } }

		/// <summary>他の機器情報一覧</summary>
		public List<RecorderCameraInfo> OtherEquipmentList { get { return _otherEquipmentList; } }

		/// <summary>他の機器のグループ情報一覧</summary>
		public List<RecorderCameraInfo> OtherEquipmentGroupList { get { return _otherEquipmentGroupList; } }

		/// <summary>他の機器のマップ情報一覧</summary>
		public List<RecorderCameraInfo> OtherEquipmentMapList { get { return _otherEquipmentMapList; } }

		#endregion

		/// <summary>
		/// 移行用データベース(ASDB_conv)を作成する
		/// </summary>
		/// <param name="mVersion">SQL Serverのメジャーバージョン(9/11)</param>
		public RetValue CreateConvDatabase(int mVersion)
		{
			APLog.Print(APLog.LogCategory.TRACE, APLog.LogLevel.INFO, "SqlApplyOldDatabaseSetting.CreateConvDatabase()");

			// 前回の移行用データベースが残っていれば削除する
			SqlCommand check = new SqlCommand("SP_CheckConvDataBase");
			// StoredProcedure makes SqlClient send the text as the name of a procedure to call
			// rather than as a batch.
			check.CommandType = CommandType.StoredProcedure;
			SqlCommand create = new SqlCommand("CREATE DATABASE ASDB_conv");
			// The level is the major version times ten: 11 gives 110 and 9 gives 90.
			SqlCommand level = new SqlCommand("ALTER DATABASE ASDB_conv SET COMPATIBILITY_LEVEL = " + (mVersion * 10));
			// The three commands run in this order; if one throws, the loop stops there, the later
			// ones are skipped, and what already ran is not undone.
			return ExecMasterCommands(check, create, level);
		}

		/// <summary>
		/// バックアップファイルを一時データベース(ASDB_TEMP)に復元する
		/// </summary>
		public RetValue CreateTempDatabase()
		{
			APLog.Print(APLog.LogCategory.TRACE, APLog.LogLevel.INFO, "SqlApplyOldDatabaseSetting.CreateTempDatabase()");

			// WITH MOVE names the logical files 'ASDB' and 'ASDB_log', so the backup must hold
			// files with exactly those logical names; REPLACE lets the restore overwrite an
			// existing ASDB_TEMP.
			SqlCommand restore = new SqlCommand("RESTORE DATABASE " + TEMP_DB_NAME + " FROM DISK = @backupFilePath"
				+ " WITH MOVE 'ASDB' TO @mdfFilePath, MOVE 'ASDB_log' TO @ldfFilePath, REPLACE");
			restore.Parameters.Add("@backupFilePath", SqlDbType.NVarChar, 300).Value = BackupFilePath;
			// With DatabaseFilePath D:\Data the files become D:\Data\ASDB_TEMP.mdf and
			// D:\Data\ASDB_TEMP_log.ldf; the folder is resolved on the SQL Server machine, because
			// the server writes these files.
			restore.Parameters.Add("@mdfFilePath", SqlDbType.NVarChar, 300).Value = DatabaseFilePath + "\\" + TEMP_DB_NAME + ".mdf";
			restore.Parameters.Add("@ldfFilePath", SqlDbType.NVarChar, 300).Value = DatabaseFilePath + "\\" + TEMP_DB_NAME + "_log.ldf";
			return ExecMasterCommands(restore);
		}

		/// <summary>
		/// バックアップのDBバージョンに応じて、一時データベースのテーブルを移行用データベースに反映する
		/// </summary>
		/// <param name="connection">移行用データベース(Conv)の接続</param>
		public void ApplyOldDatabaseExecTrans(DBConnection connection)
		{
			APLog.Print(APLog.LogCategory.TRACE, APLog.LogLevel.INFO, "SqlApplyOldDatabaseSetting.ApplyOldDatabaseExecTrans()");

			int backupVersion;
			if (!int.TryParse(BackupDBVersion, out backupVersion))
			{
				// A null, empty or non-numeric BackupDBVersion such as "v3" is reported as failure
				// 1 before any database is touched.
				Result = 1;
				return;
			}
			int dbVersion = int.Parse(DatabaseMaintenance.DB_VERSION);
			// For example, with a tool version of 7, a backup version of 9 gives 10, a backup
			// version of 7 gives NotApply, and a backup version of 5 falls through to the copy
			// below.
			if (backupVersion > dbVersion)
			{
				// 本ツールより新しいDBバージョン
				Result = 10;
				return;
			}
			if (backupVersion == dbVersion)
			{
				// 変換不要(呼び出し元で移行用データベースに復元する)
				Result = (int)MaintenanceRet.NotApply;
				return;
			}

			// 古いDBバージョン：一時データベースの全テーブルを移行用データベースにコピーする
			List<string> tables = new List<string>();
			// The three-part name lists the tables of ASDB_TEMP while the connection stays in its
			// own database, which is where the copies below are created.
			SqlDataReader sdr = connection.ExecQuery(new SqlCommand("SELECT name FROM " + TEMP_DB_NAME + ".sys.tables"));
			try
			{
				while (sdr.Read())
				{
					tables.Add(sdr.GetString(0));
				}
			}
			finally
			{
				// Closing in finally releases the reader even when Read or GetString throws; all
				// names are collected before any copy starts.
				sdr.Close();
			}
			foreach (string table in tables)
			{
				// Each name is bracket-quoted with every ] doubled, so a table named a]b becomes
				// [a]]b] and cannot end the identifier early.
				string name = "[" + table.Replace("]", "]]") + "]";
				// SELECT INTO creates the target table in the connection's current database and
				// copies columns and rows, but not keys, indexes or constraints; it fails if a
				// table of that name already exists there.
				connection.ExecCommand(new SqlCommand("SELECT * INTO " + name + " FROM " + TEMP_DB_NAME + ".dbo." + name));
			}
			// Result becomes ApplyOK only after every copy has run; if a copy throws, Result keeps
			// the value it held before, initially 1.
			Result = (int)MaintenanceRet.ApplyOK;
		}

		/// <summary>
		/// 移行用データベースと一時データベースを削除する
		/// </summary>
		public void DropConvDatabase()
		{
			APLog.Print(APLog.LogCategory.TRACE, APLog.LogLevel.INFO, "SqlApplyOldDatabaseSetting.DropConvDatabase()");

			SqlCommand drop = new SqlCommand("SP_DropConvDatabase");
			drop.CommandType = CommandType.StoredProcedure;
			// The IF EXISTS guard keeps this statement from failing when ASDB_TEMP was never
			// restored, but the statement does not run at all if the stored procedure before it
			// throws.
			SqlCommand dropTemp = new SqlCommand("IF EXISTS (SELECT name FROM sys.databases WHERE name = '" + TEMP_DB_NAME + "') DROP DATABASE " + TEMP_DB_NAME);
			// The RetValue is discarded, so a failed drop shows up only in the log.
			ExecMasterCommands(drop, dropTemp);
		}

		/// <summary>
		/// マスターDBでコマンドを順に実行する
		/// </summary>
		private RetValue ExecMasterCommands(params SqlCommand[] commands)
		{
			try
			{
				string conStr = SecureStringConverter.Decode(DBConnection.GetConnectionString(MASTER_DB_NAME));
				using (SqlConnection conn = new SqlConnection(conStr))
				{
					conn.Open();
					foreach (SqlCommand cmd in commands)
					{
						// Every command runs on this one connection to Master. As a result,
						// RESTORE and DROP never target the database the connection itself is
						// using, which SQL Server would refuse.
						cmd.Connection = conn;
						APLog.Print(APLog.LogCategory.SQL_TRACE, APLog.LogLevel.DEBUB, DBConnection.GetApLogString(cmd));
						cmd.ExecuteNonQuery();
					}
				}
				return RetValue.DBRetOk;
			}
			catch (SqlException sqlEx)
			{
				StringBuilder sb = new StringBuilder();
				// The log entry is the exception text followed by each entry of Errors, each one
				// preceded by |.
				sb.Append(sqlEx.ToString());
				for (int i = 0; i < sqlEx.Errors.Count; ++i)
				{
					sb.Append("|").Append(sqlEx.Errors[i].ToString());
				}
				APLog.Print(APLog.LogCategory.SQL_TRACE, APLog.LogLevel.ERR, sb.ToString());
				// Only SqlException is caught; other exceptions, such as an ArgumentException from
				// a malformed connection string, reach the caller.
				return RetValue.DBAccessErr;
			}
		}

		/// <summary>
		/// リソースを破棄する
		/// </summary>
		public void Dispose()
		{
			GC.SuppressFinalize(this);
		}
	}
}
