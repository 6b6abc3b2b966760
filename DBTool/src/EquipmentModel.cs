/*
 * Holds one piece of equipment's settings as plain fields behind get/set properties, together with
 * a sorted list of CameraModel objects keyed by int. The copy constructor copies every scalar
 * field and fills the new object's own camera list with clones of the source's cameras, so a copy
 * and its source share no CameraModel instance. Clone simply calls that constructor. GetObjectData
 * writes each field under a fixed camelCase key and writes the camera list as a single object.
 * ToString returns the equipment name, or a placeholder when the name is null or empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace DBTool
{
    /// <summary>
    /// 設備情報のデータベース、シリアライズ用
    /// </summary>
    [Serializable]
    public sealed class EquipmentModel : ICloneable, ISerializable
    {
        #region variable

        // 設備ID
        private int _equipmentId = 0;
        // 設備カタログ名称
        private string _catalogName = null;
        // 表示用設備カタログ名称
        private string _dispCatalogName = null;
        // バージョンNo
        private string _versionNo = null;
        // 設備名称
        private string _equipmentName = null;
        // 設備種別
        private int _equipmentType = 0;
        // IPアドレス
        private string _ipAddress = null;
        // HTTPポート番号
        private int _httpPortNo = 0;
        // FTPポート番号
        private int _ftpPortNo = 0;
        // MACアドレス
        private string _macAddress = null;
        // タイムゾーン
        private int _timeZone = 0;
        // 時差修正区分
        private int _timeZoneType = 0;
        // サマータイム 開始日時・終了日時 1～10
        private DateTime? _summerOnDateTime1 = null;
        /// <summary>
        /// On and off values pair up by their index, so SummerOnDateTime1 goes with
        /// SummerOffDateTime1. Null means the slot holds no value. The class keeps no ordering rule
        /// between the two values of a pair or between slots, and either value of a pair may be
        /// null on its own.
        /// </summary>
        private DateTime? _summerOffDateTime1 = null;
        /// <summary>
        /// Slots are separate fields, not an array, so nothing in this class loops over them; each
        /// slot is named by hand in its property, in the copy constructor and in GetObjectData.
        /// </summary>
        private DateTime? _summerOnDateTime2 = null;
        private DateTime? _summerOffDateTime2 = null;
        private DateTime? _summerOnDateTime3 = null;
        private DateTime? _summerOffDateTime3 = null;
        private DateTime? _summerOnDateTime4 = null;
        private DateTime? _summerOffDateTime4 = null;
        private DateTime? _summerOnDateTime5 = null;
        private DateTime? _summerOffDateTime5 = null;
        /// <summary>
        /// Slot 6 onward follows the same pattern; code that reads these slots has to check each
        /// one for null itself.
        /// </summary>
        private DateTime? _summerOnDateTime6 = null;
        private DateTime? _summerOffDateTime6 = null;
        private DateTime? _summerOnDateTime7 = null;
        private DateTime? _summerOffDateTime7 = null;
        private DateTime? _summerOnDateTime8 = null;
        private DateTime? _summerOffDateTime8 = null;
        private DateTime? _summerOnDateTime9 = null;
        private DateTime? _summerOffDateTime9 = null;
        private DateTime? _summerOnDateTime10 = null;
        /// <summary>
        /// The tenth pair is the last slot. An eleventh slot would need a new field, a new
        /// property, a new line in the copy constructor and a new distinct key in GetObjectData,
        /// since no loop covers the slots.
        /// </summary>
        private DateTime? _summerOffDateTime10 = null;
        // 画像取得HTTP使用FLAG
        private bool _useHttpFlag = false;
        // 画像取得FTP使用FLAG
        private bool _useFtpFlag = false;
        // ライブ表示解像度1画面
        private int _liveResolutionScreen1 = 0;
        // ライブ表示解像度4画面
        private int _liveResolutionScreen4 = 0;
        // 端子１～３２画面1のカメラ１６４
        private long? _terminal1Camera164 = null;
        /// <summary>
        /// Each terminal field is a nullable long, and null means no value is stored for that
        /// terminal. Like the summer time slots they are individual fields, so all 32 are listed
        /// one by one in the copy constructor and in GetObjectData.
        /// </summary>
        private long? _terminal2Camera164 = null;
        private long? _terminal3Camera164 = null;
        private long? _terminal4Camera164 = null;
        private long? _terminal5Camera164 = null;
        private long? _terminal6Camera164 = null;
        private long? _terminal7Camera164 = null;
        private long? _terminal8Camera164 = null;
        private long? _terminal9Camera164 = null;
        private long? _terminal10Camera164 = null;
        private long? _terminal11Camera164 = null;
        private long? _terminal12Camera164 = null;
        private long? _terminal13Camera164 = null;
        private long? _terminal14Camera164 = null;
        private long? _terminal15Camera164 = null;
        private long? _terminal16Camera164 = null;
        /// <summary>
        /// Terminals 17 to 32 follow exactly the same shape as 1 to 16; no field here depends on
        /// another.
        /// </summary>
        private long? _terminal17Camera164 = null;
        private long? _terminal18Camera164 = null;
        private long? _terminal19Camera164 = null;
        private long? _terminal20Camera164 = null;
        private long? _terminal21Camera164 = null;
        private long? _terminal22Camera164 = null;
        private long? _terminal23Camera164 = null;
        private long? _terminal24Camera164 = null;
        private long? _terminal25Camera164 = null;
        private long? _terminal26Camera164 = null;
        private long? _terminal27Camera164 = null;
        private long? _terminal28Camera164 = null;
        private long? _terminal29Camera164 = null;
        private long? _terminal30Camera164 = null;
        private long? _terminal31Camera164 = null;
        /// <summary>
        /// Terminal32 is the last of the series; the copy constructor and GetObjectData both stop
        /// at this index, so a new terminal needs entries in both.
        /// </summary>
        private long? _terminal32Camera164 = null;
        // 管理者ログインID
        private string _equipmentLoginId = null;
        // ログインパスワード
        private string _equipmentLoginPass = null;
        // 自動追尾
        private int _autoTracking = 0;
        // 4即(時)時動作モード
        private int _fourStreamMode = 0;
        #endregion variable

        #region property

        /// <summary>
        /// 設備ID
        /// </summary>
        public int EquipmentId
        {
            // Plain pass-through accessor: like every scalar property in this class, the getter
            // returns the backing field and the setter stores the value unchanged, with no checks
            // and no change notification.
            get
            {
                return _equipmentId;
            }
            // Any int is accepted, including 0, which is also the value the field holds before
            // anything is set.
            set
            {
                _equipmentId = value;
            }
        }

        /// <summary>
        /// 設備カタログ名称
        /// </summary>
        public string CatalogName
        {
            // Returns null until a value is set, because the field starts as null.
            get
            {
                return _catalogName;
            }
            // Setting CatalogName does not touch DispCatalogName; the two names are stored and
            // copied separately.
            set
            {
                _catalogName = value;
            }
        }
        /// <summary>
        /// 表示用設備カタログ名称
        /// </summary>
        public string DispCatalogName
        {
            get
            {
                // Like CatalogName this starts as null; callers that display it have to handle
                // null themselves.
                return _dispCatalogName;
            }
            set
            {
                _dispCatalogName = value;
            }
        }
        /// <summary>
        /// バージョンNo
        /// </summary>
        public string VersionNo
        {
            get
            {
                // The version is kept as a string, so no numeric comparison or parsing happens
                // here.
                return _versionNo;
            }
            set
            {
                _versionNo = value;
            }
        }

        /// <summary>
        /// 設備名称
        /// </summary>
        public string EquipmentName
        {
            get
            {
                // This is the name ToString shows; a null or empty value makes ToString return
                // "--" instead.
                return _equipmentName;
            }
            set
            {
                // The string is stored as given, with no trimming, so a name made only of spaces
                // is kept and ToString returns it unchanged.
                _equipmentName = value;
            }
        }

        /// <summary>
        /// 設備種別
        /// </summary>
        public int EquipmentType
        {
            get
            {
                return _equipmentType;
            }
            // Stored as a plain int; nothing in this class maps it to named values or restricts
            // its range.
            set
            {
                _equipmentType = value;
            }
        }

        /// <summary>
        /// IPアドレス
        /// </summary>
        public string IPAddress
        {
            get
            {
                // The address is held as text and never parsed here, so an invalid address is only
                // found by code that uses it.
                return _ipAddress;
            }
            set
            {
                _ipAddress = value;
            }
        }

        /// <summary>
        /// HTTPポート番号
        /// </summary>
        public int HttpPortNo
        {
            get
            {
                return _httpPortNo;
            }
            // Any int is stored, including 0, negative numbers and values above 65535; only code
            // that uses the port would reject them.
            set
            {
                _httpPortNo = value;
            }
        }

        /// <summary>
        /// FTPポート番号
        /// </summary>
        public int FtpPortNo
        {
            get
            {
                return _ftpPortNo;
            }
            // Same rule as HttpPortNo: the value is stored without any range check.
            set
            {
                _ftpPortNo = value;
            }
        }

        /// <summary>
        /// MACアドレス
        /// </summary>
        public string MacAddress
        {
            get
            {
                // Held as text in whatever format the caller supplies; no normalisation of
                // separators or case takes place.
                return _macAddress;
            }
            set
            {
                _macAddress = value;
            }
        }

        /// <summary>
        /// タイムゾーン
        /// </summary>
        public int TimeZone
        {
            get
            {
                // Kept as a plain int; no conversion to or from TimeZoneInfo or an offset happens
                // in this class.
                return _timeZone;
            }
            set
            {
                _timeZone = value;
            }
        }

        /// <summary>
        /// 時差修正区分
        /// </summary>
        public int TimeZoneType
        {
            get
            {
                return _timeZoneType;
            }
            // Stored independently of TimeZone; setting one leaves the other unchanged.
            set
            {
                _timeZoneType = value;
            }
        }
        /// <summary>
        /// サマータイム 開始日時１
        /// </summary>
        public DateTime? SummerOnDateTime1
        {
            get
            {
                // Returns null when slot 1 has no start value; callers must test HasValue before
                // reading Value.
                return _summerOnDateTime1;
            }
            set
            {
                // Assigning null clears the slot; assigning a value does not check it against
                // SummerOffDateTime1.
                _summerOnDateTime1 = value;
            }
        }
        /// <summary>
        /// サマータイム 終了日時１
        /// </summary>
        public DateTime? SummerOffDateTime1
        {
            get
            {
                return _summerOffDateTime1;
            }
            set
            {
                // An end value can be set without a start value and the reverse; the pair is not
                // validated as a unit.
                _summerOffDateTime1 = value;
            }
        }

        /// <summary>
        /// サマータイム 開始日時２
        /// </summary>
        public DateTime? SummerOnDateTime2
        {
            get
            {
                // Slots 2 to 10 behave like slot 1: nullable, unchecked and independent of each
                // other.
                return _summerOnDateTime2;
            }
            set
            {
                _summerOnDateTime2 = value;
            }
        }
        /// <summary>
        /// サマータイム 終了日時２
        /// </summary>
        public DateTime? SummerOffDateTime2
        {
            get
            {
                return _summerOffDateTime2;
            }
            set
            {
                _summerOffDateTime2 = value;
            }
        }
        /// <summary>
        /// サマータイム 開始日時３
        /// </summary>
        public DateTime? SummerOnDateTime3
        {
            get
            {
                return _summerOnDateTime3;
            }
            set
            {
                _summerOnDateTime3 = value;
            }
        }
        /// <summary>
        /// サマータイム 終了日時３
        /// </summary>
        public DateTime? SummerOffDateTime3
        {
            get
            {
                return _summerOffDateTime3;
            }
            set
            {
                _summerOffDateTime3 = value;
            }
        }
        /// <summary>
        /// サマータイム 開始日時４
        /// </summary>
        public DateTime? SummerOnDateTime4
        {
            get
            {
                return _summerOnDateTime4;
            }
            set
            {
                _summerOnDateTime4 = value;
            }
        }
        /// <summary>
        /// サマータイム 終了日時４
        /// </summary>
        public DateTime? SummerOffDateTime4
        {
            get
            {
                return _summerOffDateTime4;
            }
            set
            {
                _summerOffDateTime4 = value;
            }
        }
        /// <summary>
        /// サマータイム 開始日時５
        /// </summary>
        public DateTime? SummerOnDateTime5
        {
            get
            {
                return _summerOnDateTime5;
            }
            set
            {
                _summerOnDateTime5 = value;
            }
        }
        /// <summary>
        /// サマータイム 終了日時５
        /// </summary>
        public DateTime? SummerOffDateTime5
        {
            get
            {
                return _summerOffDateTime5;
            }
            set
            {
                // Slot 5 end value; as with all slots, the object never compares it with other
                // slots.
                _summerOffDateTime5 = value;
            }
        }
        /// <summary>
        /// サマータイム 開始日時６
        /// </summary>
        public DateTime? SummerOnDateTime6
        {
            get
            {
                return _summerOnDateTime6;
            }
            set
            {
                _summerOnDateTime6 = value;
            }
        }
        /// <summary>
        /// サマータイム 終了日時６
        /// </summary>
        public DateTime? SummerOffDateTime6
        {
            get
            {
                return _summerOffDateTime6;
            }
            set
            {
                _summerOffDateTime6 = value;
            }
        }
        /// <summary>
        /// サマータイム 開始日時７
        /// </summary>
        public DateTime? SummerOnDateTime7
        {
            get
            {
                return _summerOnDateTime7;
            }
            set
            {
                _summerOnDateTime7 = value;
            }
        }
        /// <summary>
        /// サマータイム 終了日時７
        /// </summary>
        public DateTime? SummerOffDateTime7
        {
            get
            {
                return _summerOffDateTime7;
            }
            set
            {
                _summerOffDateTime7 = value;
            }
        }
        /// <summary>
        /// サマータイム 開始日時８
        /// </summary>
        public DateTime? SummerOnDateTime8
        {
            get
            {
                return _summerOnDateTime8;
            }
            set
            {
                _summerOnDateTime8 = value;
            }
        }
        /// <summary>
        /// サマータイム 終了日時８
        /// </summary>
        public DateTime? SummerOffDateTime8
        {
            get
            {
                return _summerOffDateTime8;
            }
            set
            {
                _summerOffDateTime8 = value;
            }
        }
        /// <summary>
        /// サマータイム 開始日時９
        /// </summary>
        public DateTime? SummerOnDateTime9
        {
            get
            {
                return _summerOnDateTime9;
            }
            set
            {
                _summerOnDateTime9 = value;
            }
        }
        /// <summary>
        /// サマータイム 終了日時９
        /// </summary>
        public DateTime? SummerOffDateTime9
        {
            get
            {
                return _summerOffDateTime9;
            }
            set
            {
                _summerOffDateTime9 = value;
            }
        }
        /// <summary>
        /// サマータイム 開始日時１０
        /// </summary>
        public DateTime? SummerOnDateTime10
        {
            get
            {
                return _summerOnDateTime10;
            }
            set
            {
                _summerOnDateTime10 = value;
            }
        }
        /// <summary>
        /// サマータイム 終了日時１０
        /// </summary>
        public DateTime? SummerOffDateTime10
        {
            get
            {
                return _summerOffDateTime10;
            }
            set
            {
                // Last end value of the ten slots; GetObjectData writes it under the key
                // summerOffDateTime10.
                _summerOffDateTime10 = value;
            }
        }

        /// <summary>
        /// 画像取得HTTP使用FLAG
        /// </summary>
        public bool UseHttpFlag
        {
            get
            {
                // Independent of UseFtpFlag; both flags may be true, both false, or one of each,
                // and the class imposes no rule between them.
                return _useHttpFlag;
            }
            set
            {
                _useHttpFlag = value;
            }
        }

        /// <summary>
        /// 画像取得FTP使用FLAG
        /// </summary>
        public bool UseFtpFlag
        {
            get
            {
                return _useFtpFlag;
            }
            set
            {
                // Defaults to false, the same as UseHttpFlag, until a value is set.
                _useFtpFlag = value;
            }
        }

        /// <summary>
        /// ライブ表示解像度1画面
        /// </summary>
        public int LiveResolutionScreen1
        {
            get
            {
                // A plain int with no mapping or range check in this class; the default is 0.
                return _liveResolutionScreen1;
            }
            set
            {
                _liveResolutionScreen1 = value;
            }
        }

        /// <summary>
        /// ライブ表示解像度4画面
        /// </summary>
        public int LiveResolutionScreen4
        {
            get
            {
                return _liveResolutionScreen4;
            }
            set
            {
                // Stored separately from LiveResolutionScreen1; changing one does not affect the
                // other.
                _liveResolutionScreen4 = value;
            }
        }

        /// <summary>
        /// 端子1画面1のカメラ番号
        /// </summary>
        public long? Terminal1Camera164
        {
            get
            {
                // Returns null until a value is set, because all terminal fields start as null.
                return _terminal1Camera164;
            }
            set
            {
                // Any long, or null, is accepted; the value is not checked against CameraList keys
                // or any other field.
                _terminal1Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子2のカメラ番号
        /// </summary>
        public long? Terminal2Camera164
        {
            get
            {
                // Terminals 2 to 32 work exactly like terminal 1: a nullable long with a
                // pass-through getter and setter.
                return _terminal2Camera164;
            }
            set
            {
                _terminal2Camera164 = value;
            }
        }
        /// <summary>
        /// 端子3のカメラ番号
        /// </summary>
        public long? Terminal3Camera164
        {
            get
            {
                return _terminal3Camera164;
            }
            set
            {
                _terminal3Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子4のカメラ番号
        /// </summary>
        public long? Terminal4Camera164
        {
            get
            {
                return _terminal4Camera164;
            }
            set
            {
                _terminal4Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子5のカメラ番号
        /// </summary>
        public long? Terminal5Camera164
        {
            get
            {
                return _terminal5Camera164;
            }
            set
            {
                _terminal5Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子6のカメラ番号
        /// </summary>
        public long? Terminal6Camera164
        {
            get
            {
                return _terminal6Camera164;
            }
            set
            {
                _terminal6Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子7のカメラ番号
        /// </summary>
        public long? Terminal7Camera164
        {
            get
            {
                return _terminal7Camera164;
            }
            set
            {
                _terminal7Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子8のカメラ番号
        /// </summary>
        public long? Terminal8Camera164
        {
            get
            {
                return _terminal8Camera164;
            }
            set
            {
                _terminal8Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子9のカメラ番号
        /// </summary>
        public long? Terminal9Camera164
        {
            get
            {
                return _terminal9Camera164;
            }
            set
            {
                _terminal9Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子10のカメラ番号
        /// </summary>
        public long? Terminal10Camera164
        {
            get
            {
                return _terminal10Camera164;
            }
            set
            {
                _terminal10Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子11のカメラ番号
        /// </summary>
        public long? Terminal11Camera164
        {
            get
            {
                return _terminal11Camera164;
            }
            set
            {
                _terminal11Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子12のカメラ番号
        /// </summary>
        public long? Terminal12Camera164
        {
            get
            {
                return _terminal12Camera164;
            }
            set
            {
                _terminal12Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子13のカメラ番号
        /// </summary>
        public long? Terminal13Camera164
        {
            get
            {
                return _terminal13Camera164;
            }
            set
            {
                _terminal13Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子14のカメラ番号
        /// </summary>
        public long? Terminal14Camera164
        {
            get
            {
                return _terminal14Camera164;
            }
            set
            {
                _terminal14Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子15のカメラ番号
        /// </summary>
        public long? Terminal15Camera164
        {
            get
            {
                return _terminal15Camera164;
            }
            set
            {
                _terminal15Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子16のカメラ番号
        /// </summary>
        public long? Terminal16Camera164
        {
            get
            {
                return _terminal16Camera164;
            }
            set
            {
                _terminal16Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子17のカメラ番号
        /// </summary>
        public long? Terminal17Camera164
        {
            get
            {
                return _terminal17Camera164;
            }
            // Same behaviour as every other terminal property; the setter overwrites the field and
            // nothing else.
            set
            {
                _terminal17Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子18のカメラ番号
        /// </summary>
        public long? Terminal18Camera164
        {
            get
            {
                return _terminal18Camera164;
            }
            set
            {
                _terminal18Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子19のカメラ番号
        /// </summary>
        public long? Terminal19Camera164
        {
            get
            {
                return _terminal19Camera164;
            }
            set
            {
                _terminal19Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子20のカメラ番号
        /// </summary>
        public long? Terminal20Camera164
        {
            get
            {
                return _terminal20Camera164;
            }
            set
            {
                _terminal20Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子21のカメラ番号
        /// </summary>
        public long? Terminal21Camera164
        {
            get
            {
                return _terminal21Camera164;
            }
            set
            {
                _terminal21Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子22のカメラ番号
        /// </summary>
        public long? Terminal22Camera164
        {
            get
            {
                return _terminal22Camera164;
            }
            set
            {
                _terminal22Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子23のカメラ番号
        /// </summary>
        public long? Terminal23Camera164
        {
            get
            {
                return _terminal23Camera164;
            }
            set
            {
                _terminal23Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子24のカメラ番号
        /// </summary>
        public long? Terminal24Camera164
        {
            get
            {
                return _terminal24Camera164;
            }
            set
            {
                _terminal24Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子25のカメラ番号
        /// </summary>
        public long? Terminal25Camera164
        {
            get
            {
                return _terminal25Camera164;
            }
            set
            {
                _terminal25Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子26のカメラ番号
        /// </summary>
        public long? Terminal26Camera164
        {
            get
            {
                return _terminal26Camera164;
            }
            set
            {
                _terminal26Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子27のカメラ番号
        /// </summary>
        public long? Terminal27Camera164
        {
            get
            {
                return _terminal27Camera164;
            }
            set
            {
                _terminal27Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子28のカメラ番号
        /// </summary>
        public long? Terminal28Camera164
        {
            get
            {
                return _terminal28Camera164;
            }
            set
            {
                _terminal28Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子29のカメラ番号
        /// </summary>
        public long? Terminal29Camera164
        {
            get
            {
                return _terminal29Camera164;
            }
            set
            {
                _terminal29Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子30のカメラ番号
        /// </summary>
        public long? Terminal30Camera164
        {
            get
            {
                return _terminal30Camera164;
            }
            set
            {
                _terminal30Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子31のカメラ番号
        /// </summary>
        public long? Terminal31Camera164
        {
            get
            {
                return _terminal31Camera164;
            }
            set
            {
                _terminal31Camera164 = value;
            }
        } 
        /// <summary>
        /// 端子32のカメラ番号
        /// </summary>
        public long? Terminal32Camera164
        {
            get
            {
                return _terminal32Camera164;
            }
            set
            {
                // Last terminal setter; GetObjectData writes this field under the key
                // terminal32Camera164.
                _terminal32Camera164 = value;
            }
        } 


        /// <summary>
        /// 管理者ログインID
        /// </summary>
        public string EquipmentLoginId
        {
            get
            {
                // Defaults to null until set; the copy constructor and GetObjectData both carry it
                // along.
                return _equipmentLoginId;
            }
            set
            {
                _equipmentLoginId = value;
            }
        }

        /// <summary>
        /// ログインパスワード
        /// </summary>
        public string EquipmentLoginPass
        {
            get
            {
                // Returned exactly as stored; the copy constructor copies it and GetObjectData
                // writes it under equipmentLoginPass in the same form.
                return _equipmentLoginPass;
            }
            set
            {
                // No length, content or null check is done; the value is stored unchanged.
                _equipmentLoginPass = value;
            }
        }

        /// <summary>
        /// 自動追尾
        /// </summary>
        public int AutoTracking
        {
            get
            {
                return _autoTracking;
            }
            set
            {
                // A plain int with no range check; 0 is the default.
                _autoTracking = value;
            }
        }

        /// <summary>
        /// 4即(時)時動作モード
        /// </summary>
        public int FourStreamMode
        {
            get
            {
                return _fourStreamMode;
            }
            set
            {
                // Stored as given; the class attaches no meaning to particular values.
                _fourStreamMode = value;
            }
        }

        /// <summary>
        /// カメラリスト
        /// </summary>
        /// <remarks>読取専用</remarks>
        private SortedList<int, CameraModel> _cameraList = new SortedList<int, CameraModel>();
        /// <summary>
        /// No setter, so the list instance cannot be replaced, but callers can still add, remove
        /// and edit entries through it. SortedList keeps entries in ascending key order, and adding
        /// a key that is already present throws ArgumentException.
        /// </summary>
        public SortedList<int, CameraModel> CameraList
        {
            get
            {
                // Returns the same list instance on every call, not a copy, so changes made
                // through it belong to this object and are written by GetObjectData.
                return _cameraList;
            }
        }
        #endregion property



        /// <summary>
        /// Example: a null name or "" gives "--", while "Gate A" gives "Gate A". A name of only
        /// spaces has a length above zero, so it is returned as it is.
        /// </summary>
        public override string ToString()
        {
            // Null is tested first, so Length is never read on a null string; Length cannot be
            // negative, so <= 0 matches only the empty string.
            if (_equipmentName == null || _equipmentName.Length <= 0)
            {
                return "--";
            }
            else
            {
                // Returns the stored reference itself; ToString never changes the field.
                return _equipmentName;
            }
        }
        /// <summary>
        /// 新しい設備情報を作成する
        /// </summary>
        public EquipmentModel()
        {
        }

        /// <param name="source">コピー元の設備情報</param>
        public EquipmentModel(EquipmentModel source)
        {
            // source must not be null: this first property read would throw
            // NullReferenceException. Every value is read through the source's properties, which
            // return the fields directly.
            _equipmentId = source.EquipmentId;
            _catalogName = source.CatalogName;
            _dispCatalogName = source.DispCatalogName;
            _versionNo = source.VersionNo;
            // Strings are immutable, so sharing the same string reference with the source behaves
            // the same as copying it.
            _equipmentName = source.EquipmentName;
            _equipmentType = source.EquipmentType;
            _ipAddress = source.IPAddress;
            _httpPortNo = source.HttpPortNo;
            _ftpPortNo = source.FtpPortNo;
            _macAddress = source.MacAddress;
            _timeZone = source.TimeZone;
            _timeZoneType = source.TimeZoneType;
            // DateTime? is a value type, so each slot is copied by value, and null stays null on
            // the new object.
            _summerOnDateTime1 = source.SummerOnDateTime1;
            _summerOffDateTime1 = source.SummerOffDateTime1;
            _summerOnDateTime2 = source.SummerOnDateTime2;
            _summerOffDateTime2 = source.SummerOffDateTime2;
            _summerOnDateTime3 = source.SummerOnDateTime3;
            _summerOffDateTime3 = source.SummerOffDateTime3;
            _summerOnDateTime4 = source.SummerOnDateTime4;
            _summerOffDateTime4 = source.SummerOffDateTime4;
            _summerOnDateTime5 = source.SummerOnDateTime5;
            _summerOffDateTime5 = source.SummerOffDateTime5;
            _summerOnDateTime6 = source.SummerOnDateTime6;
            _summerOffDateTime6 = source.SummerOffDateTime6;
            _summerOnDateTime7 = source.SummerOnDateTime7;
            _summerOffDateTime7 = source.SummerOffDateTime7;
            _summerOnDateTime8 = source.SummerOnDateTime8;
            _summerOffDateTime8 = source.SummerOffDateTime8;
            _summerOnDateTime9 = source.SummerOnDateTime9;
            _summerOffDateTime9 = source.SummerOffDateTime9;
            _summerOnDateTime10 = source.SummerOnDateTime10;
            _summerOffDateTime10 = source.SummerOffDateTime10;
            // Booleans and ints are copied by value; later changes to either object do not show in
            // the other.
            _useHttpFlag = source.UseHttpFlag;
            _useFtpFlag = source.UseFtpFlag;
            _liveResolutionScreen1 = source.LiveResolutionScreen1;
            _liveResolutionScreen4 = source.LiveResolutionScreen4;
            // long? values are copied by value, so a terminal set on the copy never changes the
            // source.
            _terminal1Camera164 = source.Terminal1Camera164;
            _terminal2Camera164 = source.Terminal2Camera164;
            _terminal3Camera164 = source.Terminal3Camera164;
            _terminal4Camera164 = source.Terminal4Camera164;
            _terminal5Camera164 = source.Terminal5Camera164;
            _terminal6Camera164 = source.Terminal6Camera164;
            _terminal7Camera164 = source.Terminal7Camera164;
            _terminal8Camera164 = source.Terminal8Camera164;
            _terminal9Camera164 = source.Terminal9Camera164;
            _terminal10Camera164 = source.Terminal10Camera164;
            _terminal11Camera164 = source.Terminal11Camera164;
            _terminal12Camera164 = source.Terminal12Camera164;
            _terminal13Camera164 = source.Terminal13Camera164;
            _terminal14Camera164 = source.Terminal14Camera164;
            _terminal15Camera164 = source.Terminal15Camera164;
            _terminal16Camera164 = source.Terminal16Camera164;
            _terminal17Camera164 = source.Terminal17Camera164;
            _terminal18Camera164 = source.Terminal18Camera164;
            _terminal19Camera164 = source.Terminal19Camera164;
            _terminal20Camera164 = source.Terminal20Camera164;
            _terminal21Camera164 = source.Terminal21Camera164;
            _terminal22Camera164 = source.Terminal22Camera164;
            _terminal23Camera164 = source.Terminal23Camera164;
            _terminal24Camera164 = source.Terminal24Camera164;
            _terminal25Camera164 = source.Terminal25Camera164;
            _terminal26Camera164 = source.Terminal26Camera164;
            _terminal27Camera164 = source.Terminal27Camera164;
            _terminal28Camera164 = source.Terminal28Camera164;
            _terminal29Camera164 = source.Terminal29Camera164;
            _terminal30Camera164 = source.Terminal30Camera164;
            _terminal31Camera164 = source.Terminal31Camera164;
            _terminal32Camera164 = source.Terminal32Camera164;

            // _cameraList starts empty from its field initializer, and the source's keys are
            // already unique, so Add here cannot meet a duplicate key. Each camera is cloned so
            // that editing a camera on the copy leaves the source's camera unchanged. A null value
            // in the source list would throw on the Clone call, and a Clone result that is not a
            // CameraModel throws InvalidCastException.
            foreach (KeyValuePair<int, CameraModel> pair in source.CameraList)
            {
                // Keys are copied unchanged, so the copy holds the same keys in the same sorted
                // order as the source.
                _cameraList.Add(pair.Key, (CameraModel)pair.Value.Clone());
            }

            // These assignments come after the camera loop, but each writes a separate field, so
            // their order does not change the result.
            _equipmentLoginId = source.EquipmentLoginId;
            _equipmentLoginPass = source.EquipmentLoginPass;

            _autoTracking = source.AutoTracking;
            // Last field copied; every field declared in this class is covered by the constructor,
            // so a new field must be added here too or a clone would hold its default.
            _fourStreamMode = source.FourStreamMode;
        }
        /// <summary>
        /// 設備情報クローン作成
        /// </summary>
        public object Clone()
        {
            // Returns object because of ICloneable, so callers cast back to EquipmentModel. The
            // result shares no CameraModel with this instance but does share its immutable string
            // references.
            return new EquipmentModel(this);
        }

        /// <summary>
        /// Code access security demand: callers must hold the serialization formatter permission
        /// before the method body runs, which matters when code runs with partial trust under .NET
        /// Framework.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Checked before any AddValue call, so a null info fails with ArgumentNullException
            // naming the parameter rather than with a NullReferenceException later in the method.
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // Each key is the field name without its leading underscore. Code that reads this data
            // back must use the same key strings, and SerializationInfo.AddValue throws
            // SerializationException when a key repeats, so a new field needs a new distinct key.
            info.AddValue("equipmentId", _equipmentId);
            // The this. prefix on some lines makes no difference; it reads the same instance field
            // as the lines without it. A null string is stored as a null entry.
            info.AddValue("catalogName", this._catalogName);
            info.AddValue("dispCatalogName", this._dispCatalogName);
            info.AddValue("versionNo", this._versionNo);
            info.AddValue("equipmentName", this._equipmentName);
            info.AddValue("equipmentType", _equipmentType);
            info.AddValue("ipAddress", this._ipAddress);
            info.AddValue("httpPortNo", _httpPortNo);
            info.AddValue("ftpPortNo", _ftpPortNo);
            info.AddValue("macAddress", this._macAddress);
            info.AddValue("timeZone", _timeZone);
            info.AddValue("timeZoneType", _timeZoneType);
            // DateTime? has no exact AddValue overload and does not convert implicitly to
            // DateTime, so the object overload is used: null is stored as null and a set value as
            // a boxed DateTime.
            info.AddValue("summerOnDateTime1", _summerOnDateTime1);
            info.AddValue("summerOffDateTime1", _summerOffDateTime1);
            info.AddValue("summerOnDateTime2", _summerOnDateTime2);
            info.AddValue("summerOffDateTime2", _summerOffDateTime2);
            info.AddValue("summerOnDateTime3", _summerOnDateTime3);
            info.AddValue("summerOffDateTime3", _summerOffDateTime3);
            info.AddValue("summerOnDateTime4", _summerOnDateTime4);
            info.AddValue("summerOffDateTime4", _summerOffDateTime4);
            info.AddValue("summerOnDateTime5", _summerOnDateTime5);
            info.AddValue("summerOffDateTime5", _summerOffDateTime5);
            info.AddValue("summerOnDateTime6", _summerOnDateTime6);
            info.AddValue("summerOffDateTime6", _summerOffDateTime6);
            info.AddValue("summerOnDateTime7", _summerOnDateTime7);
            info.AddValue("summerOffDateTime7", _summerOffDateTime7);
            info.AddValue("summerOnDateTime8", _summerOnDateTime8);
            info.AddValue("summerOffDateTime8", _summerOffDateTime8);
            info.AddValue("summerOnDateTime9", _summerOnDateTime9);
            info.AddValue("summerOffDateTime9", _summerOffDateTime9);
            info.AddValue("summerOnDateTime10", _summerOnDateTime10);
            info.AddValue("summerOffDateTime10", _summerOffDateTime10);
            // bool and int values use AddValue's typed overloads and are stored as those types.
            info.AddValue("useHttpFlag", _useHttpFlag);
            info.AddValue("useFtpFlag", _useFtpFlag);
            info.AddValue("liveResolutionScreen1", _liveResolutionScreen1);
            info.AddValue("liveResolutionScreen4", _liveResolutionScreen4);
            // long? also goes through the object overload, so an unset terminal is stored as null
            // and a set one as a boxed long.
            info.AddValue("terminal1Camera164", _terminal1Camera164);
            info.AddValue("terminal2Camera164", _terminal2Camera164);
            info.AddValue("terminal3Camera164", _terminal3Camera164);
            info.AddValue("terminal4Camera164", _terminal4Camera164);
            info.AddValue("terminal5Camera164", _terminal5Camera164);
            info.AddValue("terminal6Camera164", _terminal6Camera164);
            info.AddValue("terminal7Camera164", _terminal7Camera164);
            info.AddValue("terminal8Camera164", _terminal8Camera164);
            info.AddValue("terminal9Camera164", _terminal9Camera164);
            info.AddValue("terminal10Camera164", _terminal10Camera164);
            info.AddValue("terminal11Camera164", _terminal11Camera164);
            info.AddValue("terminal12Camera164", _terminal12Camera164);
            info.AddValue("terminal13Camera164", _terminal13Camera164);
            info.AddValue("terminal14Camera164", _terminal14Camera164);
            info.AddValue("terminal15Camera164", _terminal15Camera164);
            info.AddValue("terminal16Camera164", _terminal16Camera164);
            info.AddValue("terminal17Camera164", _terminal17Camera164);
            info.AddValue("terminal18Camera164", _terminal18Camera164);
            info.AddValue("terminal19Camera164", _terminal19Camera164);
            info.AddValue("terminal20Camera164", _terminal20Camera164);
            info.AddValue("terminal21Camera164", _terminal21Camera164);
            info.AddValue("terminal22Camera164", _terminal22Camera164);
            info.AddValue("terminal23Camera164", _terminal23Camera164);
            info.AddValue("terminal24Camera164", _terminal24Camera164);
            info.AddValue("terminal25Camera164", _terminal25Camera164);
            info.AddValue("terminal26Camera164", _terminal26Camera164);
            info.AddValue("terminal27Camera164", _terminal27Camera164);
            info.AddValue("terminal28Camera164", _terminal28Camera164);
            info.AddValue("terminal29Camera164", _terminal29Camera164);
            info.AddValue("terminal30Camera164", _terminal30Camera164);
            info.AddValue("terminal31Camera164", _terminal31Camera164);
            info.AddValue("terminal32Camera164", _terminal32Camera164);
            // The whole SortedList is stored under one key, so the formatter writes the list and
            // its CameraModel values as part of the same object graph instead of as separate
            // entries.
            info.AddValue("cameraList", this._cameraList);
            info.AddValue("equipmentLoginId", this._equipmentLoginId);
            // Written in the same form as it is held in the field; GetObjectData adds nothing
            // beyond storing the value.
            info.AddValue("equipmentLoginPass", this._equipmentLoginPass);
            info.AddValue("autoTracking", _autoTracking);
            // Last entry written; the keys in this method cover every field of the class,
            // including the camera list.
            info.AddValue("fourStreamMode", _fourStreamMode);
        }
    
    }
}
