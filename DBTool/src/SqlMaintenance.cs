/*
 * Runs a fixed set of SQL Server commands, built once in InitializeComponent, for a maintenance
 * tool: reading the version stamp inside a backup file, rewriting the T_MVERSION table, changing
 * the xp_cmdshell state, and restoring a backup into a separate ASDB_conv database. Callers set
 * the path and version properties first and then call a method. Most methods report through the
 * Result property rather than a return value. ImportConvDBData, ChangeCmdShell and
 * CreateSPASDBconv open their own connection into the shared _conn field and close it in finally;
 * the version-table methods run on a DBConnection the caller passes in. CreateSPASDBconv creates,
 * when absent, the procedures in master that ImportConvDBData executes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.ComponentModel;

using Lorvolin.Bus.Asx.FW.Common;
using Lorvolin.Bus.Asx.FW.APLogLib;
using Lorvolin.Bus.Asx.FW.DBConnectionLib;
using Lorvolin.Bus.Asx.FW.RegistryLib;


namespace DBTool
{
	/// <summary>
	/// SqlMaintenance の概要の説明です。
	/// </summary>
	public class SqlMaintenance : System.ComponentModel.Component
	{
		#region フィールド

		#region DBMTmpViewForm.csと共通
		/// <summary>ファイルパス</summary>
		private string _filePath;
		/// <summary>ターログファイルパス</summary>
		private string _tlFilePath;
		/// <summary>テーブルをCSVファイルに変換したファイルパス</summary>
		private string _csvFilePath;
		/// <summary>DBのxmlスキーマ(テーブル設計のxmlファイル)</summary>
		private string _xmlFilePath;
		/// <summary>表示言語設定値</summary>
		private string _languageValue;
		/// <summary>日付形式設定値</summary>
		private int _dateFormatValue;
		/// <summary>時間形式設定値</summary>
		private int _hourFormatValue;
		/// <summary>処理結果</summary>
		/// <remarks>0:正常終了、1：処理失敗、2：接続失敗、3：タイムアウト</remarks>
		private int _result;
		/// <summary>DB接続</summary>
		private SqlConnection _conn;
		/// <summary>カラー設定</summary>
		/// <remarks>1:8色、2:2万6千色</remarks>
		private int _colorType;
		/// <summary>画面分割設定</summary>
		/// <remarks>1:縮小、2:切替え</remarks>
		private int _imageDisplayMethod;
		private const int FIELD_COUNT_REGISTRY = 4;
		#endregion

		#region フィールド
		/// <summary>BackUpファイルを取得するためのコマンドファイル置き場</summary>
		private string _BackupCommandFilePath;
		/// <summary>フィールド</summary>
		private string _datafilePath;
		/// <summary>フィールド</summary>
		private string _backUpName;
		/// <summary>
		/// Tool distinction and DB version split out of a backup's internal name by
		/// SplitBackUpName; read through BackupExeDistinction and BackupDBVersion, and kept from
		/// the last successful split when a later split fails.
		/// </summary>
		private string _backupExeDistinction;
		private string _backupDbVersion;
		private int _logCount;
		/// <summary>
		/// Values that AddVersionInfo writes into T_MVERSION; they are set through ExeDistinction
		/// and DBVersion and are separate from the Backup* fields above.
		/// </summary>
		private string _exeDistinction;
		private string _dbVersion;
		private const int TIME_OUT_NUM = 200;
		/// <summary>タイムアウト時間定義（タイムアウトしない）</summary>
		private const int TIME_OUT_NUM_MAX = int.MaxValue;

		#endregion
		#region フィールド(254sp10移行後に除去予定)
		/// <summary>フィールド</summary>
		private int _audioLivePlay;
		/// <summary>フィールド</summary>
		private int _opeMonitorMax;
		/// <summary>フィールド</summary>
		private int _liveMonitorMax;
		/// <summary>フィールド</summary>
		private int _HD300RefreshRate;
		/// <summary>フィールド</summary>
		private int _opeStartMonitor;
		/// <summary>フィールド</summary>
		private int _outerInterface;
		/// <summary>フィールド</summary>
		private int _outerInterfacePort;
		/// <summary>フィールド</summary>
		private int _smoothFastPlay;
		/// <summary>フィールド</summary>
		private int _fishEyeDecodeMode;
		/// <summary>フィールド</summary>
		private int _faceSearchMonitorStarter;
		/// <summary>フィールド</summary>
		private int _smoothView;
		/// <summary>フィールド</summary>
		private int _logo;
		/// <summary>フィールド</summary>
		private int _halftone;
		/// <summary>フィールド</summary>
		private int _fullrange;
		/// <summary>フィールド</summary>
		private int _drawmode;
		/// <summary>フィールド</summary>
		private int _micVolume;
		/// <summary>フィールド</summary>
		private int _useDisplaySize;
		/// <summary>フィールド</summary>
		private int _panelBar;
		/// <summary>フィールド</summary>
		private int _hierarchyMode;
		/// <summary>フィールド</summary>
		private int _playContinue;
		/// <summary>フィールド</summary>
		private const int OPE_MONITOR_MAX = 16;
		/// <summary>フィールド</summary>
		private const int LIVE_MONITORE_MIN = 0;

		#endregion

		/// <summary>マスターDB名</summary>
		private const string MASTER_DB_NAME = "Master";

		/// <summary>INITIAL CATALOGデフォルト名</summary>
		private const string DEFAULT_DB_NAME = "Default";

		/// <summary>
		/// Each command gets its text and parameters once, in InitializeComponent; every call
		/// reuses the same instance and overwrites only the parameters it needs, so a value stays
		/// in place until a later call sets it again.
		/// </summary>
		private System.Data.SqlClient.SqlCommand spDataExport;
		private System.Data.SqlClient.SqlCommand spLogExport;
		private System.Data.SqlClient.SqlCommand spDataImport;
		private System.Data.SqlClient.SqlCommand spLogImport;
		private System.Data.SqlClient.SqlCommand spTlDataExport;
		private System.Data.SqlClient.SqlCommand spTlDataImport;
		private System.Data.SqlClient.SqlCommand sqlGetRegistrySetting;
		private System.Data.SqlClient.SqlCommand spDropRegistryTable;
		private System.Data.SqlClient.SqlCommand spTruncateLogInfo;
		private System.Data.SqlClient.SqlCommand spGetBackUpVersion;
		private System.Data.SqlClient.SqlCommand spXpCmdShell;
		private System.Data.SqlClient.SqlCommand sqlGetLogInfoCount;
		private System.Data.SqlClient.SqlCommand sqlGetVersionInfo;
		private System.Data.SqlClient.SqlCommand sqlDelVersionInfo;
		private System.Data.SqlClient.SqlCommand sqlAddVersionInfo;
		/// <summary>
		/// Design-time connection attached to some commands; CreateSPASDBconv swaps it for a
		/// freshly opened connection before executing.
		/// </summary>
		private System.Data.SqlClient.SqlConnection sqlConnection4;
		private System.Data.SqlClient.SqlCommand sqlUpdateCommandInfo;
		private System.Data.SqlClient.SqlCommand spConvDataImport;
		private System.Data.SqlClient.SqlCommand sqlCreateSPASDBconv;


		#endregion
		#region プロパティ

		#region 共通プロパティ

		/// <summary>
		/// ファイルパス
		/// </summary>
		public string FilePath
		{
			// Backup file path: ImportConvDBData sends it as @backUpFilePath and GetBackUpName as
			// @filePath, so it must be set before either runs.
			get {return _filePath;}
			set {_filePath = value;}
		}

		/// <summary>
		/// ターログファイルパス
		/// </summary>
		public string TlFilePath
		{
			get {return _tlFilePath;}
			set {_tlFilePath = value;}
		}

		/// <summary>
		/// データファイルパス
		/// </summary>
		public string DataFilePath
		{
			// Sent as @dataFilePath (NVarChar 300) and used by SP_CreateConvDataBase as the folder
			// for the restored files; for D:\Data they become D:\Data\ASDB_conv.mdf and
			// D:\Data\ASDB_conv_log.ldf.
			get {return _datafilePath;}
			set {_datafilePath = value;}
		}

		/// <summary>
		/// テーブルをCSVファイルに変換したファイルパス
		/// </summary>
		public string CsvFilePath
		{
			get {return _csvFilePath;}
			set {_csvFilePath = value;}
		}

		/// <summary>
		/// DBのxmlスキーマ
		/// </summary>
		public string XmlFilePath
		{
			get{return _xmlFilePath;}
			set {_xmlFilePath = value;}
		}

		/// <summary>
		/// 表示言語設定値
		/// </summary>
		/// <remarks>Japanese／English／ChineseSimp／Korean</remarks>
		public string LanguageValue
		{
			get {return _languageValue;}
			set {_languageValue = value;}
		}

		/// <summary>
		/// 日付形式設定値
		/// </summary>
		/// <remarks>0:yyyy/MM/dd、/1:MM/dd/yyyy、/2:dd/MM/yyyy</remarks>
		public int DateFormatValue
		{
			get {return _dateFormatValue;}
			set	{_dateFormatValue = value;}
		}

		/// <summary>
		/// 時間形式設定値
		/// </summary>
		/// <remarks>0:12時間、/1:24時間</remarks>
		public int HourFormatValue
		{
			get { return _hourFormatValue; }
			set { _hourFormatValue = value; }
		}

		/// <summary>
		/// ツール区別
		/// </summary>
		public string ExeDistinction
		{
			get {return _exeDistinction;}
			set {_exeDistinction = value;}
		}

		/// <summary>
		/// DBバージョン
		/// </summary>
		public string DBVersion
		{
			get { return _dbVersion; }
			set { _dbVersion = value; }
		}

		/// <summary>
		/// ログ情報件数
		/// </summary>
		public int LogCount
		{
		  get {return _logCount;}
		  set {_logCount = value;}
		}

		/// <summary>
		/// 処理結果
		/// </summary>
		/// <remarks>0:正常終了、1：処理失敗、2：接続失敗、3：タイムアウト</remarks>
		public int Result
		{
			// ImportConvDBData, ChangeCmdShell and CreateSPASDBconv set this to
			// MaintenanceRet.ExceptionError first and overwrite it only when the command completes
			// or a SqlException is caught, so ExceptionError left behind means some other
			// exception interrupted the call.
			set { _result = value; }
			get { return _result; }
		}

		/// <summary>
		/// カラータイプ
		/// </summary>
		public int ColorType
		{
			get { return _colorType; }
			set { _colorType = value; }
		}

		/// <summary>
		/// 画面分割表示方法
		/// </summary>
		public int ImageDisplayMethod
		{
			get { return _imageDisplayMethod; }
			set { _imageDisplayMethod = value; }
		}

		#endregion

		#region バックアップファイル情報取得

		/// <summary>
		/// 復元時のDBバージョン
		/// </summary>
		public string BackupDBVersion
		{
			// Filled only by a GetVersionExecTrans whose split succeeds; null until then.
			get{ return _backupDbVersion; }
		}

		/// <summary>
		/// 復元時のツール区別
		/// </summary>
		public string BackupExeDistinction
		{
			get{ return _backupExeDistinction; }
		}
		#endregion

		public string BackupCommandFilePath
		{
			get
			{
				return this._BackupCommandFilePath;
			}
			set
			{
				this._BackupCommandFilePath = value;
			}
		}

		/// <summary>
		/// FrmSystemConfig.cs オーディオ ライブで再生時出力する
		/// </summary>
		/// <remarks>0:しない、1:する</remarks>
		public int AudioLivePlay
		{
			get { return this._audioLivePlay; }
			set { this._audioLivePlay = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs モニタ数（同時操作）
		/// </summary>
		/// <remarks>1～16</remarks>
		public int OpeMonitorMax
		{
			get { return this._opeMonitorMax; }
			set { this._opeMonitorMax = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs モニタ数（ライブ）
		/// </summary>
		/// <remarks>1～16</remarks>
		public int LiveMonitorMax
		{
			get { return this._liveMonitorMax; }
			set { this._liveMonitorMax = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs HD-300 表示リフレッシュレート
		/// </summary>
		/// <remarks>0:30Hz、1:60Hz</remarks>
		public int HD300RefreshRate
		{
			get { return this._HD300RefreshRate; }
			set { this._HD300RefreshRate = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs 操作モニタの起動
		/// </summary>
		/// <remarks>0:起動しない、1:起動する</remarks>
		public int OpeStartMonitor
		{
			get { return this._opeStartMonitor; }
			set { this._opeStartMonitor = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs 外部ﾎﾟｰﾄ制御
		/// </summary>
		/// <remarks>0:しない、1:する </remarks>
		public int OuterInterface
		{
			get { return this._outerInterface; }
			set { this._outerInterface = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs ポート番号
		/// </summary>
		/// <remarks>0～65535</remarks>
		public int OuterInterfacePort
		{
			get { return this._outerInterfacePort; }
			set { this._outerInterfacePort = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs 高速再生時の動画デコード
		/// </summary>
		/// <remarks>0:しない、1:する </remarks>
		public int SmoothFastPlay
		{
			get { return this._smoothFastPlay; }
			set { this._smoothFastPlay = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs 魚眼画像のデコード方式
		/// </summary>
		/// <remarks>0:平面視、1:複合型、2:魚眼、3:4PTZ7VIEW、4～22以降予約 </remarks>
		public int FishEyeDecodeMode
		{
			get { return this._fishEyeDecodeMode; }
			set { this._fishEyeDecodeMode = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs 顔サーチモニタの起動
		/// </summary>
		/// <remarks>0:起動しない、1:起動する </remarks>
		public int FaceSearchMonitorStarter
		{
			get { return this._faceSearchMonitorStarter; }
			set { this._faceSearchMonitorStarter = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs スムーズビュー
		/// </summary>
		/// <remarks>99,0～99 0:しない </remarks>
		public int SmoothView
		{
			get { return this._smoothView; }
			set { this._smoothView = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs ロゴ表示の起動
		/// </summary>
		/// <remarks>0:しない、1:する </remarks>
		public int Logo
		{
			get { return this._logo; }
			set { this._logo = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs ハーフトーン
		/// </summary>
		/// <remarks>0:しない、1:する </remarks>
		public int Halftone
		{
			get { return this._halftone; }
			set { this._halftone = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs フルレンジ
		/// </summary>
		/// <remarks>0:しない、1:する </remarks>
		public int Fullrange
		{
			get { return this._fullrange; }
			set { this._fullrange = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs ドローモード
		/// </summary>
		/// <remarks>0:標準、1:高品質 </remarks>
		public int Drawmode
		{
			get { return this._drawmode; }
			set { this._drawmode = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs マイクボリューム
		/// </summary>
		/// <remarks>0～15 </remarks>
		public int MicVolume
		{
			get { return this._micVolume; }
			set { this._micVolume = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs 画像表示サイズを使用する
		/// </summary>
		/// <remarks>0:しない、1:する </remarks>
		public int UseDisplaySize
		{
			get { return this._useDisplaySize; }
			set { this._useDisplaySize = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs 再生画面下部の情報表示
		/// </summary>
		/// <remarks>0:しない、1:日時表示、2～23以降予約 </remarks>
		public int PanelBar
		{
			get { return this._panelBar; }
			set { this._panelBar = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs 表示モード
		/// </summary>
		/// <remarks>0:標準、1:可変、2～19以降予約 </remarks>
		public int HierarchyMode
		{
			get { return this._hierarchyMode; }
			set { this._hierarchyMode = value; }
		}

		/// <summary>
		/// FrmSystemConfig.cs 連続再生
		/// </summary>
		/// <remarks>0:しない、1:する</remarks>
		public int PlayContinue
		{
			get { return this._playContinue; }
			set { this._playContinue = value; }
		}


		#endregion

		#region プロシージャ

		#region メソッド

		#region コンストラクタ
		/// <summary>
		/// The command objects exist only after InitializeComponent has built them, so every
		/// instance builds them here before any method can run.
		/// </summary>
		public SqlMaintenance()
		{
			InitializeComponent();
		}
		#endregion

		#endregion

		#region イベント(AsLaunchTool.csからコピー)

		/// <summary>
		/// 移行用データファイル インポート処理
		/// </summary>
		public void ImportConvDBData()
		{

			APLog.Print(
				APLog.LogCategory.TRACE,
				APLog.LogLevel.INFO,
				"SqlMaintenance.ImportConvDbDataExecTrans()");

			SqlDataReader sdr = null;
			Result = (int)MaintenanceRet.ExceptionError;

			// This outer try exists so that its finally can close the reader; every exception
			// caught here is rethrown.
			try
			{
				SqlCommand cmd = this.spConvDataImport;
				cmd.Parameters["@backUpFilePath"].Value = this.FilePath;
				cmd.Parameters["@dataFilePath"].Value = this.DataFilePath;

				try
				{
					// The restore procedures live in master, where CreateSPASDBconv creates them,
					// so the connection opens against the master catalog name.
					string conStr = SecureStringConverter.Decode(DBConnection.GetConnectionString(MASTER_DB_NAME));
					_conn = new SqlConnection(conStr);
					if(_conn == null)
						throw new ArgumentNullException("_conn");
					_conn.Open();
					cmd.Connection = _conn;
					// int.MaxValue seconds leaves the restore effectively unbounded, while the
					// default 30-second SqlCommand timeout could cut off a long restore with a
					// SqlException.
					cmd.CommandTimeout = TIME_OUT_NUM_MAX;	//タイムアウトしない
					APLog.Print(
						APLog.LogCategory.SQL_TRACE,
						APLog.LogLevel.DEBUB,
						DBConnection.GetApLogString(cmd));

					sdr = cmd.ExecuteReader();

					// No rows are read; the reader is closed at once because ADO.NET fills the
					// ReturnValue parameter @result only after its reader is closed.
					sdr.Close();
					// Return code of SP_RestoreConvDataBase as the script in InitializeComponent
					// defines it: 0 on success, 1 when the existence check, drop or restore step
					// fails.
					this.Result = (int)cmd.Parameters["@result"].Value;
				}
				catch(SqlException sqlEx)
				{
					StringBuilder sb = new StringBuilder();
					sb.Append(sqlEx.ToString());
					for(Int32 i=0; i< sqlEx.Errors.Count; ++i)
					{
						// Error.Count > 1の場処理を繰り返す
						sb.Append("|").Append(sqlEx.Errors[i].ToString());
					}
					APLog.Print(
						APLog.LogCategory.SQL_TRACE,
						APLog.LogLevel.ERR,
						sb.ToString());

					// A SqlException, from connecting or from the procedure, is logged with each
					// entry of Errors joined by '|' and reported only through Result, not thrown.
					this.Result = Const.DB_RESULT_ERROR;
				}
				catch
				{
					// Any other exception reaches the caller with Result still at ExceptionError.
					throw;
				}
				finally
				{
					// _conn is overwritten by each method that opens a connection, so it is closed
					// here before the next method replaces it.
					if(_conn != null)
						_conn.Close();
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				if(sdr != null && !sdr.IsClosed)
					sdr.Close();
			}
		}

		/// <summary>
		/// バックアップファイルからのDBバージョン取得
		/// </summary>
		/// <remarks>
		/// FoxProのDBバージョン取得を元に処理を作成
		/// バックアップファイルのリストアから内部名称を取得します。
		/// その後、分解してツール区別とDBバージョンを保持します。
		/// </remarks>
		/// <param name="connection"></param>
		public  void GetVersionExecTrans(DBConnection connection)
		{
			// An exception from GetBackUpName, including its ArgumentException for a nonzero
			// @result, leaves this method and Result keeps its earlier value.
			APLog.Print(
				APLog.LogCategory.TRACE,
				APLog.LogLevel.INFO,
				"SqlMaintenance.GetVersionInfoExecTrans()");
			//DB内部バージョン＆ツール区別を取得する
			GetBackUpName(connection, out _backUpName);
			// The name must split into exactly two parts at '-': "X-12" gives Result
			// DB_RESULT_SUCCESS, BackupExeDistinction "X" and BackupDBVersion "12"; "X-1-2" falls
			// through and Result becomes 9.
			if(SplitBackUpName(_backUpName))
			{
				this.Result = Const.DB_RESULT_SUCCESS;
				return;
			}

			// 指定された復元ファイルは、AS.NETで登録した復元ファイルではありません。別の復元ファイルを指定して下さい。
			this.Result = 9;

		}


		/// <summary>
		/// xp_cmdshell起動状態変更
		/// </summary>
		/// <remarks>FoxProのauto_setAdvancedState(i)を元に作成</remarks>
		/// <param name="stateFlag">状態フラグ</param>
		public void ChangeCmdShell(int stateFlag)
		{
			APLog.Print(
				APLog.LogCategory.TRACE,
				APLog.LogLevel.INFO,
				"SqlMaintenance.ChangeXpCmdShell()");

			SqlDataReader sdr = null;
			this.Result = (int)MaintenanceRet.ExceptionError;

			try
			{
				SqlCommand cmd = this.spXpCmdShell;
				// stateFlag goes to SP_XpCmdShellStateChange unchanged; the procedure decides what
				// each value does.
				cmd.Parameters["@stateFlag"].Value = stateFlag;

				try
				{
					// Unlike the conversion methods, this one connects with the Default catalog
					// name and keeps the command's default timeout.
					string conStr = SecureStringConverter.Decode(DBConnection.GetConnectionString(DEFAULT_DB_NAME));
					_conn = new SqlConnection(conStr);
					if(_conn == null)
						throw new ArgumentNullException("_conn");
					_conn.Open();
					cmd.Connection = _conn;

					APLog.Print(
						APLog.LogCategory.SQL_TRACE,
						APLog.LogLevel.DEBUB,
						DBConnection.GetApLogString(cmd));

					sdr = cmd.ExecuteReader();

					sdr.Close();

					// Return code of the procedure, readable only now that the reader is closed.
					this.Result = (int)cmd.Parameters["@result"].Value;
				}
				catch(SqlException sqlEx)
				{
					StringBuilder sb = new StringBuilder();
					sb.Append(sqlEx.ToString());
					for(int i=0; i< sqlEx.Errors.Count; ++i)
					{
						// Error.Count > 1の場処理を繰り返す
						sb.Append("|").Append(sqlEx.Errors[i].ToString());
					}
					APLog.Print(
						APLog.LogCategory.SQL_TRACE,
						APLog.LogLevel.ERR,
						sb.ToString());

					this.Result = Const.DB_RESULT_ERROR;
				}
				catch
				{
					throw;
				}
				finally
				{
					if(_conn != null)
						_conn.Close();
				}
			}
			catch(Exception e)
			{
			  	// Unlike the other methods, this catch logs and swallows every non-SQL exception,
			  	// so callers learn of it only from Result staying at ExceptionError.
			  	APLog.Print(APLog.LogCategory.TRACE, APLog.LogLevel.ERR, e.ToString());
			}
			finally
			{
				if(sdr != null && !sdr.IsClosed)
					sdr.Close();
			}


		}

		/// <summary>
		/// DBバックアップファイルからの取得
		/// <remarks>
		/// FoxProのDbVersion取得を元に処理を作成
		/// </remarks>
		/// </summary>
		/// <param name="connection">接続情報</param>
		/// <param name="backUpName">バックアップファイル内部名称</param>
		private void GetBackUpName(DBConnection connection, out string backUpName)
		{
			APLog.Print(
				APLog.LogCategory.TRACE,
				APLog.LogLevel.INFO,
				"SqlMaintenance.GetBackUpName()");

			// The caller's DBConnection runs the command, so this method neither opens nor closes
			// a connection.
			if(connection == null)
				throw new ArgumentNullException("connection");

			SqlDataReader sdr = null;
			backUpName = "";

			try
			{
				SqlCommand cmd = spGetBackUpVersion;
				cmd.Parameters["@filePath"].Value = FilePath;
				// @backUpName is an Output parameter (VarChar 128); it starts empty and the
				// procedure writes the internal name into it.
				cmd.Parameters["@backUpName"].Value = "";

				sdr = connection.ExecQuery(cmd);
				sdr.Close();

				// @result is the procedure's return value; anything but DB_RESULT_SUCCESS becomes
				// the ArgumentException below, which the bare catch rethrows, leaving backUpName
				// as the empty string set above.
				if((int)cmd.Parameters["@result"].Value == Const.DB_RESULT_SUCCESS)
				{
					//バックアップファイル内部名称取得
					backUpName = cmd.Parameters["@backUpName"].Value.ToString();
				}
				else
				{
					throw new ArgumentException("バックアップファイル内部名称が取得できません");
				}
			}
			catch(SqlException sqlEx)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(sqlEx.Message);
				for(int i=0; i< sqlEx.Errors.Count; ++i)
				{
					// Error.Count > 1の場処理を繰り返す
					sb.Append("|").Append(sqlEx.Errors[i].ToString());
				}
				// Logs the message and each error, then rethrows; Result is left unchanged.
				APLog.Print(
					APLog.LogCategory.SQL_TRACE,
					APLog.LogLevel.ERR,
					sb.ToString());
				// 自分にスローする
				throw;
			}
			catch
			{
				// 自分にスローする
				throw;
			}
			finally
			{
				if(sdr != null && !sdr.IsClosed)
					sdr.Close();
			}
		}

		/// <summary>
		/// T_MVersionテーブルに情報を入力する。
		/// </summary>
		/// <param name="connection"></param>
		public void AddVersionInfo(DBConnection connection)
		{
			APLog.Print(
				APLog.LogCategory.TRACE,
				APLog.LogLevel.INFO,
				"SqlMaintenance.AddVersionInfo()");

			if(connection == null)
				throw new ArgumentNullException("connection");

			SqlDataReader sdr = null;

			try
			{
				SqlCommand cmd = this.sqlAddVersionInfo;
				// ExeDistinction and DBVersion must be set before this call, since the parsed
				// Backup* values are not used here.
				cmd.Parameters["@exeDistinction"].Value = this._exeDistinction;
				cmd.Parameters["@dbVersion"].Value = this._dbVersion;
				// T_MVersionにサーバしか入らないのでデフォルト設定する
				cmd.Parameters["@maxEquipmentNum"].Value = 0;
				cmd.Parameters["@maxCameraNum"].Value = 0;
				cmd.Parameters["@maxEncorderNum"].Value = 0;
				cmd.Parameters["@versionUpNum"].Value = 0;

				// ExecQuery hands back a reader even for this INSERT; it is closed at once because
				// no rows are read.
				sdr = connection.ExecQuery(cmd);
				sdr.Close();
			}
			catch(SqlException sqlEx)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(sqlEx.Message);
				for(int i=0; i< sqlEx.Errors.Count; ++i)
				{
					// Error.Count > 1の場処理を繰り返す
					sb.Append("|").Append(sqlEx.Errors[i].ToString());
				}
				APLog.Print(
					APLog.LogCategory.SQL_TRACE,
					APLog.LogLevel.ERR,
					sb.ToString());
				// 自分にスローする
				throw;
			}
			catch
			{
				// 自分にスローする
				throw;
			}
			finally
			{
				if(sdr != null && !sdr.IsClosed)
				{
					sdr.Close();
					sdr.Dispose();
				}
			}
		}

		/// <summary>
		/// T_MVersionからすべてのレコードを削除する
		/// </summary>
		/// <param name="connection"></param>
		public void DelVersionInfo(DBConnection connection)
		{
			APLog.Print(
				APLog.LogCategory.TRACE,
				APLog.LogLevel.INFO,
				"SqlMaintenance.DelVersionInfo()");

			if(connection == null)
				throw new ArgumentNullException("connection");

			SqlDataReader sdr = null;

			try
			{
				SqlCommand cmd = this.sqlDelVersionInfo;

				// Deletes every row of T_MVERSION with no filter, so a following AddVersionInfo
				// leaves the inserted row as the table's only content.
				sdr = connection.ExecQuery(cmd);
				sdr.Close();
				sdr.Dispose();
			}
			catch(SqlException sqlEx)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(sqlEx.Message);
				for(int i=0; i< sqlEx.Errors.Count; ++i)
				{
					// Error.Count > 1の場処理を繰り返す
					sb.Append("|").Append(sqlEx.Errors[i].ToString());
				}
				APLog.Print(
					APLog.LogCategory.SQL_TRACE,
					APLog.LogLevel.ERR,
					sb.ToString());
				// 自分にスローする
				throw;
			}
			catch
			{
				// 自分にスローする
				throw;
			}
			finally
			{
				if(sdr != null && !sdr.IsClosed)
				{
					sdr.Close();
					sdr.Dispose();
				}
			}
		}

		/// <summary>
		/// バックアップファイル内部名称を分解
		/// </summary>
		/// <remarks>
		/// FoxProのSplitVer,SplitExeDist を元に作成させていただきました。
		/// -で文字列を分解します。
		/// 分解したStringがSP_MVersionのデータに該当するかは呼び出し元で行います。
		/// </remarks>
		/// <param name="targetString">分解するStringクラス変数</param>
		/// <returns>false:: バックアップファイルの内部名称が不正</returns>
		private bool SplitBackUpName(string targetString)
		{
			APLog.Print(
				APLog.LogCategory.TRACE,
				APLog.LogLevel.INFO,
				"SplitBackUpName()");

			//基本となる情報が無い場合は処理中止
			try
			{
				// '-' で文字列分解
				string[] strBuf = targetString.Split('-');

				//存在レベルで判断
				if(strBuf.Length != 2)
				{
					// One part (no hyphen, including an empty string) or three or more parts
					// rejects the name; a null string makes Split throw, and the catch below also
					// returns false.
					return false;
				}

				//対象データ分割 '-'で分割
				_backupExeDistinction    = strBuf[0]; //exeDistinction
				_backupDbVersion         = strBuf[1]; //DBVersion
			}
			catch
			{
				// 分解に失敗した場合
				return false;
			}
			return true;
		}
		#endregion

		#region SP_ASDB_conv プロシージャ作成

		/// <summary>
		/// Runs one batch on master that creates each of four procedures only if it is absent:
		/// SP_DropConvDatabase, SP_CheckConvDataBase (drops an existing ASDB_conv),
		/// SP_CreateConvDataBase (restores the backup as ASDB_conv, moving logical files ASDB and
		/// ASDB_log) and SP_RestoreConvDataBase, which chains check and create and is what
		/// ImportConvDBData calls. A server that already has a procedure keeps it, so editing the
		/// script does not change it there.
		/// </summary>
		public void CreateSPASDBconv()
		{
			APLog.Print(
				APLog.LogCategory.TRACE,
				APLog.LogLevel.INFO,
				"SqlMaintenance.CreateSPASDBconv()");

			Result = (int)MaintenanceRet.ExceptionError;
			try
			{

				SqlCommand cmd = this.sqlCreateSPASDBconv;

				try
				{
					string conStr = SecureStringConverter.Decode(DBConnection.GetConnectionString(MASTER_DB_NAME));
					_conn = new SqlConnection(conStr);
					if(_conn == null)
						throw new ArgumentNullException("_conn");
					_conn.Open();
					// Replaces the design-time sqlConnection4 with a connection opened on master;
					// the script also starts with USE [master].
					cmd.Connection = _conn;
					cmd.CommandTimeout = TIME_OUT_NUM_MAX;	//タイムアウトしない
					APLog.Print(
						APLog.LogCategory.SQL_TRACE,
						APLog.LogLevel.DEBUB,
						DBConnection.GetApLogString(cmd));

					SqlDataReader sdr = cmd.ExecuteReader();
					// Closing the reader runs the rest of the script, so its errors surface here.
					sdr.Close();
					// The script returns no code, so success means only that it ran without a
					// SqlException.
					this.Result = Const.DB_RESULT_SUCCESS;
				}
				catch(SqlException sqlEx)
				{
					StringBuilder sb = new StringBuilder();
					sb.Append(sqlEx.ToString());
					for(int i=0; i< sqlEx.Errors.Count; ++i)
					{
						// Error.Count > 1の場処理を繰り返す
						sb.Append("|").Append(sqlEx.Errors[i].ToString());
					}
					APLog.Print(
						APLog.LogCategory.SQL_TRACE,
						APLog.LogLevel.ERR,
						sb.ToString());

					// A SqlException from any statement lands here; procedures created by earlier
					// statements in the batch stay in place.
					this.Result = Const.DB_RESULT_ERROR;
				}
				catch
				{
					throw;
				}
				finally
				{
					if(_conn != null)
						_conn.Close();
				}
			}
			catch
			{
				// Non-SQL failures propagate with Result left at ExceptionError.
				throw;
			}
		}

		#endregion

		#region コンポーネント デザイナで生成されたコード

		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SqlMaintenance));
			this.spDataExport = new System.Data.SqlClient.SqlCommand();
			this.spLogExport = new System.Data.SqlClient.SqlCommand();
			this.spDataImport = new System.Data.SqlClient.SqlCommand();
			this.spLogImport = new System.Data.SqlClient.SqlCommand();
			this.spTlDataExport = new System.Data.SqlClient.SqlCommand();
			this.spTlDataImport = new System.Data.SqlClient.SqlCommand();
			this.sqlGetRegistrySetting = new System.Data.SqlClient.SqlCommand();
			this.sqlConnection4 = new System.Data.SqlClient.SqlConnection();
			this.spDropRegistryTable = new System.Data.SqlClient.SqlCommand();
			this.spTruncateLogInfo = new System.Data.SqlClient.SqlCommand();
			this.spGetBackUpVersion = new System.Data.SqlClient.SqlCommand();
			this.spXpCmdShell = new System.Data.SqlClient.SqlCommand();
			this.sqlGetLogInfoCount = new System.Data.SqlClient.SqlCommand();
			this.sqlGetVersionInfo = new System.Data.SqlClient.SqlCommand();
			this.sqlDelVersionInfo = new System.Data.SqlClient.SqlCommand();
			this.sqlAddVersionInfo = new System.Data.SqlClient.SqlCommand();
			this.sqlUpdateCommandInfo = new System.Data.SqlClient.SqlCommand();
			this.spConvDataImport = new System.Data.SqlClient.SqlCommand();
			this.sqlCreateSPASDBconv = new System.Data.SqlClient.SqlCommand();
			// 
			// spDataExport
			// 
			this.spDataExport.CommandText = "SP_BackUpDataBase";
			this.spDataExport.CommandType = System.Data.CommandType.StoredProcedure;
			this.spDataExport.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
						new System.Data.SqlClient.SqlParameter("@languageValue", System.Data.SqlDbType.NVarChar, 100),
						new System.Data.SqlClient.SqlParameter("@filePath", System.Data.SqlDbType.NVarChar, 500),
						new System.Data.SqlClient.SqlParameter("@datetimeFormatValue", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@hourFormatValue", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@version", System.Data.SqlDbType.VarChar, 128),
						new System.Data.SqlClient.SqlParameter("@colorType", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@result", System.Data.SqlDbType.Int, 0, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null),
						new System.Data.SqlClient.SqlParameter("@audioLivePlay", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@hdRefreshRate", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@opeStartMonitor", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@imageDisplayMethod", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@outerInterface", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@outerInterfacePort", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@smoothFastPlay", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@fishEyeDecodeMode", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@faceSearchMonitorStarter", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@smoothView", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@logo", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@halftone", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@fullrange", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@drawmode", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@micvolume", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@usedisplaysize", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@panelBar", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@hierarchyMode", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@playContinue", System.Data.SqlDbType.Int)});
			// 
			// spLogExport
			// 
			this.spLogExport.CommandText = "SP_LogInfoExport";
			this.spLogExport.CommandType = System.Data.CommandType.StoredProcedure;
			this.spLogExport.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
						new System.Data.SqlClient.SqlParameter("@csvFilePath", System.Data.SqlDbType.NVarChar, 1000),
						new System.Data.SqlClient.SqlParameter("@xmlFilePath", System.Data.SqlDbType.NVarChar, 1000),
						new System.Data.SqlClient.SqlParameter("@connectionString", System.Data.SqlDbType.NVarChar, 1000),
						new System.Data.SqlClient.SqlParameter("@result", System.Data.SqlDbType.Int, 0, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null),
						new System.Data.SqlClient.SqlParameter("@bcpFilePath", System.Data.SqlDbType.NVarChar, 1000)});
			// 
			// spDataImport
			// 
			this.spDataImport.CommandText = "SP_RestorDataBase";
			this.spDataImport.CommandType = System.Data.CommandType.StoredProcedure;
			this.spDataImport.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
						new System.Data.SqlClient.SqlParameter("@filePath", System.Data.SqlDbType.NVarChar, 500),
						new System.Data.SqlClient.SqlParameter("@DataBasePath", System.Data.SqlDbType.NVarChar, 500),
						new System.Data.SqlClient.SqlParameter("@result", System.Data.SqlDbType.Int, 0, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null)});
			// 
			// spLogImport
			// 
			this.spLogImport.CommandText = "SP_LogInfoImport";
			this.spLogImport.CommandType = System.Data.CommandType.StoredProcedure;
			this.spLogImport.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
						new System.Data.SqlClient.SqlParameter("@csvFilePath", System.Data.SqlDbType.NVarChar, 1000),
						new System.Data.SqlClient.SqlParameter("@xmlFilePath", System.Data.SqlDbType.NVarChar, 1000),
						new System.Data.SqlClient.SqlParameter("@connectionString", System.Data.SqlDbType.NVarChar, 1000),
						new System.Data.SqlClient.SqlParameter("@result", System.Data.SqlDbType.Int, 0, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null),
						new System.Data.SqlClient.SqlParameter("@bcpFilePath", System.Data.SqlDbType.NVarChar, 1000)});
			// 
			// spTlDataExport
			// 
			this.spTlDataExport.CommandText = "SP_BackUpTlDataBase";
			this.spTlDataExport.CommandType = System.Data.CommandType.StoredProcedure;
			this.spTlDataExport.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
						new System.Data.SqlClient.SqlParameter("@filePath", System.Data.SqlDbType.NVarChar, 500),
						new System.Data.SqlClient.SqlParameter("@version", System.Data.SqlDbType.VarChar, 128),
						new System.Data.SqlClient.SqlParameter("@result", System.Data.SqlDbType.Int, 0, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null)});
			// 
			// spTlDataImport
			// 
			this.spTlDataImport.CommandText = "SP_RestorTlDataBase";
			this.spTlDataImport.CommandType = System.Data.CommandType.StoredProcedure;
			this.spTlDataImport.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
						new System.Data.SqlClient.SqlParameter("@filePath", System.Data.SqlDbType.NVarChar, 500),
						new System.Data.SqlClient.SqlParameter("@DataBasePath", System.Data.SqlDbType.NVarChar, 500),
						new System.Data.SqlClient.SqlParameter("@result", System.Data.SqlDbType.Int, 0, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null)});
			// 
			// sqlGetRegistrySetting
			// 
			this.sqlGetRegistrySetting.CommandText = @"SELECT          T_TREGISTRY_SETTING.*
FROM            T_TREGISTRY_SETTING";
			this.sqlGetRegistrySetting.Connection = this.sqlConnection4;
			// 
			// sqlConnection4
			// 
			this.sqlConnection4.ConnectionString = "Data Source=(local)\\ASM200;Initial Catalog=ASDB;Persist Security Info=True";
			this.sqlConnection4.FireInfoMessageEventOnUserErrors = false;
			// 
			// spDropRegistryTable
			// 
			this.spDropRegistryTable.CommandText = "SP_DropRegistryTable";
			this.spDropRegistryTable.CommandType = System.Data.CommandType.StoredProcedure;
			this.spDropRegistryTable.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
						new System.Data.SqlClient.SqlParameter("@result", System.Data.SqlDbType.Int, 0, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null)});
			// 
			// spTruncateLogInfo
			// 
			this.spTruncateLogInfo.CommandText = "SP_LogInfoTruncate";
			this.spTruncateLogInfo.CommandType = System.Data.CommandType.StoredProcedure;
			this.spTruncateLogInfo.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
						new System.Data.SqlClient.SqlParameter("@result", System.Data.SqlDbType.Int, 0, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null)});
			// 
			// spGetBackUpVersion
			// 
			this.spGetBackUpVersion.CommandText = "SP_GetBackUpVersion";
			this.spGetBackUpVersion.CommandType = System.Data.CommandType.StoredProcedure;
			this.spGetBackUpVersion.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
						new System.Data.SqlClient.SqlParameter("@filePath", System.Data.SqlDbType.NVarChar, 500),
						new System.Data.SqlClient.SqlParameter("@backUpName", System.Data.SqlDbType.VarChar, 128, System.Data.ParameterDirection.Output, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null),
						new System.Data.SqlClient.SqlParameter("@result", System.Data.SqlDbType.Int, 0, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null)});
			// 
			// spXpCmdShell
			// 
			this.spXpCmdShell.CommandText = "SP_XpCmdShellStateChange";
			this.spXpCmdShell.CommandType = System.Data.CommandType.StoredProcedure;
			this.spXpCmdShell.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
						new System.Data.SqlClient.SqlParameter("@stateFlag", System.Data.SqlDbType.Int),
						new System.Data.SqlClient.SqlParameter("@result", System.Data.SqlDbType.Int, 0, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null)});
			// 
			// sqlGetLogInfoCount
			// 
			this.sqlGetLogInfoCount.CommandText = @"SELECT          COUNT(*) AS COUNT
FROM            T_TLOG_INFO";
			// 
			// sqlGetVersionInfo
			// 
			this.sqlGetVersionInfo.CommandText = resources.GetString("sqlGetVersionInfo.CommandText");
			this.sqlGetVersionInfo.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
						new System.Data.SqlClient.SqlParameter("@exeDistinction", System.Data.SqlDbType.NVarChar, 100, "EXE_DISTINCTION"),
						new System.Data.SqlClient.SqlParameter("@dbVersion", System.Data.SqlDbType.NVarChar, 100, "DB_VERSION")});
			// 
			// sqlDelVersionInfo
			// 
			this.sqlDelVersionInfo.CommandText = "DELETE FROM T_MVERSION";
			// 
			// sqlAddVersionInfo
			// 
			this.sqlAddVersionInfo.CommandText = @"INSERT INTO T_MVERSION
 (EXE_DISTINCTION, DB_VERSION, MAX_EQUIPMENT_NUM, MAX_CAMERA_NUM, MAX_ENCORDER_NUM, VERSION_UP_NUM)
VALUES (@exeDistinction, @dbVersion, @maxEquipmentNum, @maxCameraNum, @maxEncorderNum, @versionUpNum)";
			this.sqlAddVersionInfo.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
						new System.Data.SqlClient.SqlParameter("@exeDistinction", System.Data.SqlDbType.NVarChar, 100, "EXE_DISTINCTION"),
						new System.Data.SqlClient.SqlParameter("@dbVersion", System.Data.SqlDbType.NVarChar, 100, "DB_VERSION"),
						new System.Data.SqlClient.SqlParameter("@maxEquipmentNum", System.Data.SqlDbType.Int, 4, "MAX_EQUIPMENT_NUM"),
						new System.Data.SqlClient.SqlParameter("@maxCameraNum", System.Data.SqlDbType.Int, 4, "MAX_CAMERA_NUM"),
						new System.Data.SqlClient.SqlParameter("@maxEncorderNum", System.Data.SqlDbType.Int, 4, "MAX_ENCORDER_NUM"),
						new System.Data.SqlClient.SqlParameter("@versionUpNum", System.Data.SqlDbType.Int, 4, "VERSION_UP_NUM")});
			// 
			// sqlUpdateCommandInfo
			// 
			this.sqlUpdateCommandInfo.CommandText = @"INSERT INTO T_MENABLE_COMMAND_INFO
                      (OPERATE_LEVEL, COMMAND_CATEGORY_NAME)
VALUES         (@commandLevel, N'audio')";
			this.sqlUpdateCommandInfo.Connection = this.sqlConnection4;
			this.sqlUpdateCommandInfo.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
						new System.Data.SqlClient.SqlParameter("@commandLevel", System.Data.SqlDbType.Int, 4, "OPERATE_LEVEL")});
			// 
			// spConvDataImport
			// 
			this.spConvDataImport.CommandText = "SP_RestoreConvDataBase";
			this.spConvDataImport.CommandType = System.Data.CommandType.StoredProcedure;
			this.spConvDataImport.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
						new System.Data.SqlClient.SqlParameter("@backUpFilePath", System.Data.SqlDbType.NVarChar, 300),
						new System.Data.SqlClient.SqlParameter("@dataFilePath", System.Data.SqlDbType.NVarChar, 300),
						new System.Data.SqlClient.SqlParameter("@result", System.Data.SqlDbType.Int, 0, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null)});
			// 
			// sqlCreateSPASDBconv
			// 
			this.sqlCreateSPASDBconv.CommandText = @"USE [master]
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SP_DropConvDatabase]') AND type in (N'P', N'PC'))
BEGIN
EXEC dbo.sp_executesql @statement = N'
-- =============================================
--	SP_DropConvDatabase
--	1.機能 移行用データベース削除を行う
--	2.戻り値	処理結果		 0:正常終了
--								 1:異常
-- =============================================
CREATE PROCEDURE [dbo].[SP_DropConvDatabase] AS
BEGIN
	Begin
	    if exists (select name from sys.databases where name = ''ASDB_conv'')
	    Drop Database ASDB_conv
	End
   ------------------------------------------------
	-- 戻り値
   ------------------------------------------------
   Declare @retValue int
	If @@ERROR <> 0
	Begin
			Print ''SP_DropConvDatabase : Drop Error''
			Return(1)				--異常復帰
	End
	--ASDB_conv削除成功
	Set @retValue = 0
   Print ''SP_DropConvDatabase : Drop Success!''
   Return @retValue
END
'
END
 SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SP_CheckConvDataBase]') AND type in (N'P', N'PC'))
BEGIN
EXEC dbo.sp_executesql @statement = N'
-- =============================================
--	SP_CheckConvDataBase
--	1.機能 移行用データベースの存在チェックを行う
--	2.戻り値	処理結果		 0:正常終了
--								 1:異常
-- =============================================
CREATE PROCEDURE [dbo].[SP_CheckConvDataBase] AS
BEGIN
	SET NOCOUNT ON;
	------------------------------------------------
	-- 戻り値
	------------------------------------------------
	Declare @retValue int
	------------------------------------------------
	-- 初期化
	------------------------------------------------
	Set @retValue = -1
	-- ASDB_convがあるか確認
	if Exists (Select Name From sys.databases Where Name = ''ASDB_conv'')
        Begin
			-- 存在する場合は存在するダミーデータベース削除
			Exec @retValue = SP_DropConvDatabase
           If @retValue <> 0
           Begin
				Print ''SP_CheckConvDataBase : SP_DropConvDataBase Error''
				--テーブル削除
				Return(1)				--異常復帰
			End
		End
	else
		-- 存在しない
		Set @retValue = 0
	return @retValue
END
'
END
 SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SP_CreateConvDataBase]') AND type in (N'P', N'PC'))
BEGIN
EXEC dbo.sp_executesql @statement = N'
-- =============================================
--	SP_CreateConvDataBase
--	1.機能 移行用データベース作成を行う
--		パラメタで指定されたバックアップファイルの復元を行う
--	2.戻り値	処理結果		 0:正常終了
--								 1:異常
-- パラメタ.
--		@backUpFilePass	--バックアップファイルパス
--		@xmlFilePass	--データベースファイルパス
-- =============================================
CREATE PROCEDURE [dbo].[SP_CreateConvDataBase] 
	-- Add the parameters for the stored procedure here
@backUpFilePass nvarchar(300),
@xmlFilePass nvarchar (300)
AS
BEGIN
------------------------------------------------
-- 戻り値
------------------------------------------------
Declare @retValue int
	SET NOCOUNT ON;
------------------------------------------------
-- 初期化
------------------------------------------------
Set @retValue = -1
Declare @mdfFilePass nvarchar(300)
Declare @ldfFilePass nvarchar(300)
Set @mdfFilePass = @xmlFilePass + ''\ASDB_conv.mdf''
Set @ldfFilePass = @xmlFilePass + ''\ASDB_conv_log.ldf''
-- 移行用データベース作成
BEGIN
	RESTORE DATABASE ASDB_conv
	FROM DISK = @backUpFilePass
	WITH MOVE ''ASDB'' TO @mdfFilePass,
	MOVE ''ASDB_log'' TO @ldfFilePass, replace
END
	IF @@ERROR <> 0
	BEGIN
			PRINT ''SP_CreateConvDataBase : Restore Error''
			RETURN(1)				--異常復帰
	END
	--エクスポート成功
	SET @retValue = 0
	PRINT ''SP_CreateConvDataBase : Restore Success!''
	RETURN @retValue
END
'
END
 SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[SP_RestoreConvDataBase]') AND type in (N'P', N'PC'))
BEGIN
EXEC dbo.sp_executesql @statement = N'
-- =============================================
--	SP_RestorConvDataBase
--	1.機能 移行用データベース復元を行う
--		パラメタで指定されたバックアップファイルの復元を行う
--	2.戻り値	処理結果		 0:正常終了
--								 1:異常
-- パラメタ.
--		@backUpFilePath nvarchar	--バックアップファイルパス
--		@dataFilePath				--データベースファイルパス
-- =============================================
CREATE PROCEDURE [dbo].[SP_RestoreConvDataBase] 
@backUpFilePath nvarchar (300),
@dataFilePath nvarchar (300)
AS
BEGIN
	------------------------------------------------
   -- 戻り値作成
   ------------------------------------------------
	Declare @retValue int
   ------------------------------------------------
   -- 戻り値初期化
   ------------------------------------------------
	Set @retValue = -1
	-- ASDB_TEMPの存在チェック
	Begin
	Exec @retValue = SP_CheckConvDataBase
		-------------------------------------------------
		--エラーが発生した場合
		-------------------------------------------------
		If @retValue <> 0 
		Begin
			Print ''SP_CheckConvDataBase : Check Database Error''
			--テーブル削除
			Return(1)				--異常復帰
		End
	End
	-- ASDB_TEMPを作成する
	Begin
	Exec @retValue = SP_CreateConvDataBase
						@backUpFilePath,
						@dataFilePath
       ------------------------------------------------
       --エラーが発生した場合
       ------------------------------------------------
       If @retValue <> 0
       Begin
			Print ''SP_CreateConvDataBase : Create ConvDatabase Error''
			--テーブル削除
   		Return(1)				--異常復帰
		End
	End
	--バックアップ成功 
	SET @retValue = 0
	PRINT ''SP_CreateConvDataBase : Create ConvDatabase Success!'' 
	RETURN @retValue
END
'
END
 ";
			this.sqlCreateSPASDBconv.Connection = this.sqlConnection4;
		}

		#endregion

		#endregion
	}

}
