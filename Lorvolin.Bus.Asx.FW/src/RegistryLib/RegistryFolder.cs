using System.Collections.Generic;
using System.Xml;

namespace Lorvolin.Bus.Asx.FW.RegistryLib
{
    /// <summary>
    /// Singletonパターンを使用してレジストリ管理クラスを、シリアルにアクセス可能にしたクラス
    /// </summary>
    public sealed class RegistryFolder
    {
        #region 変数宣言

        /// <summary>
        /// RegistryFolderのインスタンスを格納
        /// </summary>
        private static RegistryFolder _registryFolder;

        /// <summary>
        /// 複数スレッド実行時におけるオブジェクトへのアクセスを排他
        /// </summary>
        private static object _syncRoot = new object();

        /// <summary>
        /// XMLDocumentの格納先
        /// </summary>
        private XmlDocument _reader;

        /// <summary>
        /// 構成ファイル読込先
        /// </summary>
        private static string _fileName = Common.ConstantManager.GetApplicationXmlPath() + "\\RegistryLib.xml";

        /// <summary>
        /// キー名を格納するディクショナリ変数
        /// </summary>
        private Dictionary<string, RegistryKey> _keys = new Dictionary<string, RegistryKey>();

        #endregion 変数宣言

        #region プロパティ

        /// <summary>
        /// 本Singletonパターンのインスタンスを取得します。
        /// </summary>
        public static RegistryFolder Instance
        {
            get
            {
                // The first check skips the lock once the instance exists. The second check inside
                // the lock stops two threads that both saw null from each building an instance and
                // loading the file.
                if (_registryFolder == null)
                {
                    lock (_syncRoot)
                    {
                        if (_registryFolder == null)
                        {
                            _registryFolder = new RegistryFolder();
                        }
                    }
                }
                return _registryFolder;
            }
        }

        #endregion プロパティ

        #region コンストラクタ

        /// <summary>
        /// <see cref="RegistryFolder" /> クラスの新しいインスタンスを初期化します。
        /// </summary>
        private RegistryFolder()
        {
            // The XML is loaded during construction, so a missing or malformed file surfaces as an
            // exception from the first Instance access.
            Load();
        }

        #endregion コンストラクタ

        #region メソッド

        /// <summary>
        /// 指定したコレクション内の値を <see cref="RegistryKey" /> で取得します
        /// </summary>
        /// <param name="name">取得する要素の値</param>
        /// <returns>指定された<see cref="RegistryKey" /> </returns>
        public RegistryKey GetKey(string name)
        {
            // Throws KeyNotFoundException when no key element in the file carries this name.
            return _keys[name];
        }

        /// <summary>
        /// XMLファイルの読込を行います。
        /// XMLドキュメント内にある、すべてのkeyノードを読み込み、
        /// 名前ごとに<see cref="RegistryKey" />として格納します。
        /// </summary>
        public void Load()
        {
            _reader = new XmlDocument();
            _reader.Load(_fileName);
            // A reload replaces the keys read before.
            _keys.Clear();

            // Nodes are read from a clone, so _reader keeps the document as it was loaded.
            XmlDocument document = (XmlDocument)_reader.Clone();
            XmlNodeList keyNodes = document.GetElementsByTagName("key");

            for (int nodeIndex = 0; nodeIndex < keyNodes.Count; nodeIndex++)
            {
                XmlElement keyElement = (XmlElement)keyNodes.Item(nodeIndex);

                string name = keyElement.GetAttribute("name");

                RegistryKey key = new RegistryKey();
                // true makes each value prefer the registry and fall back to the file's value
                // attribute.
                key.Load(keyElement,true);

                // Add throws on a duplicate name attribute.
                _keys.Add(name, key);
            }
        }
        #endregion メソッド
    }
}
