/*
 * Writes pipe-separated log lines to one file per process and rotates that file by size. Print
 * first filters by id, by the level read from ApLogManager, and by length. It then takes one
 * static lock. Under that lock it opens the stream lazily on first use, reading the size limit,
 * the file count and the folder from ApLogManager. It builds the line and rotates the file when
 * the line would bring it to the configured size, then appends and flushes. Rotation closes the
 * stream, lets DeleteOldLogFile drop the oldest renamed file, renames the live file with a
 * timestamp suffix and reopens a fresh one. All stream, size and naming state is static and
 * guarded by that single lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Lorvolin.Bus.Asx.FW.APLogLib
{
    /// <summary>
    /// 動作ログ出力クラス
    /// </summary>
    public sealed class APLog
    {
        
        #region ログレベル列挙

        /// <summary>
        /// ログレベル
        /// </summary>
        public enum LogLevel
        {
            /// <summary>
            /// エラー
            /// </summary>
            Error = 0,
            /// <summary>
            /// 警告
            /// </summary>
            Warning = 1,
            /// <summary>
            /// 情報
            /// </summary>
            Information = 2,
            /// <summary>
            /// デバッグ
            /// </summary>
            Debug = 3,
            /// <summary>
            /// エラー(Errorの別名)
            /// </summary>
            ERROR = Error,
            /// <summary>
            /// エラー(Errorの別名)
            /// </summary>
            ERR = Error,
            /// <summary>
            /// 情報(Informationの別名)
            /// </summary>
            INFO = Information,
            /// <summary>
            /// デバッグ(Debugの別名)
            /// </summary>
            DEBUB = Debug,
            /// <summary>
            /// トレース(Debugの別名)
            /// </summary>
            TRACE = Debug,
        }

        /// <summary>
        /// ログID
        /// </summary>
        public static class LogCategory
        {
            /// <summary>
            /// 処理トレース
            /// </summary>
            public const string TRACE = "TRACE";
            /// <summary>
            /// SQLトレース
            /// </summary>
            public const string SQL_TRACE = "SQLTRACE";
        }

        /// <summary>
        /// 処理トレースのログID
        /// </summary>
        public const string TRACE_LOG = LogCategory.TRACE;

        #endregion
        #region プロパティ・メンバ


        /// <summary>
        /// ロック用オブジェクト
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Null until the first accepted Print opens it; if opening fails, it stays null, so the
        /// next call tries the whole setup again.
        /// </summary>
        private static StreamWriter _logStream = null;      // ログファイルの出力ストリーム
        /// <summary>
        /// Bytes counted for the live file: its length on disk when opened, plus each written
        /// line's UTF-8 size and newline; reset to 0 on rotation.
        /// </summary>
        private static long _fileSize = 0;                  // 現在のファイルサイズ                          
        private static int _CrLfLen = 0;                    // 改行コード長
        /// <summary>
        /// Limit in MiB, because the rotation check divides the byte total by 1024 twice before
        /// comparing it with this value.
        /// </summary>
        private static int _eachFileSize = 0;               // ログファイルサイズ
        /// <summary>
        /// Number of renamed files at which DeleteOldLogFile starts removing the oldest one.
        /// </summary>
        private static int _maxRecentLogCnt = 0;            // ログファイル数        

        // ログファイル名関連
        private static string _logPathName = string.Empty;      // パス
        private static string _logFileName = string.Empty;      // ファイル名
        private static string _logFileExt = string.Empty;       // 拡張子
        private static string _logPathFileName = string.Empty;  // フルパスファイル名
        /// <summary>
        /// Composite format with a {0} slot for the rotation timestamp, e.g. C:\logs\Viewer_{0}.log
        /// for a process named Viewer that writes to C:\logs.
        /// </summary>
        private static string _logRenameFileForm = string.Empty;// リネーム用ファイル名書式

        /// <summary>
        /// When zero or more, this index and the next are appended to the file name as two digits,
        /// e.g. 3 becomes 03; at -1 nothing is appended.
        /// </summary>
        private static int _liveMonitorIPIdx = -1;
        private static int _liveMonitorIdx = -1;

        #endregion

        #region publicメソッド

        /// <summary>
        /// ログを出力する
        /// </summary>
        /// <param name="id">任意のプロセスID</param>
        /// <param name="level">ログレベル</param>
        /// <param name="log">内容</param>
        public static void Print(string id, LogLevel level, string log)
        {
            // IDが指定されていない時は出力しない
            if (id == null)
            {
                // A null id drops the message silently, while an id over 128 characters throws to
                // the caller; exactly 128 characters is still accepted.
                return;
            }

            // ログIDの文字列長が128以上は許可しない
            if (id.Length > 128)
            {
                throw new ArgumentException("ID");
            }

            // 動作ログ出力レベルを超えるレベルの場合は終了
            if ((int)level > ApLogManager.Instance.GetAsInt("ApLogLevel"))
            {
                // This check runs outside the try, so a missing ApLog.xml or ApLogLevel entry
                // throws to the caller; e.g. with ApLogLevel 2, Error, Warning and Information
                // pass and Debug is dropped.
                return;
            }

            if (log == null)
            {
                // A null message is skipped without error, just like a null id.
                return;
            }

            // ログの文字列長が102400(100kByte)以上は許可しない
            if (log.Length > (100 << 10))
            {
                // The limit counts characters, not bytes: 100 << 10 is 102400, and longer text
                // throws instead of being truncated.
                throw new ArgumentException("LOG");
            }

            // ログの出力用
            try
            {
                // ロックをかける
                lock (_lock)
                {
                    // ログ出力ストリームがない場合は作成する
                    if (_logStream == null)
                    {
                        // ログファイルサイズ(単位:M)
                        _eachFileSize = ApLogManager.Instance.GetAsInt("ApLogSize");
                        // ログファイル数
                        _maxRecentLogCnt = ApLogManager.Instance.GetAsInt("ApLogFileNumber");
                        // Joins folder, name and extension with a backslash, giving e.g.
                        // C:\logs\Viewer.log.
                        const string FILE_NAME_FORM = "{0}\\{1}.{2}";

                        // ログ保存先パスを環境変数展開して取得
                        try
                        {
                            string ApLogPath = ApLogManager.Instance.GetAsString("ApLogPath");
                            // Expands %NAME% references, so a configured value such as %TEMP%\ap
                            // resolves to a folder under that variable's path.
                            _logPathName = Environment.ExpandEnvironmentVariables(ApLogPath);
                        }
                        catch
                        {
                            // 取得できない場合はexeと同階層のlogフォルダを使う
                            _logPathName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\log\";
                        }

                        Process ownProcess = Process.GetCurrentProcess();

                        // The base file name is the running process's name, so separate processes
                        // write separate files while all threads of one process share one.
                        _logFileName = ownProcess.ProcessName;

                        if (_liveMonitorIdx >= 0)
                        {
                            _logFileName += _liveMonitorIdx.ToString("00");
                        }
                        if (_liveMonitorIPIdx >= 0)
                        {
                            _logFileName += _liveMonitorIPIdx.ToString("00");
                        }
                        // Releases the Process handle, which was taken only to read the name.
                        ownProcess.Close();
                        ownProcess.Dispose();

                        _logFileExt = "log";

                        // フルパスファイル名
                        _logPathFileName = string.Format(FILE_NAME_FORM, _logPathName, _logFileName, _logFileExt);

                        // リネーム用ファイル名書式
                        _logRenameFileForm = string.Format("{0}\\{1}_{2}.{3}", _logPathName, _logFileName, "{0}", _logFileExt);

                        // 保存先ディレクトリが作成されていない場合は作成
                        Directory.CreateDirectory(_logPathName);

                        // フルパスのファイル名から、ログ出力ストリームを作成
                        _logStream = File.AppendText(_logPathFileName);

                        // ファイルサイズを取得
                        FileInfo fi = new FileInfo(_logPathFileName);
                        // Counting starts from the existing file's length, so a file left from an
                        // earlier run counts toward the limit. Rotation fires when the whole MiB
                        // of the total after this line reach ApLogSize: with ApLogSize 10, a file
                        // at 10,485,700 bytes plus a 100-byte line gives 10,485,800, which divides
                        // to 10, so the file rotates before the line is written.
                        _fileSize = fi.Length;

                        // 改行コードのサイズ(バイト数)を取得
                        _CrLfLen = _logStream.NewLine.Length;
                    }

                    // ログが書き込まれたスレッドIDを作成
                    int threadId = Thread.CurrentThread.GetHashCode();

                    // ログ情報の作成
                    string logInfo = string.Format(
                              "{0}|{1}|{2}|{3}|{4}"         // ログフォーマットを指定
                            , DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.FFF")
                            , level
                            , threadId
                            , id
                            , log
                            );

                    // ログ情報作成後のファイルサイズ
                    int logSize = (Encoding.UTF8.GetBytes(logInfo)).Length + _CrLfLen;

                    // ファイルサイズが指定サイズ(byte)を超える場合
                    if ((_fileSize + logSize) / 1024 / 1024 >= _eachFileSize)
                    {
                        // ファイルサイズを初期化
                        _fileSize = 0;

                        // ログファイルを閉じる
                        _logStream.Close();

                        // 指定の個数を超えている場合、最古のファイルを削除
                        // A file that cannot be deleted yet stays; rotation and logging go on.
                        try
                        {
                            // The stream is closed just before this, because the live file must be
                            // released before it can be renamed; deletion runs first, so the
                            // renamed files are counted before the new one is added.
                            DeleteOldLogFile();
                        }
                        catch (Exception e)
                        {
                            Trace.Write(e.ToString());
                        }

                        // ログファイルの名称を変更
                        for (int i = 0; i < 2; i++)
                        {
                            try
                            {
                                // The yyyy-MM-dd HH-mm-ss suffix avoids colons, which Windows
                                // forbids in file names, and sorts lexically in time order, which
                                // DeleteOldLogFile relies on.
                                string rename = string.Format(_logRenameFileForm, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
                                // リネーム
                                FileInfo logFile = new FileInfo(_logPathFileName);
                                logFile.MoveTo(rename);
                                break;
                            }
                            catch (Exception)
                            {
                                // A failed move is retried once after 500 ms; if both attempts
                                // fail, the live file keeps its name and the reopened stream
                                // appends to it with the count restarted at 0.
                                Thread.Sleep(500);
                            }
                        }

                        // 次の出力に備え出力ストリームを用意しておく
                        _logStream = File.AppendText(_logPathFileName);
                    }

                    // ログ情報出力
                    _logStream.WriteLine(logInfo);
                    // The count is raised only after WriteLine succeeds; a write failure jumps to
                    // the catch below and leaves it unchanged.
                    _fileSize += logSize;
                    // Flushing each line puts it on disk at once instead of leaving it in the
                    // writer's buffer.
                    _logStream.Flush();
                }
            }
            catch (Exception e)
            {
                // IO failures go only to Trace listeners; nothing inside this try reaches the
                // caller, so a logging failure never interrupts it.
                Trace.Write(e.ToString());
            }
        }

        /// <summary>
        /// ログファイルを削除
        /// </summary>
        private static void DeleteOldLogFile()
        {
            // Matches only rotated files such as Viewer_*.log; the live Viewer.log has no
            // underscore suffix, so it is never selected.
            string filePath = String.Format("{0}_*.{1}", _logFileName, _logFileExt);
            // 指定したパス配下の該当ファイル名一覧を取得
            string[] files = Directory.GetFiles(_logPathName, filePath);

            // 指定したファイル数より少ない場合、又は削除するファイルがない場合は終了
            if (_maxRecentLogCnt > files.Length || files.Length == 0)
            {
                // Deletion starts once the rotated files reach _maxRecentLogCnt; e.g. with a limit
                // of 5 and five files, the oldest is removed and the rename that follows brings
                // the count back to 5.
                return;
            }

            // 名前順にソート(日付が入っているからファイル名順で古いファイルが判断できる)
            Array.Sort(files);

            // 先頭のファイル名を削除
            string delFile = files[0];
            // Only one file is removed per rotation, so a surplus left over from a smaller limit
            // does not shrink.
            File.Delete(delFile);

            Debug.WriteLine("deleted file. " + delFile);
        }

        #endregion
    }
}
