/*
 * Thrown by the ListenIPAddress, MaxClient and ListenPortNo setters of SocketServerComponent when
 * they are called while the server is started. The property name is kept both in the message text
 * and in its own field, and GetObjectData adds the field under "AccessViolationPropertyName" to
 * the base exception data.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Lorvolin.Bus.Asx.FW.SocketLib
{
    /// <summary>
    /// ソケット通信のソケット通信サーバコンポーネント設定変更による違反例外。
    /// </summary>
    [Serializable]
    public class SocketSettingAccessViolateException : Exception, ISerializable
    {
        #region 変数宣言

        /// <summary>
        /// 変更を行ったプロパティ名を保持するフィードです。
        /// </summary>
        private string _accessViolationPropertyName;

        #endregion 変数宣言

        #region コンストラクタ
        /// <summary>
        /// SocketSettingAccessViolateExceptionクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="accessViolationPropertyName">変更を行ったプロパティ名</param>
        public SocketSettingAccessViolateException(string accessViolationPropertyName)
            : base(string.Format("受信待機中に設定（{0}）の変更が行なわれました。", accessViolationPropertyName))
        {
            // Holds the exact name passed in, such as "ListenPortNo", apart from the formatted
            // message.
            _accessViolationPropertyName = accessViolationPropertyName;
        }

        #endregion コンストラクタ

        #region ISerializableの実装

        /// <summary>
        /// シリアル化データでオブジェクトを設定します。
        /// </summary>
        /// <param name="info">スローされている例外に関する、シリアル化したオブジェクトの情報を保持する info。</param>
        /// <param name="context">転送元または転送先に関する情報を保持する context。</param>
        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // A null info skips both the extra value and the base call, so nothing is thrown from
            // here.
            if (info != null)
            {
                info.AddValue("AccessViolationPropertyName", _accessViolationPropertyName);
                base.GetObjectData(info, context);
            }
        }
        #endregion ISerializableの実装
    }
}
