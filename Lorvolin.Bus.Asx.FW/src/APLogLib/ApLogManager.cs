/*
 * Loads name/value pairs from the constant elements of ApLog.xml, found in the aplxml folder
 * beside this assembly, into a string table. APLog reads its level, size, file count and folder
 * from that table. A single instance is created lazily and loads the file once in its constructor.
 * GetAsString and GetAsInt then look up keys, throwing ArgumentException for an absent key or a
 * non-integer value.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;

namespace Lorvolin.Bus.Asx.FW.APLogLib
{
    /// <summary>
    /// APログ定義xmlを保持管理するクラス
    /// </summary>
    class ApLogManager
    {

        private static object _syncRoot = new object();
        /// <summary>
        /// Resolved once, on first use of the type, from the folder of the executing assembly.
        /// </summary>
        private static string _fileName = GetApplicationXmlPath() + @"\ApLog.xml";
        private XmlDocument _reader;
        private Dictionary<string, string> _apLogTable;
        private static ApLogManager _apLogManager;

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        private ApLogManager()
        {
            Load();
        }
        #endregion

        /// <summary>
        ///  APログ定義xmlを読み込む
        /// </summary>
        public void Load()
        {
            _apLogTable = new Dictionary<string, string>();

            // xmlを読み込む
            _reader = new XmlDocument();
            // XmlDocument.Load throws if the file is missing or malformed; the exception then
            // escapes the constructor through Instance.
            _reader.Load(_fileName);
            XmlDocument xmlDoc = (XmlDocument)_reader.Clone();
            XmlNodeList constantElements = xmlDoc.GetElementsByTagName("constant");
            for (int i = 0; i < constantElements.Count; i++)
            {
                XmlElement element = (XmlElement)constantElements.Item(i);
                string name = element.GetAttribute("name");
                string value = element.GetAttribute("value");
                // Add throws on a repeated name, so two constant elements with the same name make
                // loading fail.
                _apLogTable.Add(name, value);
            }
            return;
        }

        /// <summary>
        ///  キー名に対応する値を取得する
        /// </summary>
        /// <param name="key">キー名</param>
        /// <returns>値</returns>
        public string GetAsString(string key)
        {
            if (_apLogTable.ContainsKey(key))
            {
                return _apLogTable[key];
            }
            else
            {
                // Lookup is case-sensitive, because the dictionary uses the default string
                // comparer.
                throw new ArgumentException("キー名:" + key + "は定数定義xmlに存在しない");
            }
        }

        /// <summary>
        ///  キー名に対応する値をint型に変換し取得する
        /// </summary>
        /// <param name="key">キー名</param>
        /// <returns>int型値</returns>
        public int GetAsInt(string key)
        {
            string value = GetAsString(key);
            int result;
            // TryParse with default styles accepts surrounding white space and a leading sign, so
            // " 10 " gives 10 while "10MB" throws.
            if (int.TryParse(value, out result))
            {
                return result;
            }
            else
            {
                throw new ArgumentException("キー名:" + key + " 値:" + value + "はint型へ変換できない");
            }
        }


        /// <summary>
        /// インスタンスを取得する
        /// </summary>
        public static ApLogManager Instance
        {
            get
            {
                // The unlocked test skips the lock once the instance exists; the second test under
                // the lock stops two threads that both saw null from loading twice.
                if (_apLogManager == null)
                {
                    lock (_syncRoot)
                    {
                        if (_apLogManager == null)
                        {
                            // If the constructor throws, the field stays null and the next
                            // Instance call tries to load again.
                            _apLogManager = new ApLogManager();
                        }
                    }
                }
                return _apLogManager;
            }
        }

        /// <summary>
        /// アセンブリのパスを取得する
        /// </summary>
        /// <returns>アセンブリのパス</returns>
        public static string GetAssemblyPath()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string filePath = assembly.Location;
            // The result has no trailing separator; callers append "\aplxml".
            int idx = filePath.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
            string path = filePath.Substring(0, idx);
            return path;
        }

        /// <summary>
        /// アセンブリのXMLファイルのパスを取得する
        /// </summary>
        /// <returns>アセンブリのXMLファイルのパス</returns>
        public static string GetApplicationXmlPath()
        {
            return GetAssemblyPath() + @"\aplxml";
        }

    }
}
