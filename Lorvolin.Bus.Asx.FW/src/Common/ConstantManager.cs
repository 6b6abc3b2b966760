/*
 * Holds the application's constants as a string table built from constants.xml in the aplxml
 * folder; fixed limits are then written over or added to it. It also holds camera titles read from
 * CameraTitle.csv. The single instance is created lazily under a lock. Its constructor runs Load,
 * then reads the OS version through WMI and the physical memory size. Load can be called again to
 * rebuild both tables from the files. Callers read values through GetAsString and GetAsInt, which
 * throw ArgumentException for an absent key or a non-integer value.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using Microsoft.VisualBasic;
using System.IO;

namespace Lorvolin.Bus.Asx.FW.Common
{
    /// <summary>
    /// 定数定義xmlを保持管理するクラス
    /// </summary>
    public class ConstantManager
    {

        /// <summary>ライン名</summary>
        public static LineupValue Lineup
        {
            // Static and separate from the instance, so it can be read or set without loading any
            // file; it starts as None.
            get { return _lineup; }
            set { _lineup = value; }
        }

        /// <summary>
        /// インスタンスを取得する
        /// </summary>
        public static ConstantManager Instance
        {
            get
            {
                // The unlocked test avoids the lock once the instance exists; the second test
                // under the lock keeps two racing threads from both constructing it.
                if (_constantManager == null)
                {
                    lock (_syncRoot)
                    {
                        if (_constantManager == null)
                        {
                            // If the constructor throws, the field stays null and the next access
                            // retries the whole construction.
                            _constantManager = new ConstantManager();
                        }
                    }
                }
                return _constantManager;
            }
        }

        /// <summary>ラインナップ定数:ASM20</summary>
        public const string LINEUP_ASM20_VALUE = "190";

        /// <summary>ラインナップ定数:ASM20</summary>
        public const string LINEUP_ASM20_STRING = "ASM20";

        /// <summary>ラインナップ定数:ASM200</summary>
        public const string LINEUP_ASM200_VALUE = "200";

        /// <summary>ラインナップ定数:ASM200</summary>
        public const string LINEUP_ASM200_STRING = "ASM200";

        /// <summary>ラインナップ定数:ASM100 L1</summary>
        public const string LINEUP_ASM100_L1_VALUE = "1";

        /// <summary>ラインナップ定数:ASM100 L2</summary>
        public const string LINEUP_ASM100_L2_VALUE = "2";

        /// <summary>ラインナップ定数:ASM100 L3</summary>
        public const string LINEUP_ASM100_L3_VALUE = "3";

        /// <summary>ラインナップ定数:ASM100 L4</summary>
        public const string LINEUP_ASM100_L4_VALUE = "4";

        /// <summary>ラインナップ定数:ASM100 E1</summary>
        public const string LINEUP_ASM100_E1_VALUE = "10";

        /// <summary>ラインナップ定数:ASM100 E2</summary>
        public const string LINEUP_ASM100_E2_VALUE = "20";

        /// <summary>ラインナップ定数:ASM10_E101</summary>
        public const string LINEUP_ASM10_E101_VALUE = "110";

        /// <summary>ラインナップ定数:ASM10_L103</summary>
        public const string LINEUP_ASM10_L103_VALUE = "103";

        /// <summary>ラインナップ定数:ASM10_L103A</summary>
        public const string LINEUP_ASM10_L103A_VALUE = "1031";


        private XmlDocument _reader;
        private Dictionary<string, string> _constants;
        private static ConstantManager _constantManager;
        private static object _syncRoot = new object();
        /// <summary>
        /// Both file paths are computed on first use of the type from the executing assembly's
        /// folder, and both point into its aplxml subfolder.
        /// </summary>
        private static string _fileName = GetApplicationXmlPath() + @"\constants.xml";
        private static LineupValue _lineup = LineupValue.None;
        private static string _cameraTitleFileName = GetCameraTitlePath() + @"\CameraTitle.csv";
        /// <summary>
        /// Camera titles keyed first by camera ID string, then by camera number; Load clears and
        /// refills it.
        /// </summary>
        private Dictionary<string, Dictionary<int, CameraTitleInfo>> _cameraTitleList = new Dictionary<string, Dictionary<int, CameraTitleInfo>>();

        private const string MaxSequenceKey = "MaxSequence";
        private const string MaxAlarmLogKey = "MaxAlarmLog";
        private const string AfterDelAlarmLogKey = "AfterDelAlarmLog";
        private const string maxSequenceNormalString = "10";
        private const string maxAlarmLog = "30300";
        private const string afterDelAlarmLog = "30000";
        private const string maxSequenceReportingString = "20";
        private const string maxAlarmLogReporting = "60600";
        private const string afterDelAlarmLogReporting = "60000";

        /// <summary>
        /// Major, minor and build parts of the OS version, filled by GetOSVersion; they stay zero
        /// unless WMI reports exactly three dot-separated parts.
        /// </summary>
        private int[] _osVersion = new int[3];
        /// <summary>
        /// Physical memory in bytes, filled once by the constructor.
        /// </summary>
        private UInt64 _totalVisibleMemorySize = 0;

        #region ラインナップ定数

        /// <summary>
        /// The numbers match the lineup codes; None is the value before Lineup is set.
        /// </summary>
        public enum LineupValue
        {
            None        = 0,    //初期化完了前
            ASM20       = 190,  //ASM20
            ASM200      = 200,  //ASM200
            ASM30       = 290,  //ASM30
            ASM300      = 300,  //ASM300
        }
        #endregion

        #region 仕向け定数

        public enum DestinationType
        {
            None    = 0,        //初期化完了前
            Japan   = 1,        //750
            Foreign = 2         //390/530
        }
        #endregion

        #region 編集/商品サブセット定数

        public enum EditionType
        {
            None                = 0, //初期化完了前
            Demo                = 1, //編集デモ
            ProductDemo         = 2, //商品デモ
            Product             = 3, //商品
            ProductASR500Demo   = 4, //ASR500デモ
            ProductASR500       = 5  //ASR500
        }
        #endregion

        #region アラーム通報サブセット定数

        public enum ReportingSubset
        {
            Off = 0,    //非対応
            On  = 1     //対応
        }

        #endregion

        #region 構造体定義

        /// <summary>
        /// カメラタイトル情報
        /// </summary>
        private struct CameraTitleInfo
        {
            /// <summary>
            /// First and second title lines for one camera, taken from the third and fourth CSV
            /// fields.
            /// </summary>
            public string title1;
            public string title2;
        }
        #endregion

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        private ConstantManager()
        {
            // Load runs first, so a missing or malformed constants.xml throws here before the WMI
            // query starts.
            Load();
            GetOSVersion();
            GetTotalVisibleMemorySize();
        }
        #endregion

        #region publicメソッド

        /// <summary>
        ///  構成定義xmlを読み込む
        /// </summary>
        public void Load()
        {
            // Load builds a fresh table and camera title list each time.
            _constants = new Dictionary<string, string>();
            _cameraTitleList.Clear();

            // xmlを読み込む
            _reader = new XmlDocument();
            // If this throws during a reload, the instance keeps the emptied table and list, so
            // later lookups fail until a Load succeeds.
            _reader.Load(_fileName);
            XmlDocument xmlDoc = (XmlDocument)_reader.Clone();
            XmlNodeList constantElements = xmlDoc.GetElementsByTagName("constant");
            for (int i = 0; i < constantElements.Count; i++)
            {
                XmlElement element = (XmlElement)constantElements.Item(i);
                string name = element.GetAttribute("name");
                string value = element.GetAttribute("value");
                // Add throws on a repeated name, so duplicate constant elements stop the load at
                // that point.
                _constants.Add(name, value);
            }

            // Fixed limits are applied after the XML is read. For MaxRecorder,
            // MaxIndependenceEncoder, MaxIndependenceCamera, MaxIndependenceNetworkMic and MaxPOS
            // they replace any XML value, while the four further down only fill in keys that are
            // missing.
            int PlayerNum = 100;
            int MaxIndependenceEncoder = 64;
            int MaxIndependenceCamera = 256;
            int MaxIndependenceDecoderDefault = 10;
            int MaxIndependenceNetworkMic = 256;
            int MaxCameraGroupDefault = 2000;
            int MaxFaceServerDefault = 10;
            int MaxAlarmLinkageDefault = 512;
            int MaxExDeviceLinkageDefault = 65535;
            int MaxCategoryDefault = 10;
            int MaxPOSDefault = 1;

            // Whatever the XML says, MaxRecorder ends up as "100".
            string sPlayerNum = PlayerNum.ToString();
            if (_constants.ContainsKey("MaxRecorder"))
            {
                _constants["MaxRecorder"] = sPlayerNum;
            }
            else
            {
                _constants.Add("MaxRecorder", sPlayerNum);
            }

            string sMaxIndependenceEncoder;
            // Same overwrite as MaxRecorder: any XML value is discarded and "64" is stored.
            sMaxIndependenceEncoder = MaxIndependenceEncoder.ToString();
            if (_constants.ContainsKey("MaxIndependenceEncoder"))
            {
                _constants["MaxIndependenceEncoder"] = sMaxIndependenceEncoder;
            }
            else
            {
                _constants.Add("MaxIndependenceEncoder", sMaxIndependenceEncoder);
            }

            string sMaxIndependenceCamera;
            // Any XML value is discarded and "256" is stored.
            sMaxIndependenceCamera = MaxIndependenceCamera.ToString();
            if (_constants.ContainsKey("MaxIndependenceCamera"))
            {
                _constants["MaxIndependenceCamera"] = sMaxIndependenceCamera;
            }
            else
            {
                _constants.Add("MaxIndependenceCamera", sMaxIndependenceCamera);
            }

            string sMaxIndependenceNetworkMic;
            // Any XML value is discarded and "256" is stored, the same as for cameras.
            sMaxIndependenceNetworkMic = MaxIndependenceNetworkMic.ToString();
            if (_constants.ContainsKey("MaxIndependenceNetworkMic"))
            {
                _constants["MaxIndependenceNetworkMic"] = sMaxIndependenceNetworkMic;
            }
            else
            {
                _constants.Add("MaxIndependenceNetworkMic", sMaxIndependenceNetworkMic);
            }

            string sMaxIndependenceDecoder;
            sMaxIndependenceDecoder = MaxIndependenceDecoderDefault.ToString();
            // The decoder count is the one XML value kept when valid: an integer from 1 to 100
            // stays, while e.g. 0, 150 or abc becomes 10, and an absent key is added as 10.
            if (_constants.ContainsKey("MaxIndependenceDecoder"))
            {
                int MaxIndependenceDecoderForXml;
                if (int.TryParse(_constants["MaxIndependenceDecoder"], out MaxIndependenceDecoderForXml))
                {
                    if ((MaxIndependenceDecoderForXml < 1) || (MaxIndependenceDecoderForXml > 100))
                    {
                        _constants["MaxIndependenceDecoder"] = sMaxIndependenceDecoder;
                    }
                }
                else
                {
                    _constants["MaxIndependenceDecoder"] = sMaxIndependenceDecoder;
                }
            }
            else
            {
                _constants.Add("MaxIndependenceDecoder", sMaxIndependenceDecoder);
            }

            // グループ検索用パラメータ
            string sMaxCameraGroupD;
            sMaxCameraGroupD = MaxCameraGroupDefault.ToString();
            string groupSearchValue;
            // TryGetValue leaves groupSearchValue null when GroupSearch is absent, so only an
            // exact "1" forces MaxCameraGroup to 2000, adding the key if needed; otherwise
            // MaxCameraGroup keeps the XML value or stays absent.
            _constants.TryGetValue("GroupSearch", out groupSearchValue);
            if (groupSearchValue == "1")
            {
                _constants["MaxCameraGroup"] = sMaxCameraGroupD;
            }

            //ASM200のみ制限しているパラメータ
            string sMaxFaceServer;
            sMaxFaceServer = MaxFaceServerDefault.ToString();
            // These four keys keep any XML value, even a non-numeric one; the defaults are used
            // only when the key is missing.
            if(!_constants.ContainsKey("MaxFaceServer"))
            {
                _constants.Add("MaxFaceServer", sMaxFaceServer);
            }

            string sMaxAlarmLinkage;
            sMaxAlarmLinkage = MaxAlarmLinkageDefault.ToString();
            if(!_constants.ContainsKey("MaxAlarmLinkage"))
            {
                _constants.Add("MaxAlarmLinkage", sMaxAlarmLinkage);
            }

            string sMaxExDeviceLinkage;
            sMaxExDeviceLinkage = MaxExDeviceLinkageDefault.ToString();
            if(!_constants.ContainsKey("MaxExDeviceLinkage"))
            {
                _constants.Add("MaxExDeviceLinkage", sMaxExDeviceLinkage);
            }

            string sMaxCategory;
            sMaxCategory = MaxCategoryDefault.ToString();
            if(!_constants.ContainsKey("MaxCategory"))
            {
                _constants.Add("MaxCategory", sMaxCategory);
            }

            string sMaxPOS;
            sMaxPOS = MaxPOSDefault.ToString();
            if (_constants.ContainsKey("MaxPOS"))
            {
                // MaxPOS is "1" after every load, whatever the XML gave.
                _constants["MaxPOS"] = sMaxPOS;
            }
            else
            {
                _constants.Add("MaxPOS", sMaxPOS);
            }

            // camera title 
            string tmpCamID = "";
            int tmpCamNum = 0;
            string tmpTitle1 = "";
            string tmpTitle2 = "";
            string line = "";
            try
            {
                // A missing or unreadable CameraTitle.csv, or any failure while reading it, is
                // swallowed by the catch below; rows read before the failure stay in the list.
                using (StreamReader sr = new StreamReader(_cameraTitleFileName))
                {
                    while (sr.EndOfStream == false)
                    {
                        line = sr.ReadLine();
                        string[] data = line.Split(',');
                        // Lines are split on plain commas with no quoting, so a title that
                        // contains a comma gives more than four fields and the line is dropped.
                        if (data.Length != 4)
                        {
                            continue;
                        }
                        tmpCamID = data[0];
                        // A line whose number is not numeric, such as a header, is skipped too.
                        if (int.TryParse(data[1], out tmpCamNum) == false)
                        {
                            continue;
                        }
                        // Camera number 0 is stored as 1, so rows numbered 0 and 1 for the same ID
                        // compete for one slot.
                        if (tmpCamNum == 0)
                        {
                            tmpCamNum = 1;
                        }
                        tmpTitle1 = data[2];
                        tmpTitle2 = data[3];
                        if (_cameraTitleList.ContainsKey(tmpCamID) == false)
                        {
                            Dictionary<int, CameraTitleInfo> dictionary = new Dictionary<int, CameraTitleInfo>();
                            _cameraTitleList.Add(tmpCamID, dictionary);
                        }
                        // The first row for a given ID and number wins and later duplicates are
                        // ignored; e.g. rows CAM1,1,A,B then CAM1,1,C,D keep A and B.
                        if (_cameraTitleList[tmpCamID].ContainsKey(tmpCamNum) == false)
                        {
                            CameraTitleInfo tmpCameraTitle = new CameraTitleInfo();
                            tmpCameraTitle.title1 = tmpTitle1;
                            tmpCameraTitle.title2 = tmpTitle2;
                            _cameraTitleList[tmpCamID].Add(tmpCamNum, tmpCameraTitle);
                        }
                    }
                }
            }
            catch
            {
                //do nothing
            }
        }

        /// <summary>
        ///  キー名に対応する値を取得する
        /// </summary>
        /// <param name="key">キー名</param>
        /// <returns>値</returns>
        public string GetAsString(string key)
        {
            if (_constants.ContainsKey(key))
            {
                return _constants[key];
            }
            else
            {
                // Absent keys throw rather than return a default; e.g. MaxCameraGroup can be
                // absent when neither the XML nor a GroupSearch of 1 supplies it.
                throw new ArgumentException("キー名:" + key + "は定数定義xmlに存在しない");
            }
        }

        /// <summary>
        ///  キー名に対応する値をint型学変換し取得する
        /// </summary>
        /// <param name="key">キー名</param>
        /// <returns>int型値</returns>
        public int GetAsInt(string key)
        {
            string value = GetAsString(key);
            int result;
            // TryParse accepts surrounding white space and a leading sign; e.g. MaxPOS, stored as
            // "1", returns 1.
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
        /// アセンブリのパスを取得する
        /// </summary>
        /// <returns>アセンブリのパス</returns>
        public static string GetAssemblyPath()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string filePath = assembly.Location;
            // Cuts at the last directory separator, so the result has no trailing separator and callers
            // append "\name".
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

        /// <summary>
        /// バックアップファイル格納ディレクトリのパスを取得する
        /// </summary>
        /// <returns>バックアップファイル格納ディレクトリのパス</returns>
        public static string GetBackupPath()
        {
            // Like the other path helpers, this only concatenates and does not check that the
            // folder exists.
            return GetAssemblyPath() + @"\backup";
        }

        /// <summary>
        /// カメラタイトルファイル格納ディレクトリのパスを取得する
        /// </summary>
        /// <returns>カメラタイトルファイル格納ディレクトリのパス</returns>
        public static string GetCameraTitlePath()
        {
            // Returns the same aplxml folder as GetApplicationXmlPath, so CameraTitle.csv sits
            // beside constants.xml.
            return GetAssemblyPath() + @"\aplxml";
        }
        /// <summary>
        /// OSバージョンを取得する
        /// </summary>
        private void GetOSVersion()
        {
            int[] version = new int[3];
            //Create WMI object
            System.Management.ManagementClass mngClass = new System.Management.ManagementClass("Win32_OperatingSystem");
            System.Management.ManagementObjectCollection mngCollection = mngClass.GetInstances();
            try
            {
                string[] versionTemp = { "0", "0", "0", "0" };
                foreach (System.Management.ManagementObject mngObject in mngCollection)
                {
                    if (mngObject["Version"] != null)
                    {
                        versionTemp = mngObject["Version"].ToString().Split('.');
                    }
                }

                // Only a version of exactly three dot-separated numbers is parsed into major,
                // minor and build; any other shape, including the four-part default, leaves all
                // three at 0.
                if (versionTemp.Length == 3)
                {
                    int count = 0;
                    foreach (string temp in versionTemp)
                    {
                        // int.Parse throws on a non-numeric part; the exception then leaves the
                        // constructor after the finally disposes the WMI objects.
                        version[count] = int.Parse(temp);
                        count++;
                        if (count >= 3)
                        {
                            break;
                        }
                    }
                }
                _osVersion = version;
            }
            finally
            {
                // Runs even when parsing throws, releasing the WMI collection and class.
                mngCollection.Dispose();
                mngClass.Dispose();
            }
        }

        /// <summary>
        /// システムメモリサイズを取得する
        /// </summary>
        private void GetTotalVisibleMemorySize()
        {
            Microsoft.VisualBasic.Devices.ComputerInfo PC = new Microsoft.VisualBasic.Devices.ComputerInfo();
            // TotalPhysicalMemory reports installed physical memory in bytes as an unsigned 64-bit
            // value.
            _totalVisibleMemorySize = PC.TotalPhysicalMemory;
        }
        #endregion
    }
}
