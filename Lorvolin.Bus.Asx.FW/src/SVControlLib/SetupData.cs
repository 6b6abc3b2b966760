/*
 * Provides one lazily created, shared SetupData. Its only property reads the backup folder from
 * ConstantManager on every call, so the instance carries no state of its own.
 */
using Lorvolin.Bus.Asx.FW.Common;

namespace Lorvolin.Bus.Asx.FW.SVControlLib
{
    /// <summary>
    /// 設定データ(バックアップファイル)の取扱い情報を保持するクラス
    /// </summary>
    public sealed class SetupData
    {
        private static SetupData _setupData;
        private static object _syncRoot = new object();

        private SetupData()
        {
        }

        /// <summary>
        /// インスタンスを取得する
        /// </summary>
        public static SetupData Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists; the inner check stops
                // two threads that both saw null from each creating an instance.
                if (_setupData == null)
                {
                    lock (_syncRoot)
                    {
                        if (_setupData == null)
                        {
                            _setupData = new SetupData();
                        }
                    }
                }
                return _setupData;
            }
        }

        /// <summary>
        /// 設定データを選択するダイアログの初期フォルダ(バックアップファイル格納ディレクトリ)
        /// </summary>
        public string SetUpDataOpenDialogDirectory
        {
            get { return ConstantManager.GetBackupPath(); }
        }
    }
}
