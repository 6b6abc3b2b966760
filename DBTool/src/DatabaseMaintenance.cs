using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.ServiceProcess;
using Lorvolin.Bus.Asx.FW.APLogLib;
using Lorvolin.Bus.Asx.FW.DBConnectionLib;

namespace DBTool
{
    /// <summary>
    /// DataBaseを管理する
    /// </summary>
    public class DatabaseMaintenance : IDisposable
    {
        /// <summary>
        /// ServesControllerを保持する変数
        /// </summary>
        private ServiceController _serviceController;

        #region 定数宣言

        /// <summary>
        /// インストールされているSqlサーバの名前
        /// </summary>
        private const string SQL_SERVICE_NAME = "MSSQL$ASM200";

        /// <summary>
        /// AutoDeleterの名前
        /// </summary>
        private const string AUTO_DELETE_SERVICE_NAME = "AutoDeleter";

        /// <summary>
        /// AlarmReceiverの名前
        /// </summary>
        private const string ALARM_RECEIVER_SERVICE_NAME = "LorvolinAlarmReceiver";

        /// <summary>
        /// TimeLineの名前
        /// </summary>
        private const string TIMELINE_SERVER_SERVICE_NAME = "ASM200 Time Line Service";

        /// <summary>
        /// 設定値ファイルの言語設定キー名
        /// </summary>
        private const string LANGUAGE_KEY_NAME = "LanguageSetting";

        /// <summary>
        /// 設定値ファイルの日付フォーマット設定キー名
        /// </summary>
        private const string DATETIME_FORMAT_KEY_NAME = "DateFormatSetting";

        /// <summary>
        /// 設定値ファイルの時間フォーマットキー名
        /// </summary>
        private const string HOUR_FORMAT_KEY_NAME = "TimeFormatSetting";

        /// <summary>
        /// 更新後の設定値ファイルの言語設定キー名
        /// </summary>
        private const string LANGUAGE_CONST_KEY_NAME = "LanguageDefault";

        /// <summary>
        /// 更新後の設定値ファイルの日付フォーマット設定キー名
        /// </summary>
        private const string DATETIME_FORMAT_CONST_KEY_NAME = "DateFormatDefault";

        /// <summary>
        /// 更新後の設定値ファイルの時間フォーマットキー名
        /// </summary>
        private const string HOUR_FORMAT_CONST_KEY_NAME = "TimeFormatDefault";

        /// <summary>
        /// Sqlサーバーの設定ファイルのファイル位置キー名
        /// </summary>
        private const string DATA_FILE_KEY_NAME = "SQLPath";

        /// <summary>
        /// システム設定ファイル始点キーの名前
        /// </summary>
        private const string XML_SYSTEM_KEY_NAME = "ASM200_Setting";

        /// <summary>
        /// システム設定固定値ファイル始点キーの名前
        /// </summary>
        private const string XML_SYSTEM_CONST_KEY_NAME = "ASM200_Constant";

        /// <summary>
        /// ファイル始点キーの名前
        /// </summary>
        private const string XML_DATA_KEY_NAME = "SQLServer";

        #region Defaultファイル
        /// <summary>
        /// ASM200 DB初期化ファイル
        /// </summary>
        private const string INITIALIZE_DB_FILE_ASM200 = "default200.bak";

        /// <summary>
        /// ASM20 DB初期化ファイル
        /// </summary>
        private const string INITIALIZE_DB_FILE_ASM20 = "default20.bak";

        /// <summary>
        /// 一時保存対象のDBファイル
        /// </summary>
        private const string TEMP_DB_FILE = "temp.bak";

        /// <summary>
        /// 一時保存対象のTLDBファイル
        /// </summary>
        private const string TEMP_TL_DB_FILE = "tlTemp.tba";
        #endregion

        #region コマンドシェルON/OFF
        /// <summary>
        /// コマンドシェルON
        /// </summary>
        private const int CMDSHELL_ON = 1;

        /// <summary>
        /// コマンドシェルOFF
        /// </summary>
        private const int CMDSHELL_OFF = 0;
        #endregion

        #region 内部設定(2014 Sprint54 START)
        /// <summary>
        /// 設定値ファイルの色情報設定キー名
        /// </summary>
        private const string COLOR_TYPE_KEY_NAME = "ColorTypeSetting";

        /// <summary>
        /// 更新後の設定値ファイルの色情報設定キー名
        /// </summary>
        private const string COLOR_TYPE_CONST_KEY_NAME = "ColorTypeDefault";

        /// <summary>
        /// 音声リアルタイム画像再生設定のキー名(2014 Sprint54)
        /// </summary>
        private const string AUDIO_LIVE_PLAY_KEY_NAME = "AudioLivePlay";

        /// <summary>
        /// 音声リアルタイム画像再生設定のキー名(2014 Sprint54)
        /// </summary>
        private const string AUDIO_LIVE_PLAY_CONST_KEY_NAME = "AudioLivePlayDefault";

        /// <summary>
        /// HD300リフレッシュレートのキー名(2014 Sprint54)
        /// </summary>
        private const string HD300_REFRESH_RATE_KEY_NAME = "HD300RefreshRate";

        /// <summary>
        /// HD300リフレッシュレートのキー名(2014 Sprint54)
        /// </summary>
        private const string HD300_REFRESH_RATE_CONST_KEY_NAME = "HD300RefreshRateDefault";

        /// <summary>
        /// 操作開始モニターのキー名(2014 Sprint54)
        /// </summary>
        private const string OPE_START_MONITOR_KEY_NAME = "OpeStartMonitor";

        /// <summary>
        /// 操作開始モニターのキー名(2014 Sprint54)
        /// </summary>
        private const string OPE_START_MONITOR_CONST_KEY_NAME = "OpeStartMonitorDefault";

        #endregion

        #region 内部設定(2014 Sprint55 START)
        /// <summary>
        /// jpeg表示設定キー名
        /// </summary>
        private const string IMAGE_DISPLAY_METHOD_KEY_NAME = "ImageDisplayMethodSetting";

        /// <summary>
        /// jpeg表示設定キー名(固定値)
        /// </summary>
        private const string IMAGE_DISPLAY_METHOD_CONST_KEY_NAME = "ImageDisplayMethodDefault";

        /// <summary>
        /// 外部インターフェース のキー名(2014 Sprint54)
        /// </summary>
        private const string OUTER_INTERFACE_KEY_NAME = "OuterInterface";

        /// <summary>
        /// 外部インターフェース のキー名(2014 Sprint54)
        /// </summary>
        private const string OUTER_INTERFACE_CONST_KEY_NAME = "OuterInterfaceDefault";

        /// <summary>
        /// 外部インターフェース ポート番号のキー名(2014 Sprint54)
        /// </summary>
        private const string OUTER_INTERFACE_PORT_KEY_NAME = "OuterInterfacePort";

        /// <summary>
        /// 外部インターフェース ポート番号のキー名(2014 Sprint54)
        /// </summary>
        private const string OUTER_INTERFACE_PORT_CONST_KEY_NAME = "OuterInterfacePortDefault";
        #endregion

        #region 検索追加内部設定(2015 プロファイル追加)
        /// <summary>
        /// スムーズ再生設定キー名
        /// </summary>
        private const string SMOOTH_FAST_PLAY_KEY_NAME = "SmoothFastPlay";

        /// <summary>
        /// スムーズ再生設定キー名(固定値)
        /// </summary>
        private const string SMOOTH_FAST_PLAY_CONST_KEY_NAME = "SmoothFastPlayDefault";

        /// <summary>
        /// 魚眼映像補正モード設定キー名
        /// </summary>
        private const string FISHEYE_DECODE_MODE_KEY_NAME = "FishEyeDecodeMode";

        /// <summary>
        /// 魚眼映像補正モード設定キー名(固定値)
        /// </summary>
        private const string FISHEYE_DECODE_MODE_CONST_KEY_NAME = "FishEyeDecodeModeDefault";

        /// <summary>
        /// 顔検索モニター起動設定キー名
        /// </summary>
        private const string FACE_SEARCH_MONITOR_STARTER_KEY_NAME = "FaceSearchMonitorStarter";

        /// <summary>
        /// 顔検索モニター起動設定キー名(固定値)
        /// </summary>
        private const string FACE_SEARCH_MONITOR_STARTER_CONST_KEY_NAME = "FaceSearchMonitorStarterDefault";

        #endregion

        #region 内部設定(2015 コード整理)
        /// <summary>
        /// スムーズ表示設定キー名
        /// </summary>
        private const string SMOOTH_VIEW_MODE_KEY_NAME = "SmoothView";

        /// <summary>
        /// スムーズ表示設定キー名(固定値)
        /// </summary>
        private const string SMOOTH_VIEW_MODE_CONST_KEY_NAME = "SmoothViewDefault";

        /// <summary>
        /// ロゴモード設定キー名
        /// </summary>
        private const string LOGO_MODE_KEY_NAME = "Logo";

        /// <summary>
        /// ロゴモード設定キー名(固定値)
        /// </summary>
        private const string LOGO_MODE_CONST_KEY_NAME = "LogoDefault";

        /// <summary>
        /// ハーフトーン/フルレンジモード設定キー名
        /// </summary>
        private const string HALFTONE_MODE_KEY_NAME = "Halftone";

        /// <summary>
        /// ハーフトーン/フルレンジモード設定キー名(固定値)
        /// </summary>
        private const string HALFTONE_MODE_CONST_KEY_NAME = "HalftoneDefault";

        /// <summary>
        /// ハーフトーン/フルレンジモード設定キー名
        /// </summary>
        private const string FULLRANGE_MODE_KEY_NAME = "Fullrange";

        /// <summary>
        /// ハーフトーン/フルレンジモード設定キー名(固定値)
        /// </summary>
        private const string FULLRANGE_MODE_CONST_KEY_NAME = "FullrangeDefault";

        /// <summary>
        /// DrawModeモード設定キー名
        /// </summary>
        private const string DRAW_MODE_KEY_NAME = "Drawmode";

        /// <summary>
        /// DrawModeモード設定キー名(固定値)
        /// </summary>
        private const string DRAW_MODE_CONST_KEY_NAME = "DrawmodeDefault";
        #endregion
        #region 内部設定(2015 ビュー)
        /// <summary>
        /// マイクボリュームモード設定キー名
        /// </summary>
        private const string MICVOLUME_MODE_KEY_NAME = "MicVolume";

        /// <summary>
        /// マイクボリュームモード設定キー名(固定値)
        /// </summary>
        private const string MICVOLUME_MODE_CONST_KEY_NAME = "MicVolumeDefault";
        #endregion

        #region 内部設定(2015 モニター)
        /// <summary>
        /// デスクトップサイズ設定キー名
        /// </summary>
        private const string USE_DISPLAY_SIZE_KEY_NAME = "UseDisplaySize";

        /// <summary>
        /// デスクトップサイズ設定キー名(固定値)
        /// </summary>
        private const string USE_DISPLAY_SIZE_CONST_KEY_NAME = "UseDisplaySizeDefault";

        /// <summary>
        /// パネルバー設定キー名
        /// </summary>
        private const string PANEL_BAR_KEY_NAME = "PanelBar";

        /// <summary>
        /// パネルバー設定キー名(固定値)
        /// </summary>
        private const string PANEL_BAR_CONST_KEY_NAME = "PanelBarDefault";
        #endregion
        #region 内部設定(階層化対応)
        /// <summary>
        /// 階層化 ON/OFF設定キー名
        /// </summary>
        private const string HIERARCHY_MODE_KEY_NAME = "HierarchyMode";

        /// <summary>
        /// 階層化 ON/OFF設定キー名(固定値)
        /// </summary>
        private const string HIERARCHY_MODE_CONST_KEY_NAME = "HierarchyModeDefault";
        #endregion
		#region 内部設定(2016 モニター)
		/// <summary>
		/// 通常再生中の再生画面切り替え設定キー名
		/// </summary>
		private const string PLAY_CONTINUE_KEY_NAME = "PlayContinue";

		/// <summary>
		/// 通常再生中の再生画面切り替え設定キー名(固定値)
		/// </summary>
		private const string PLAY_CONTINUE_CONST_KEY_NAME = "PlayContinueDefault";
		#endregion

        /// <summary>
        /// ASM200のDBのバージョン
        /// </summary>
	        public const string DB_VERSION = "511"; // テーブル 20xx 定義書ACv5.07_1

        /// <summary>
        /// 最大画面数(ミニ)
        /// </summary>
        private const int MAX_SCREEN_MINI = 20;

        /// <summary>
        /// 最大画面数
        /// </summary>
        private const int MAX_SCREEN = 68;

        /// <summary>
        /// 最大操作画面数
        /// </summary>
        private const int MAX_OPE_SCREEN = 16;

        /// <summary>
        /// SqlMaintenance
        /// </summary>
        private SqlMaintenance _sqlMaintenance = new SqlMaintenance();

        #endregion

        #region フィールド
        /// <summary>
        /// ログインID(機器ログインID　機器情報へ情報入力がされるまで"")
        /// </summary>
        private string _equipmentLoginId = string.Empty;

        /// <summary>
        /// 対象機器一覧(2014/08/12 他の機器を含まないように)
        /// </summary>
        private List<SqlApplyOldDatabaseSetting.RecorderCameraInfo> _getTargetList = new List<SqlApplyOldDatabaseSetting.RecorderCameraInfo>();

        /// <summary>
        /// 他の機器一覧(2014/08/12 他の機器を含まないように)
        /// </summary>
        private List<SqlApplyOldDatabaseSetting.RecorderCameraInfo> _otherEquipmentList = new List<SqlApplyOldDatabaseSetting.RecorderCameraInfo>();

        /// <summary>
        /// 他の機器情報のグループ一覧
        /// </summary>
        private List<SqlApplyOldDatabaseSetting.RecorderCameraInfo> _otherEquipmentGroupList = new List<SqlApplyOldDatabaseSetting.RecorderCameraInfo>();

        /// <summary>
        /// 他の機器情報のマップ一覧
        /// </summary>
        private List<SqlApplyOldDatabaseSetting.RecorderCameraInfo> _otherEquipmentMapList = new List<SqlApplyOldDatabaseSetting.RecorderCameraInfo>();

        private Collection<EquipmentModel> _equipments = new Collection<EquipmentModel>();
        #endregion

        #region IDisposableメンバ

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
            // Only managed objects are held, so a call with disposing false releases nothing.
            if (disposing)
            {
                // After Dispose this field is null, so AddVersionInfo and DelVersionInfo throw
                // NullReferenceException if called afterwards.
                if (_sqlMaintenance != null)
                {
                    _sqlMaintenance.Dispose();
                    // Clearing the reference makes a repeated Dispose call skip this block.
                    _sqlMaintenance = null;
                }

                // The null check also covers an instance where no ServiceController was ever
                // created.
                if (_serviceController != null)
                {
                    _serviceController.Dispose();
                    // Cleared for the same reason as _sqlMaintenance, so repeated disposal stays
                    // harmless.
                    _serviceController = null;
                }
            }
        }

        #endregion

        #region データベースメンテナンス

        /// <summary>
        /// シーケンス情報の作成
        /// </summary>
        /// <param name="exeDistinction">変換区分</param>
        /// <param name="dbVersion">dbバージョン</param>
        public void AddVersionInfo(string exeDistinction, string dbVersion)
        {
            // Writes a version entry in one transaction on the "Conv" connection, the same
            // connection name ApplyOldDatabase uses.
            APLog.Print(APLog.TRACE_LOG, APLog.LogLevel.INFO, "DataBaseMaintenance.AddSequenceInfo()");

            // Both values are stored on the shared SqlMaintenance instance and stay there after
            // the call. Each call overwrites the previous values, and they must be assigned before
            // ExecTransCommand runs the callback.
            _sqlMaintenance.ExeDistinction = exeDistinction;
            _sqlMaintenance.DBVersion = dbVersion;
            // The callback is bound to this instance's SqlMaintenance, so it acts on the values
            // assigned just above.
            DBConnection.ExecTransCommandCallback callback = new DBConnection.ExecTransCommandCallback(_sqlMaintenance.AddVersionInfo);
            // There is no catch here. Whatever ExecTransCommand throws reaches the caller, unlike
            // ApplyOldDatabase, which turns exceptions into a return code of 1.
            DBConnection.ExecTransCommand("Conv", callback);

        }

        /// <summary>
        /// バージョン情報の削除
        /// </summary>
        public void DelVersionInfo()
        {
            // Removes the version entry in one transaction on "Conv". Nothing is assigned first,
            // so any ExeDistinction or DBVersion left by an earlier AddVersionInfo call is still
            // on the instance when the callback runs.
            APLog.Print(APLog.TRACE_LOG, APLog.LogLevel.INFO, "DataBaseMaintenance.DelVersionInfo()");

            DBConnection.ExecTransCommandCallback callback = new DBConnection.ExecTransCommandCallback(_sqlMaintenance.DelVersionInfo);
            // As in AddVersionInfo, exceptions are not caught here and propagate to the caller.
            DBConnection.ExecTransCommand("Conv", callback);
        }

        #endregion
    }
}
