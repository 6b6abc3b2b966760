/*
 * Holds one network microphone's ID, the ID of its linked camera and a timing flag; Clone goes
 * through the copy constructor to produce an independent object holding the same three values.
 */
using System;

namespace DBTool
{
    /// <summary>
    /// ネットワークマイク情報のデータベース、シリアライズ用
    /// </summary>
    public class NetworkMicModel : ICloneable
    {
        /// <summary>
        /// ネットワークマイクID
        /// </summary>
        private int _networkMicId = 0;

        /// <summary>
        /// 連動カメラID
        /// </summary>
        private int _linkageCameraId = 0;

        /// <summary>
        /// A/V送出タイミング補正
        /// </summary>
        private bool _AVTimingRevision = false;

        #region property
        /// <summary>
        /// ネットワークマイクID
        /// </summary>
        public int NetworkMicId
        {
            get
            {
                return _networkMicId;
            }
            set
            {
                _networkMicId = value;
            }
        }

        /// <summary>
        /// 連動カメラID
        /// </summary>
        public int LinkageCameraId
        {
            get
            {
                return _linkageCameraId;
            }
            set
            {
                _linkageCameraId = value;
            }
        }

        /// <summary>
        /// A/V送出タイミング補正
        /// </summary>
        public bool AVTimingRevision
        {
            get
            {
                // All three fields are value types with pass-through accessors and no checks.
                return _AVTimingRevision;
            }
            set
            {
                _AVTimingRevision = value;
            }
        }
        #endregion

        /// <summary>
        /// 新しいネットワークマイク情報を作成する
        /// </summary>
        public NetworkMicModel()
        {
        }

        /// <param name="source">コピー元のネットワークマイク情報</param>
        public NetworkMicModel(NetworkMicModel source)
        {
            // A null source is rejected here with ArgumentNullException before any field is read
            // or written.
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            // Every field is a value type, so the copy shares nothing with the source.
            _networkMicId = source.NetworkMicId;
            _linkageCameraId = source.LinkageCameraId;
            _AVTimingRevision = source.AVTimingRevision;
        }

        public object Clone()
        {
            // Returns object because of ICloneable; callers cast the result back to
            // NetworkMicModel.
            return new NetworkMicModel(this);
        }
    }
}
