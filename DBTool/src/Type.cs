namespace DBTool {
    /// <summary>
    /// DBアクセス処理結果
    /// </summary>
    public static class Const {
        /// <summary>
        /// 正常終了
        /// </summary>
        public const int DB_RESULT_SUCCESS = 0;
        /// <summary>
        /// 処理失敗
        /// </summary>
        public const int DB_RESULT_ERROR = 1;
    }

    /// <summary>
    /// 保守処理の戻り値
    /// </summary>
    public enum MaintenanceRet {
        /// <summary>
        /// 成功
        /// </summary>
        RetOk = 0,
        /// <summary>
        /// 保存失敗
        /// </summary>
        SaveError = 1,
        /// <summary>
        /// ロード失敗
        /// </summary>
        LoadError = 1,
        /// <summary>
        /// 初期化失敗
        /// </summary>
        InitializeError = 1,
        /// <summary>
        /// サービスの停止に失敗
        /// </summary>
        ServiceStopError = 2,
        /// <summary>
        /// サービスの開始に失敗
        /// </summary>
        ServiceStartError = 3,
        /// <summary>
        /// ログデータの取込に失敗
        /// </summary>
        LogImportError = 4,
        /// <summary>
        /// レジストリ関連失敗
        /// </summary>
        RegistryError = 5,
        /// <summary>
        /// 新バージョンのsetting.xmlが設定されている。このバージョンでは使用できない
        /// </summary>
        VersionError = 6,
        /// <summary>
        /// 正常に反映された
        /// </summary>
        ApplyOK = 7,
        /// <summary>
        /// 正常に反映されていない
        /// </summary>
        NotApply = 8,
        /// <summary>
        /// 接続機器不正
        /// </summary>
        LineupError = 9,
        /// <summary>
        /// 接続機器不足
        /// </summary>
        DeviceNumberError = 10,
        /// <summary>
        /// 未対応のリンクアクセスサーバのバージョン
        /// </summary>
        SqlServerVersionError = 11,
        /// <summary>
        /// 正常終了(ASR500以外のデータ削除)
        /// </summary>
        RetOkDelExceptAsr500 = 12,
        /// <summary>
        /// 日付変更保守にて、DB保存失敗が発生
        /// </summary>
        ConvDBSaveError = 13,


        /// <summary>
        /// 例外エラー
        /// </summary>
        ExceptionError = -9999
    }

    /// <summary>
    /// 戻り値
    /// </summary>
    public enum RetValue {
        /// <summary>
        /// DBアクセスに成功
        /// </summary>
        DBRetOk = 0,
        /// <summary>
        /// DBアクセスに失敗
        /// </summary>
        DBAccessErr = -1,
        /// <summary>
        /// SQLが不正でDBアクセスに失敗
        /// </summary>
        DBSqlErr = -2,
        /// <summary>
        /// DBアクセスに成功したがデータがなかった
        /// </summary>
        DBWithNoData = 1,


        /// <summary>
        /// CGIの呼び出しに失敗
        /// </summary>
        CgiFailed = -1001,
        /// <summary>
        /// 例外エラー
        /// </summary>
        ExceptionErr = -9999,
        /// <summary>
        /// 正常終了
        /// </summary>
        WithNoData = 2,
        /// <summary>
        /// 非自動採取ロックオンが見つかった、ロックオンしてBlock設定を行う
        /// </summary>
        NonAutoLogOn=2,
        /// <summary>
        /// 自動採取ロックオンが見つかった、ロックオンしてBlock設定を行う
        /// </summary>
        AutoLogOn=1,
        /// <summary>
        /// 計測値修正保持情報にて重複発生
        /// </summary>
        RepetitionErr=2,
        /// <summary>
        /// 計測値修正保持情報にて不正データ
        /// </summary>
        InvalidData=3,
        /// <summary>
        /// 計測値修正保持情報にて調整項目なし
        /// </summary>
        NoAdjustmentErr=4
    }
}
