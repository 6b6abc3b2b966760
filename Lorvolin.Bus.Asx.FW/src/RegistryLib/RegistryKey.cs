/*
 * Builds named integer, string and binary settings for one XML key element, taking each value from
 * a Windows registry key when asked to and when the value exists there, and otherwise from the
 * element's own value attribute. Load reads the element's type and subkey (subkey64 on a 64-bit
 * machine), opens the matching registry key through ConfirmRegKey, hands it to DataSetting and
 * then closes it. Optional max, min and check attributes are kept in their own tables by value
 * name. Load is meant to run once per instance: a second call with the same element adds the same
 * names again, and Dictionary.Add throws on them. GetStringValue reads the string table filled by
 * Load.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Win32;
using System.Xml.XPath;

namespace Lorvolin.Bus.Asx.FW.RegistryLib
{
    /// <summary>
    /// Registryコレクションを保持するクラス
    /// </summary>
    public class RegistryKey
    {
        #region 変数宣言

        /// <summary>
        /// Intを格納する<see cref="Dictionary&lt;string,int&gt;"/>クラスのインスタンス
        /// </summary>
        private Dictionary<string, int> _dictionaryInt = new Dictionary<string, int>();

        /// <summary>
        /// Stringを格納する<see cref="Dictionary&lt;string,string&gt;"/>クラスのインスタンス
        /// </summary>
        private Dictionary<string, string> _dictionaryString = new Dictionary<string, string>();

        /// <summary>
        /// binaryを格納する<see cref="Dictionary&lt;string,byte[]&gt;"/>クラスのインスタンス
        /// </summary>
        private Dictionary<string, byte[]> _dictionaryBinary = new Dictionary<string, byte[]>();

        /// <summary>
        /// 各キー文字列を格納するフィールド
        /// </summary>
        private string _type = "";
        /// <summary>
        /// Registry path under the hive that _type selects; taken from the subkey64 or subkey
        /// attribute, depending on Check64bitOs.
        /// </summary>
        private string _subkey = "";

        /// <summary>
        /// Int最大値を格納する <see cref="Dictionary&lt;string,int&gt;"./>クラスのインスタンス
        /// </summary>
        Dictionary<string, int> _maxValue = new Dictionary<string, int>();

        /// <summary>
        /// Int最小値を格納する <see cref="Dictionary&lt;string,int&gt;"./>クラスのインスタンス
        /// </summary>
        Dictionary<string, int> _minValue = new Dictionary<string, int>();

        /// <summary>
        /// チェック値を格納する <see cref="Dictionary&lt;string,string&gt;"./>クラスのインスタンス
        /// </summary>
        Dictionary<string, string> _checkValue = new Dictionary<string, string>();

        #endregion 変数宣言

        #region メソッド

        /// <summary>
        /// 指定したキーに格納されたレジストリの値を、<see cref="System.String"/>として取得します。
        /// </summary>
        /// <param name="key">文字列値を取得するキーの名前。</param>
        /// <returns>指定したキーに関連付けられた値。</returns>
        /// <exception cref="System.ArgumentNullException">keyがnull。</exception>
        /// <exception cref="System.ArgumentException">指定したキーが存在しない。</exception>
        public string GetStringValue(string key)
        {
            // Checked first, so a null key gives an ArgumentNullException that names key instead
            // of reaching the dictionary lookup.
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            // Only string_value entries are stored in this table, so a name declared as int_value
            // or binary_value still ends in the ArgumentException below.
            if (_dictionaryString.ContainsKey(key))
            {
                return _dictionaryString[key];
            }
            else
            {
                throw new ArgumentException("設定ファイルに存在しないKEYが指定されました。");
            }
        }

        #region GetValue
        /// <summary>
        /// Registory KEYにNodeで指定した値を代入します
        /// </summary>
        /// <param name="navigableKey">指定した値を配置したプレースホルダ</param>
        /// <param name="getRegistryFlag">レジストリから値を取得する場合はtrue</param>
        public void Load(IXPathNavigable navigableKey, bool getRegistryFlag)
        {
            // The argument must really be an XmlElement, because the cast below throws
            // InvalidCastException for any other IXPathNavigable.
            if (navigableKey == null)
            {
                throw new ArgumentNullException("navigableKey");
            }

            //導かれたIXPath変数をXmlElementにキャストしてデータをkey文字列に格納
            XmlElement elemKey = (XmlElement)navigableKey;

            // GetAttribute returns an empty string for a missing attribute, so a missing type is
            // reported as an ArgumentNullException named type even though nothing is null.
            _type = elemKey.GetAttribute("type");
            if (_type == string.Empty)
            {
                throw new ArgumentNullException("type");
            }

            // There is no fallback between the two attributes: on a 64-bit machine an element with
            // only subkey still fails the empty check below.
            if (Check64bitOs())
            {
                _subkey = elemKey.GetAttribute("subkey64");
            }
            else
            {
                _subkey = elemKey.GetAttribute("subkey");
            }

            if (_subkey == string.Empty)
            {
                throw new ArgumentNullException("subkey");
            }


            // KEY一致確認
            Microsoft.Win32.RegistryKey regKey = null;
            // ConfirmRegKey yields null for a type it does not recognise, and OpenSubKey yields
            // null when the path does not exist, so both cases take the XML-only branch.
            ConfirmRegKey(out regKey);

            // 存在チェック
            if (regKey == null)
            {
                // With no registry key, the flag is forced to false, so every value comes from the
                // XML attributes and the null regKey is never dereferenced.
                DataSetting(elemKey, regKey, false);
            }
            else
            {
                // Closed only after DataSetting has read every value through it, or failed.
                try
                {
                    DataSetting(elemKey, regKey, getRegistryFlag);
                }
                finally
                {
                    regKey.Close();
                }
            }
        }

        /// <summary>
        /// 値をレジストリから取得します。
        /// </summary>
        /// <param name="elemKey">キー名の配列</param>
        /// <param name="regKey">レジストリ</param>
        /// <param name="registryFlag">レジストリから値を取得する場合はtrue</param>
        private void DataSetting(XmlElement elemKey, Microsoft.Win32.RegistryKey regKey, bool registryFlag)
        {
            //導かれたインタフェースをNodeListにキャストしてデータを報告形式ごとにIntの場合Stringの場合に分けて格納
            XmlNodeList stLInt = elemKey.GetElementsByTagName("int_value");
            // GetElementsByTagName finds int_value elements at any depth below the key element,
            // not only its direct children.
            for (int i = 0; i < stLInt.Count; i++)
            {
                //Intデータの配分ループ文
                XmlElement valueElement = (XmlElement)stLInt.Item(i);

                string name = valueElement.GetAttribute("name");

                //レジストリの取得値を格納する変数
                object value = null;

                // The registry value goes through Convert.ToInt32, so a DWORD is stored as it is
                // and numeric text such as "42" becomes 42, while non-numeric text throws and
                // stops Load.
                if (registryFlag)
                {
                    //レジストリから値を取得
                    value = regKey.GetValue(name);

                    //値がレジストリに存在するとき
                    if (value != null)
                    {
                        //取得した値を変換して、Intの辞書型配列に格納
                        _dictionaryInt.Add(name, Convert.ToInt32(value));
                    }
                }

                // レジストリの値が取得できなかった場合は、設定ファイルから取得する
                if (registryFlag == false || value == null)
                {
                    // Reached when the registry is not used or has no value of this name; a
                    // missing or empty value attribute makes Int32.Parse throw, so every int_value
                    // needs a number in XML.
                    string value_Str = valueElement.GetAttribute("value");
                    _dictionaryInt.Add(name, Int32.Parse(value_Str));
                }

                // The bounds are only stored, never applied to the value read above; max="100"
                // stores 100, and text that does not parse, such as "abc", is dropped without an
                // error.
                string max = valueElement.GetAttribute("max");
                if (max.Length > 0)
                {
                    // 上限値が指定してあった場合
                    int maxValue = 0;
                    if (Int32.TryParse(max, out maxValue))
                    {
                        _maxValue.Add(name, maxValue);
                    }
                }
                string min = valueElement.GetAttribute("min");
                if (min.Length > 0)
                {
                    // 下限値が指定してあった場合
                    int minValue = 0;
                    if (Int32.TryParse(min, out minValue))
                    {
                        _minValue.Add(name, minValue);
                    }
                }
            }

            // The string pass follows the same order as the int pass: registry first when allowed,
            // then the XML value, with a missing value attribute stored as an empty string.
            XmlNodeList stNStr = elemKey.GetElementsByTagName("string_value");
            for (int i = 0; i < stNStr.Count; i++)
            {
                //String型データの配分ループ文
                XmlElement strElement = (XmlElement)stNStr.Item(i);

                string name = strElement.GetAttribute("name");

                //レジストリの取得値を格納する変数
                object value = null;

                if (registryFlag)
                {
                    // Any registry type is accepted here and stored through ToString, so a DWORD
                    // of 5 becomes "5".
                    value = regKey.GetValue(name);
                    //値がレジストリに存在するとき
                    if (value != null)
                    {
                        //取得した値を変換して、Stringの辞書型配列に格納
                        _dictionaryString.Add(name, value.ToString());
                    }
                }

                // レジストリの値が取得できなかった場合は、設定ファイルから取得する
                if (registryFlag == false || value == null)
                {
                    string value_Str = strElement.GetAttribute("value");
                    _dictionaryString.Add(name, value_Str);
                }

                // A check value is kept only when the attribute has text; an element without one
                // leaves no entry in _checkValue.
                string strCheckVal = strElement.GetAttribute("check");
                if (strCheckVal.Length > 0)
                {
                    _checkValue.Add(name, strCheckVal);
                }
            }
            XmlNodeList stNBin = elemKey.GetElementsByTagName("binary_value");
            for (int i = 0; i < stNBin.Count; i++)
            {
                XmlElement binElement = (XmlElement)stNBin.Item(i);
                string name = binElement.GetAttribute("name");

                //レジストリの取得値を格納する変数
                object value = null;

                // The registry value is cast straight to byte[], so a value of another kind under
                // this name throws InvalidCastException and stops Load.
                if (registryFlag)
                {
                    //レジストリKEYを検索して辞書型配列に格納
                    value = regKey.GetValue(name);

                    //値がレジストリに存在するとき
                    if (value != null)
                    {
                        _dictionaryBinary.Add(name, (byte[])value);
                    }
                }

                // レジストリの値が取得できなかった場合は、設定ファイルから取得する
                if (registryFlag == false || value == null)
                {

                    // The XML form is comma-separated decimal bytes: "1,2,255" gives {1, 2, 255}.
                    // An empty value splits into one empty string, which Byte.Parse rejects, and
                    // "256" overflows a byte, so both throw.
                    String val = binElement.GetAttribute("value");
                    string[] strCont = val.Split(new char[] { ',' });

                    byte[] bytCont = new byte[strCont.Length];
                    for (int x = 0; x < strCont.Length; x++)
                    {
                        bytCont[x] = Byte.Parse(strCont[x]);
                    }

                    _dictionaryBinary.Add(name, bytCont);
                }
            }
        }
        #endregion

        #region ConfirmRegKey
        /// <summary>
        /// Registryの登録の確認をします。
        /// </summary>
        /// <param name="regKey" > 登録名</param>
        private void ConfirmRegKey(out Microsoft.Win32.RegistryKey regKey)
        {
            //各種レジストリの設定ファイルからユーザーレベル
            if (_type == "HKCU")
            {
                // The type text is compared exactly and case-sensitively: HKCU, HKLM, HKCR, HKUS
                // and HKCF map to the current user, local machine, classes root, users and current
                // config hives, and OpenSubKey opens the key read-only.
                regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_subkey);
            }

            else if (_type == "HKLM")
            {
                regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_subkey);
            }
            else if (_type == "HKCR")
            {
                regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(_subkey);
            }
            else if (_type == "HKUS")
            {
                regKey = Microsoft.Win32.Registry.Users.OpenSubKey(_subkey);
            }

            else if (_type == "HKCF")
            {
                regKey = Microsoft.Win32.Registry.CurrentConfig.OpenSubKey(_subkey);
            }
            else
            {
                // Any other type text, such as "hklm", leaves no registry key, so Load falls back
                // to XML values without an error.
                regKey = null;
            }
        }
        #endregion

        #region Check64bitOs
        /// <summary>
        /// OSが32bitか64bitか確認します。
        /// </summary>
        private Boolean Check64bitOs()
        {
            // Reads the machine-level PROCESSOR_ARCHITECTURE variable, so the answer reflects the
            // machine and not the bitness of the running process: "AMD64" gives true, while "x86"
            // or a missing variable gives false.
            if(Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                string architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine);
                // 環境変数が存在しない、値が存在しないを確認する
                if (architecture == null || architecture == "x86")
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                // Platforms other than Windows NT count as 32-bit, so the subkey attribute is used
                // there.
                return false;
            }
        }
        #endregion


        #endregion メソッド
    }
}
