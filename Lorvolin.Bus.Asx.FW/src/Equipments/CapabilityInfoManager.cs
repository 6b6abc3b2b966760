/*
 * Packs a capability XML file into a backup file and unpacks it again, and records SQL Server
 * versions along the way. JoinFile writes an ASCII header, then the backup bytes, then the XML
 * bytes, and swaps the result in for the backup. The header holds a key, four five-digit
 * file-version fields of the entry assembly and a ten-digit backup size. SplitFile tries
 * StartSplit with each known header layout until one matches. A match writes the payload back over
 * the backup and the trailing bytes to a .tempXml file, whose path is returned. The V140 attempt,
 * tried first, fills the static _sqlVer from the live server and _sqlVerBackup from the header.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using Lorvolin.Bus.Asx.FW.Common;
using Lorvolin.Bus.Asx.FW.DBConnectionLib;
using Lorvolin.Bus.Asx.FW.APLogLib;
using System.Data.SqlClient;

namespace Lorvolin.Bus.Asx.FW.Equipments {
	/// <summary>
	/// CapabilityInfoManagerクラスを提供します。
	/// </summary>
	public class CapabilityInfoManager {
		#region Private変数
		/// <summary>
		/// Header key that JoinFile writes. The split order in SplitFile runs from the most
		/// specific layout to the oldest, and then to this one.
		/// </summary>
		private const string _startKeyASM300V100 = "ASM300V100BACKUP";
		private const string _startKeyASM200V140 = "ASM200V140BACKUP";
		private const string _startKeyASM200     = "ASM200BACKUP";
		private const string _startKeyASM100     = "ASM100BACKUP";
		private const string _startKeyASM200V110B = "ASM200REPORT";
		private static string _fileName          = ConstantManager.GetApplicationXmlPath() + "\\capabilityinfo.xml";
		private const string _versionDigit       = "00000";
		private const string _sizeDigit          = "0000000000";
		private const int    SQLSERVER_VERSION_NUM  = 4; //SQLServerのバージョン項目数
		private const string _sqlserverVersionDigit = "00000";  // SQLServerのバージョン桁数
		/// <summary>
		/// Header sizes in bytes are 12+20+10 = 42 for the three 12-character keys and 16+20+10 =
		/// 46 for ASM300V100. ASM200V140 takes 16+20+10+20 = 66, because its header adds four
		/// five-digit SQL Server version fields.
		/// </summary>
		private readonly int    _headerSizeASM100= _startKeyASM100.Length + _versionDigit.Length * 4 + _sizeDigit.Length;
		private readonly int    _headerSizeASM200= _startKeyASM200.Length + _versionDigit.Length * 4 + _sizeDigit.Length;
		private readonly int    _headerSizeASM200V110B = _startKeyASM200V110B.Length + _versionDigit.Length * 4 + _sizeDigit.Length;
		private readonly int    _headerSizeASM200V140 = _startKeyASM200V140.Length + _versionDigit.Length * 4 + _sizeDigit.Length
																						  + _sqlserverVersionDigit.Length * SQLSERVER_VERSION_NUM;
		private readonly int    _headerSizeASM300V100 = _startKeyASM300V100.Length + _versionDigit.Length * 4 + _sizeDigit.Length;
		private const string _tempBackupExtension     = ".tempBak";
		private const string _tempXmlExtension        = ".tempXml";
		private const string _delimiter          = "<delimiter>";
		private static CapabilityInfoManager    _capabilityManager = null;
		private static object                    _syncRoot = new object();
		private        Dictionary<string, CapabilityInfoItem>   _xmlInfoDictionary;
		private        Dictionary<string, CapabilityInfoItem>   _xmlInfoDictionaryTemp;
		private        int                       _digit;
		/// <summary>
		/// These fields are static, so the values set by the latest SplitFile are seen by every
		/// caller through SQLServerVersion and SQLServerVersionBackup. Both are null until a split
		/// sets them.
		/// </summary>
		private static string[]                  _sqlVer;               // SQLServerバージョン
		private static string[]                  _sqlVerBackup;         // SQLServerバージョン(バックアップ)
		#endregion
		#region Constructor
		/// <summary>
		/// CapabilityInfoManagerクラスの新しいインスタンスを初期化します。
		/// </summary>
		private CapabilityInfoManager() {
			_xmlInfoDictionary		=	new Dictionary<string, CapabilityInfoItem>();
			_xmlInfoDictionaryTemp	=	new Dictionary<string, CapabilityInfoItem>();
            _digit					=	ConstantManager.Instance.GetAsInt("CapabilityVersionDigit");
		}
		#endregion
		#region パブリックメソッド
		/// <summary>
		/// インスタンスを返します。
		/// </summary>
		public static CapabilityInfoManager Instance {
			get {
				// 最初の１回だけロックをかけて、インスタンスを生成する。
				if( _capabilityManager == null ){
					lock( _syncRoot ){
						// The outer test skips the lock once the instance exists. The inner test
						// stops two racing first callers from each building an instance.
						if( _capabilityManager == null ){
							_capabilityManager = new CapabilityInfoManager();
						}
					}
				}
				return _capabilityManager;
			}
		}
		/// <summary>
		/// SQLServerバージョン
		/// </summary>
		/// <returns></returns>
		public static string[] SQLServerVersion {
			get {
				// Returns the stored array itself, not a copy.
				return _sqlVer;                                   // SQLServerバージョン
			}
		}
		/// <summary>
		/// SQLServerバージョン(バックアップ)
		/// </summary>
		/// <returns></returns>
		public static string[] SQLServerVersionBackup {
			get {
				return _sqlVerBackup;                                   // SQLServerバージョン(バックアップ)
			}
		}
		/// <summary>
		/// バックアップファイルにバイナリで情報を付加する
		/// </summary>
		/// <param name="backupPath"></param>
		/// <param name="xmlFileName"></param>
		/// <returns></returns>
		public bool JoinFile(string backupPath, string xmlFileName="") {
			APLog.Print( "FW",
						APLog.LogLevel.Debug,
						"CapabilityInfoManager.JoinFile()" );

			string tempBackupFile	=	null;
			FileStream backupFS		=	null;
			FileStream mdbFile		=	null;
			FileStream xmlFS			=	null;

			// Without capabilityinfo.xml the backup is left untouched and true is returned, even
			// when xmlFileName names some other file.
			if (!System.IO.File.Exists(_fileName)) {
				return true;	
			}

			try {
				// The combined file is built beside the backup under the .tempBak extension and
				// replaces the backup only after everything is written.
				tempBackupFile			=	Path.ChangeExtension(backupPath, _tempBackupExtension);
				mdbFile					=	new FileStream(backupPath, FileMode.Open, FileAccess.Read, FileShare.Read);
				if( xmlFileName=="" ) {
					xmlFS				=	new FileStream(_fileName, FileMode.Open, FileAccess.Read );
				} else {
					xmlFS				=	new FileStream(xmlFileName, FileMode.Open, FileAccess.Read );
				}
				backupFS				=	new FileStream(tempBackupFile, FileMode.Create, FileAccess.Write);

				Assembly assembly		=	Assembly.GetEntryAssembly();
				FileVersionInfo version	=	FileVersionInfo.GetVersionInfo(assembly.Location);

				string fileVersion		=	version.FileMajorPart.ToString(_versionDigit)
				                              	+ version.FileMinorPart.ToString(_versionDigit)
				                              	+ version.FileBuildPart.ToString(_versionDigit)
				                              	+ version.FilePrivatePart.ToString(_versionDigit);

				string size				=	mdbFile.Length.ToString(_sizeDigit);
				// New files always get the ASM300V100 key. With a 12345-byte backup the header
				// ends in "0000012345", 46 bytes in total, matching _headerSizeASM300V100.
				string keyVersion		=	_startKeyASM300V100 + fileVersion + size;

				byte[] bytes			=	Encoding.ASCII.GetBytes(keyVersion);
				backupFS.Write(bytes, 0, bytes.Length);
				

				int c;
				// The backup bytes go first, so the size written in the header tells SplitFile
				// where the XML part begins.
				while ((c = mdbFile.ReadByte()) != -1) {
					backupFS.WriteByte((byte)c);
				}
				while ((c = xmlFS.ReadByte()) != -1) {
					backupFS.WriteByte((byte)c);
				}
				backupFS.Close();
				xmlFS.Close();
				mdbFile.Close();

				// The original is deleted first because File.Move does not overwrite an existing
				// target.
				File.Delete(backupPath);
                File.Move(tempBackupFile, backupPath);

				return true;
			}
			catch (System.Exception ex) {
				APLog.Print( "FW",
						APLog.LogLevel.Debug,
						"CapabilityInfoManager.JoinFile() ★ex=" + ex.ToString() );
				// On failure the streams are closed and only the temporary file is removed, and the
				// exception is rethrown to the caller.
				if( backupFS!=null ) {
					backupFS.Close();
				}
				if( xmlFS!=null ) {
					xmlFS.Close();
				}
				if( mdbFile!=null ) {
					mdbFile.Close();
				}
				if(tempBackupFile != null) {
					File.Delete(tempBackupFile);
				}
				throw;
			}
		}

		/// <summary>
		/// ダウンロードしたファイルから、情報部分を切り出す
		/// </summary>
		/// <param name="backupPath"></param>
		/// <returns></returns>
		public string SplitFile(string backupPath) {
			APLog.Print( "FW",
							APLog.LogLevel.Debug,
							"CapabilityInfoManager.SplitFile()" );
			// Each attempt returns null when its key does not match, so the next layout is tried.
			// Null means no layout matched. The V140 attempt comes first, so the SQL Server
			// versions are read for every file.
			string ret		=	StartSplit( backupPath, _startKeyASM200V140, _headerSizeASM200V140);
			if( string.IsNullOrEmpty(ret) ) {
				ret			=	StartSplit( backupPath, _startKeyASM200, _headerSizeASM200);
				if( string.IsNullOrEmpty(ret) ) {
					ret		=	StartSplit( backupPath, _startKeyASM100, _headerSizeASM100);
					if( string.IsNullOrEmpty(ret) ) {
						ret	=	StartSplit( backupPath, _startKeyASM200V110B, _headerSizeASM200V110B);
						if( string.IsNullOrEmpty(ret) ) {
							ret	=	StartSplit( backupPath, _startKeyASM300V100, _headerSizeASM300V100);
						}
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// 商品をバックアップファイルの先頭ヘッダが違う場合でも処理を行う
		/// </summary>
		/// <param name="backupPath"></param>
		/// <param name="startKey"></param>
		/// <param name="headerSize"></param>
		/// <returns></returns>
		private string StartSplit(string backupPath, string startKey, int headerSize) {
			APLog.Print( "FW",
							APLog.LogLevel.Debug,
							"CapabilityInfoManager.SplitFile()" );

			string tempBackupFile	=	null;
			string tempXmlFile		=	null;
			FileStream writer		=	null;
			FileStream backupFS		=	null;
			FileStream tempFS		=	null;
			string pathRet			= null;

			try {
				// Each attempt recreates both temporary files with FileMode.Create, so any output
				// from an earlier unmatched attempt is truncated.
				tempBackupFile			=	Path.ChangeExtension(backupPath, _tempBackupExtension);
				tempXmlFile				=	Path.ChangeExtension(backupPath, _tempXmlExtension);
				backupFS				=	new FileStream(backupPath, FileMode.Open, FileAccess.Read);
				writer					=	new FileStream(tempBackupFile, FileMode.Create, FileAccess.Write);
				tempFS					=	new FileStream(tempXmlFile, FileMode.Create, FileAccess.Write);

				byte[] bytes		=	new byte[headerSize];
				// The buffer is always headerSize long. On a short file the unread tail stays zero
				// and simply fails the key or number checks below.
				backupFS.Read(bytes, 0, bytes.Length);
				string readString	=	Encoding.ASCII.GetString(bytes);

				string startKeyAsm	=	readString.Substring(0, startKey.Length);
				string versionString=	readString.Substring(startKey.Length, _versionDigit.Length * 4);
				string sizeString	=	readString.Substring(startKey.Length + _versionDigit.Length * 4, _sizeDigit.Length);

				// On a non-numeric stored field, GetSqlServerVersionBackup empties startKey
				// through ref. The key comparison below then fails, and this layout is skipped.
				if (startKey == _startKeyASM200V140) {
					// SQLServerのバージョンを取得する
					_sqlVer				=	GetSqlServerVersion();	// SQLServerのバージョンを取得する
					_sqlVerBackup		=	GetSqlServerVersionBackup(readString, ref startKey);
				}

				if (startKeyAsm==startKey) {
					int size = 0;
					// A size that is not a number, or one above int.MaxValue, fails TryParse, and
					// the layout counts as not matching.
					if (int.TryParse(sizeString, out size)) {
						// The test is strictly less, so at least one byte must follow the payload.
						// For example, header 46 and size 1000 need a file of at least 1047 bytes.
						if ((headerSize+size) < backupFS.Length) {
							int i	=	0;
							while ( i < size ) {
								int c = backupFS.ReadByte();
								writer.WriteByte((byte)c);
								++i;
							}
							while ((i = backupFS.ReadByte()) != -1) {
								tempFS.WriteByte((byte)i);
							}
							writer.Close();
							tempFS.Close();
							backupFS.Close();

							// The backup is replaced by the bare payload only after all three
							// streams are closed.
							File.Delete(backupPath);
							File.Move(tempBackupFile, backupPath);
							
							pathRet = tempXmlFile;
						}
					}
				}
			}
			catch (System.Exception ex) {
				// Any failure is logged and this attempt returns null, so SplitFile moves on to
				// the next layout.
				APLog.Print( "FW",
						APLog.LogLevel.Debug,
						"CapabilityInfoManager.SplitFile() ★ex=" + ex.ToString() );
			}
			finally {
				if(writer != null) {
					writer.Close();
					writer.Dispose();
				}
				if(tempFS != null) {
					tempFS.Close();
					tempFS.Dispose();
				}
				if(backupFS != null) {
					backupFS.Close();
					backupFS.Dispose();
				}
			}
			return pathRet;
		}

		/// <summary>
		/// 指定したパスのファイルを削除
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public bool DeleteFile(string path) {
			APLog.Print( "FW",
							APLog.LogLevel.Debug,
							"CapabilityInfoManager.DeleteFile(path)" );
			try {
				// A missing file counts as success. False comes back only when the delete itself
				// throws.
				if (File.Exists(path)) {
					File.Delete(path);
				}
				return true;
			}
			catch (System.Exception ex) {
				APLog.Print( "FW",
						APLog.LogLevel.Debug,
						"CapabilityInfoManager.DeleteFile(path) ★ex=" + ex.ToString() );
				return false;
			}
		}
		/// <summary>
		/// SQLServerのバージョンを取得する
		/// </summary>
		/// <returns></returns>
		public string[] GetSqlServerVersion() {
			APLog.Print( "FW",
						APLog.LogLevel.Debug,
						"CapabilityInfoManager.GetSqlServerVersion()" );

			DBConnection	cn			=	null;
			SqlCommand		sqlcmd		=	null;
			SqlDataReader   sqlread		=	null;
			string[] version = null;

			string[] sqlserverVersion       =	new string[SQLSERVER_VERSION_NUM];
			try {
				cn			=	new DBConnection();
				// A failed open only sets ErrorCode, so ExecQuery then throws on the closed
				// connection and the catch below handles it.
				cn.SqlConnection();

				sqlcmd		=	new SqlCommand("SELECT SERVERPROPERTY('productversion')");
				sqlread		=	cn.ExecQuery(sqlcmd);
				sqlread.Read();

				// 製品バージョンの取得
				if(sqlread[0] != DBNull.Value)
				{
					APLog.Print( "FW",
									APLog.LogLevel.Debug,
									"CapabilityInfoManager.GetSqlServerVersion()"+ sqlread[0].ToString() );

					// For example, "8.0.1000.238" gives "00008", "00000", "01000", "00238". Fewer
					// than four parts leave the remaining entries null.
					version = sqlread[0].ToString().Split('.');
					for(int i = 0; i < SQLSERVER_VERSION_NUM; ++i)
					{
						if(i < version.Length)
						{
							int Ver = int.Parse(version[i]);         //例、8.0.1000.238 バージョンが8.0.1000.238
							sqlserverVersion[i] = Ver.ToString("00000");
						}
					}
				}

				
			}
			catch( Exception ex ) {
				// A non-numeric part stops filling at that index. Entries already filled are kept,
				// and the partly filled array is returned.
				APLog.Print( "FW",
						APLog.LogLevel.Debug,
						"CapabilityInfoManager.GetSqlServerVersion() ★ex=" + ex.ToString() );
				// SQLServerのバージョンを取得できなかった場合も処理を継続する
			}
			finally {
				if(cn != null) {
					cn.Disconnect();
					cn.Dispose();

				}
				if( sqlread != null ){
					sqlread.Close();
				}
			}
			return sqlserverVersion;
		}
		/// <summary>
		/// バックアップからSQLServerのバージョンを取得
		/// </summary>
		/// <param name="readString"></param>
		/// <param name="startKey"></param>
		/// <returns></returns>
		private string[] GetSqlServerVersionBackup(string readString, ref string startKey) {
			APLog.Print( "FW",
							APLog.LogLevel.Debug,
							"CapabilityInfoManager.GetSqlServerVersionBackup()" );

			string[] sqlVer = new string[SQLSERVER_VERSION_NUM];

			try {
				for (int i = 0; i < SQLSERVER_VERSION_NUM; i++) {
					// The fields start after the key, version and size. With the 16-character V140
					// key they sit at offsets 46, 51, 56 and 61, five characters each, ending at
					// 66, the V140 header size.
					sqlVer[i] = readString.Substring(startKey.Length +
									_versionDigit.Length * 4 +
									_sizeDigit.Length +
									_sqlserverVersionDigit.Length * i, _sqlserverVersionDigit.Length);

					APLog.Print( "FW",
									APLog.LogLevel.Debug,
									"CapabilityInfoManager.GetSqlServerVersionBackup() SQLServerVersion["+i+"]="+sqlVer[i] );

					// 01000が数値になっているかをチェック
					int tempSqlVer = int.Parse(sqlVer[i]);
				}
			} catch (System.Exception) {
				APLog.Print( "FW",
								APLog.LogLevel.Debug,
								"CapabilityInfoManager.GetSqlServerVersionBackup() ★バックアップファイルにSQLServerVersion無し" );
				sqlVer = null;

				// SQLServerバージョンを取れなかった場合は、
				// startKeyの中身を空にして
				// SQLServerバージョンチェックを飛ばす。
				startKey = string.Empty;
			}
			return sqlVer;
		}
		#endregion
	}
}
