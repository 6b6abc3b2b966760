using System;

namespace DBTool
{
    /// <summary>
    /// カメラ情報のデータベース、シリアライズ用
    /// </summary>
    [Serializable]
    public class CameraModel : ICloneable
    {
        /// <summary>
        /// カメラ情報クローン作成
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
