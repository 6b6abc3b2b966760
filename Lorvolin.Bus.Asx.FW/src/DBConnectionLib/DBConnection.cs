/*
 * Wraps one SqlConnection and one SqlTransaction that are opened together, runs commands inside
 * that transaction, and reads connection settings from connection.xml. SqlConnection(name) gets
 * the connection string from DBConnectString, turns it back from SecureString, and opens the
 * connection and its transaction. ExecQuery and ExecCommand attach each command to both, log it
 * and run it. Commit or Rollback ends the transaction, and Disconnect or Dispose releases it.
 * ExecTransCommand wraps that order around a callback: open, run, commit, and on any exception
 * roll back, log and rethrow, disconnecting in every case.
 */
using System;
using System.Text;
using System.Security;
using System.Collections.Generic;

using System.Data.SqlClient;

using Lorvolin.Bus.Asx.FW.Common;
using Lorvolin.Bus.Asx.FW.APLogLib;

namespace Lorvolin.Bus.Asx.FW.DBConnectionLib {
	/// <summary>
	/// データベースへの接続・開放 と データベースへのコマンド実行を行うクラスです。
	/// </summary>
	public class DBConnection : IDisposable {

		#region フィールド

		private SqlConnection _conn;		// DBコネクション
		private SqlTransaction _trans;		// トランザクション

		/// <summary>
		/// Zero after a successful open, and SqlException.ErrorCode after a failed one. Exceptions
		/// of other types thrown while opening are not recorded here; they propagate to the caller.
		/// </summary>
		private int _errorCode = 0;			// エラーコード
		
		#endregion

		#region プロパティ

		/// <summary>
		/// エラーコードを取得する
		/// </summary>
		public int ErrorCode {
			get { return _errorCode; }
		}
		#endregion

		#region  パブリックメソッド

		/// <summary>
		/// SecureString型のコネクション文字列を設定ファイルから取得します。
		/// </summary>
		/// <param name="connectionName">コネクション名</param>
		/// <returns>コネクション文字列(SecureString型)</returns>
		public static SecureString GetConnectionString(string connectionName) {
			// Each call reloads connection.xml. An unknown name throws ArgumentException, and a
			// missing or malformed file throws from XmlDocument.Load.
			DBConnectString dbConnectString = new DBConnectString(connectionName);
			return dbConnectString.ConnectionString;
		}

		/// <summary>
		/// データベースとの接続を開放します。
		/// </summary>
		public void Disconnect() {
			try {
				if (_conn != null) {
					// Closing a connection rolls back any transaction still pending on it. Only
					// SqlException is caught here.
					_conn.Close();
				}
			}
			catch (SqlException ex) {
				APLog.Print( "DBConnection.cs",APLog.LogLevel.Error,
					"Disconnect()でエラーが発生しました。");
				APLog.Print( "DBConnection.cs",APLog.LogLevel.Error,
					ex.Message);
			}
		}
       
        /// <summary>
        /// データベースとの接続を行います。
        /// </summary>
        public void SqlConnection() {
            SqlConnection("Default");
        }

        /// <summary>
        /// データベースとの接続を行います。
        /// </summary>
        public void SqlConnection(string connectionName) {
            // Reset first, so a code left by an earlier failed call does not survive a successful
            // reopen.
            _errorCode = 0;
            try {
                SecureString ss = GetConnectionString(connectionName);
                // A decoding failure yields an empty string rather than an exception, so the
                // problem surfaces only when the connection is opened.
                string connectionString = SecureStringConverter.Decode(ss);
                _conn = new SqlConnection(connectionString);

                _conn.Open();
                // Every connection starts a transaction right away, so all later commands on this
                // instance share it until Commit or Rollback.
                _trans = _conn.BeginTransaction();
            }
            catch (SqlException ex) {
                APLog.Print( "DBConnection.cs",APLog.LogLevel.Error,
					"Open()でエラーが発生しました。" + ex.ErrorCode.ToString());
				_errorCode = ex.ErrorCode;
            }
        }

        /// <summary>
        /// 参照系のSQLコマンドを発行します。
        /// </summary>
        /// <param name="command">実行するSQLコマンド</param>
        /// <returns>実行結果として取得した特殊な読み取り方向の前方向専用ストリームを提供するSqlDataReader</returns>
        public SqlDataReader ExecQuery(SqlCommand command) {
            if (command == null) {
                throw new ArgumentNullException("command");
            }

            // The transaction must be bound, because a command on a connection with a pending
            // local transaction refuses to execute without it.
            command.Connection = _conn;
            command.Transaction = _trans;
            APLog.Print( "SQLTRACE", APLog.LogLevel.Information, GetApLogString(command));

            // The reader keeps the connection busy until it is closed. It must be closed before
            // the next command, Commit or Rollback on this instance.
            return command.ExecuteReader();
        }

        /// <summary>
        /// トランザクションをロールバックします。
        /// </summary>
        public void Rollback() {
            // A transaction that was already committed or rolled back also throws
            // InvalidOperationException, so calling Rollback after Commit is silently ignored.
            try {
                // TMとトランザクションを共有した時、トランザクションが先に解放される場合があります。
                // その場合は InvalidOperationException が発生しますので、握りつぶします。
                if (_trans != null) {
                    _trans.Rollback();
                }
            }
            catch (InvalidOperationException) {
            }      
        }

        /// <summary>
        /// トランザクションをコミットします。
        /// </summary>
        public void Commit() {
            // Does nothing when the open failed and no transaction exists. A failing commit throws
            // to the caller, which in ExecTransCommand leads to Rollback.
            if (_trans != null) {
                _trans.Commit();
            }
        }

        /// <summary>
        /// (Static メソッド)同一トランザクション上でコマンドを発行します。
        /// </summary>
        /// <param name="callback">ExecTransCommandCallback</param>
        public static void ExecTransCommand(ExecTransCommandCallback callback) {
            if (callback == null) {
                throw new ArgumentNullException("callback");
            }

            // DB接続
            DBConnection dbConnection = new DBConnection();
            // The try also covers the open, so every path, including a failed open, reaches
            // Disconnect in finally.
            try {
                dbConnection.SqlConnection();
                // A failed open skips the callback and throws, so the caller never takes the work
                // as done.
                if (dbConnection.ErrorCode == 0) {
                    // 業務処理
                    callback(dbConnection);
                    // Commit
                    dbConnection.Commit();
                } else {
                    // This exception is caught by the general catch below, which calls Rollback
                    // (no-op, since no transaction exists), logs it and rethrows it.
                    throw new InvalidOperationException("Open()でエラーが発生しました。" + dbConnection.ErrorCode.ToString());
                }
            } catch (SqlException ex) {
                dbConnection.Rollback();

                // Joins the message and every entry of ex.Errors with "|". For example, message M
                // with two errors gives "M|E1|E2".
                StringBuilder message = new StringBuilder();
                message.Append(ex.Message);
                for (int i = 0; i < ex.Errors.Count; ++i) {
                    message.Append("|").Append(ex.Errors[i].ToString());
                }
                APLog.Print("SQLTRACE", APLog.LogLevel.Error, message.ToString());

                // 元の例外をそのまま上位に投げる
                throw;
            } catch (Exception ex) {
                dbConnection.Rollback();
                APLog.Print("SQLTRACE", APLog.LogLevel.Error, ex.ToString());

                // 元の例外をそのまま上位に投げる
                throw;
            } finally {
                dbConnection.Disconnect();
            }
        }

        /// <summary>
        /// (Static メソッド)同一トランザクション上でコマンドを発行します。
        /// </summary>
        /// <param name="connectionName">コネクション名</param>
        /// <param name="callback">ExecTransCommandCallback</param>
        public static void ExecTransCommand(string connectionName, ExecTransCommandCallback callback) {
            // Same flow as the parameterless overload, except that it opens the named connection
            // element instead of "Default".
            if (callback == null) {
                throw new ArgumentNullException("callback");
            }

            // DB接続
            DBConnection dbConnection = new DBConnection();
            try {
                dbConnection.SqlConnection(connectionName);
                // A failed open skips the callback and throws, so the caller never takes the work
                // as done.
                if (dbConnection.ErrorCode == 0) {
                    // 業務処理
                    callback(dbConnection);
                    // Commit
                    dbConnection.Commit();
                } else {
                    throw new InvalidOperationException("Open()でエラーが発生しました。" + dbConnection.ErrorCode.ToString());
                }
            } catch (SqlException ex) {
                dbConnection.Rollback();

                StringBuilder message = new StringBuilder();
                message.Append(ex.Message);
                for (int i = 0; i < ex.Errors.Count; ++i) {
                    message.Append("|").Append(ex.Errors[i].ToString());
                }
                APLog.Print("SQLTRACE", APLog.LogLevel.Error, message.ToString());

                // 元の例外をそのまま上位に投げる
                throw;
            } catch (Exception ex) {
                dbConnection.Rollback();
                APLog.Print("SQLTRACE", APLog.LogLevel.Error, ex.ToString());

                // 元の例外をそのまま上位に投げる
                throw;
            } finally {
                dbConnection.Disconnect();
            }
        }

        /// <summary>
        /// 更新系、及び参照系のSQLコマンドを発行します。
        /// </summary>
        /// <param name="command">発行するSQLコマンド</param>
        /// <returns>影響を受けた行数</returns>
        public int ExecCommand(SqlCommand command) {
            if (command == null) {
                throw new ArgumentNullException("command");
            }

            command.Connection = _conn;
            command.Transaction = _trans;
            APLog.Print( "SQLTRACE", APLog.LogLevel.Information, GetApLogString(command));

            // Returns the rows affected by INSERT, UPDATE or DELETE statements; for other
            // statement kinds ExecuteNonQuery returns -1.
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// SqlCommandの内容をApLog出力用に変換して返す
        /// </summary>
        /// <param name="command">SqlCommand</param>
        /// <returns>出力用文字列</returns>
        public static string GetApLogString(SqlCommand command) {
            if (command == null) {
                throw new ArgumentNullException("command");
            }

            // Produces CRLF-separated lines such as "Command:SELECT 1", "CommandTimeout:30" and
            // one "@id=5" line per parameter.
            StringBuilder sb = new StringBuilder("Command:" + command.CommandText);
            sb.Append("\r\nCommandTimeout:" + command.CommandTimeout);
            if (command.Parameters != null) {
                for (int i = 0; i < command.Parameters.Count; i++) {
                    sb.Append("\r\n" + command.Parameters[i].ParameterName);
                    sb.Append("=");
                    // A null Value appends nothing and DBNull appends an empty string, so both
                    // print as "name=".
                    sb.Append(command.Parameters[i].Value);
                }
            }
            return sb.ToString();
        }
        #endregion

        #region IDisposeメンバ
        /// <summary>
        /// このインスタンスが使用しているリソースを、解放します。
        /// </summary>
        public void Dispose() {
            // A second call does nothing further, because Dispose(bool) sets each field to null
            // after disposing it.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region 解放処理

        /// <summary>
        /// アンマネージリソースを解放します。
        /// </summary>
        /// <param name="disposing">Dispose か Destructor かの判別値</param>
        protected virtual void Dispose(bool disposing) {
            // Dispose か Destruct で処理を分ける
			if (disposing) {
				if (_trans != null) {
					// The transaction is disposed before its connection, and disposing an
					// uncommitted transaction rolls it back. With disposing false nothing is
					// released.
					_trans.Dispose();
					_trans = null;
				}
				if (_conn != null) {
					_conn.Dispose();
					_conn = null;
				}
			}
		}
		#endregion

        /// <summary>
        /// 同一トランザクション上でコマンドを発行するデリゲートです。
        /// </summary>
        /// <param name="connection">コネクション情報</param>
        public delegate void ExecTransCommandCallback(DBConnection connection);
	}

    /// <summary>
    /// connection.xmlからコネクションストリングを取得します。
    /// </summary>
    public sealed class DBConnectString {

        /// <summary>
        /// コネクションストリングのマッピング
        /// </summary>
        Dictionary<string, string> _connectionDictionary = new Dictionary<string, string>();

        /// <summary>
        /// コネクション文字列読み込み位置
        /// </summary>
		private static string _fileName = ConstantManager.GetApplicationXmlPath()  + "\\connection.xml";

        /// <summary>
        /// コネクション文字列読み込み用のXMLドキュメント
        /// </summary>
        System.Xml.XmlDocument _reader;        
     

        /// <summary>
        /// ユーザ名/パスワード復号化用の鍵
        /// </summary>
        /// <remarks>
        /// 運用時に変更すること
        /// </remarks>
        private const string USER_KEY = "0123456789012345678";

        /// <summary>
        /// DBConnectStringクラスの新しいインスタンスを初期化します。
        /// </summary>
        public DBConnectString(string name) {
            _reader = new System.Xml.XmlDocument();
            // A null resolver stops the loader from fetching external DTDs or entities that the
            // file refers to.
            _reader.XmlResolver = null;
            _reader.Load(_fileName);
            Load(name);
        }


        /// <summary>
        /// コネクションストリングをロードし、辞書化します。
        /// </summary>
        private void Load(string connectionName) {
            System.Xml.XmlDocument doc = (System.Xml.XmlDocument)_reader.Clone();

            //タグの抜き出し
            System.Xml.XmlNodeList xmlList = doc.GetElementsByTagName("Connection");

            //名前が一致したら辞書にセットして抜ける
            int i = 0;
            // Scans every Connection element at any depth in document order. The first one whose
            // name attribute matches wins, and later duplicates are ignored.
            for (; i < xmlList.Count; i++) {
                System.Xml.XmlElement elem = (System.Xml.XmlElement)xmlList.Item(i);
                string name = elem.GetAttribute("name");

                if (name == connectionName) {
                    SerializeConnectionDictionary(elem);
                    break;
                }
            }

            // 指定したネームを持つ要素が取れなかったとき
            // 例外発生
            if (i == xmlList.Count) {
                // The loop ends with i equal to Count only when nothing matched, which includes a
                // file with no Connection elements.
                throw new System.ArgumentException("指定されたコネクションネイムが見つかりません。");
            }            
        }

        /// <summary>
        /// Chooses the layout by whether any DataSource element exists under the Connection
        /// element. It then stores the value attribute of the first matching descendant for each of
        /// five names. A missing element makes Item(0) null and GetAttribute throw
        /// NullReferenceException. A missing attribute stores an empty string.
        /// </summary>
        private void SerializeConnectionDictionary(System.Xml.XmlElement elemKey) {
            System.Xml.XmlNodeList ndlist = elemKey.GetElementsByTagName("DataSource");

            // ASX200のとき
            if (ndlist.Count > 0) {
                string[] dictHeader =  new string[] {
                                                        "DataSource",
                                                        "InitialCatalog",
                                                        "Access",
                                                        "UserID",
                                                        "Password" 
                                                    };

                for (int i = 0; i < dictHeader.Length; i++) {
                    System.Xml.XmlNodeList keyList = elemKey.GetElementsByTagName(dictHeader[i]);                   
                    System.Xml.XmlElement elem = (System.Xml.XmlElement)keyList.Item(0);

                    string key = dictHeader[i];
                    string value = elem.GetAttribute("value");

                    _connectionDictionary.Add(key, value);
                }
            }
            // ASX300のとき
            else{
                // Same as the branch above, with Server in place of DataSource. ConnectionString
                // tells the two forms apart by which of those keys exists.
                string[] dictHeader = new string[] {
                                                        "Server",
                                                        "InitialCatalog",
                                                        "Access",
                                                        "UserID",
                                                        "Password" 
                                                    };
                for (int i = 0; i < dictHeader.Length; i++) {
                    System.Xml.XmlNodeList keyList = elemKey.GetElementsByTagName(dictHeader[i]);
                    System.Xml.XmlElement elem = (System.Xml.XmlElement)keyList.Item(0);

                    string key = dictHeader[i];
                    string value = elem.GetAttribute("value");

                    _connectionDictionary.Add(key, value);
                }        
            }
        }

        /// <summary>
        /// マッピングからコネクション文字列を組み立てて返します。
        /// </summary>
        public SecureString ConnectionString {
            get {
                string dataSource;

                // Exactly one of DataSource or Server is in the dictionary, so isAsx200 alone
                // decides the format.
                bool isAsx200 = _connectionDictionary.TryGetValue("DataSource",out dataSource);
                string initialCatalog = _connectionDictionary["InitialCatalog"];
                string winAuth = _connectionDictionary["Access"];
                string server;
                bool isAsx300 = _connectionDictionary.TryGetValue("Server", out server);

                // Both values are decrypted before Access is checked, so an invalid hex value
                // throws even when integrated security is selected.
                string userID = TdesConverter.Decode(USER_KEY, _connectionDictionary["UserID"]);
                string password = TdesConverter.Decode(USER_KEY, _connectionDictionary["Password"]);
                
                // Only the exact string "1" selects integrated security. Any other value,
                // including empty, uses a SQL login built from the decoded user ID and password.
                if (winAuth == "1") {
                    winAuth = "SSPI;";
                }
                else {                    
                    winAuth = "false;User ID=" + userID + ";Password=" + password + ";";
                }

                string conString = "";
                // For example, DataSource "srv", InitialCatalog "db" and Access "1" give "Data
                // Source=srv;Initial Catalog=db;Integrated Security=SSPI;". The Server form
                // instead appends \ASM200 to the server value, giving "Server=srv\ASM200;...".
                if (isAsx200) {
                    conString = "Data Source=" + dataSource + ";Initial Catalog=" + initialCatalog + ";Integrated Security=" + winAuth;
                }
                else {

                    // ASX300からの書き方
                    conString = "Server=" + server + "\\ASM200;Initial Catalog=" + initialCatalog + ";Integrated Security=" + winAuth;
                }

                // The assembled plain string is copied into a SecureString;
                // DBConnection.SqlConnection turns it back into a string right before opening.
                return SecureStringConverter.Encode(conString);
            }
        }
    }
}
