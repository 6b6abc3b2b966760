/*
 * Reports that AsyncSocketClient could not allocate or enlarge its receive buffer, carrying the
 * byte count it tried to allocate and the allocation failure as the inner exception. GetObjectData
 * adds that count under "AllocateSize" to the base exception data.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Lorvolin.Bus.Asx.FW.SocketLib
{
    /// <summary>
    /// ソケット通信の受信バッファ確保に失敗したときに発生するエラー情報。
    /// </summary>
    [Serializable()]
    public class ReceiveBufferAllocateFailedException : Exception, ISerializable
    {
        #region 変数宣言

        /// <summary>
        /// 受信バッファ確保に失敗したときのエラー要求サイズを保持するフィードです。
        /// </summary>
        private int _allocateSize = 0;
        #endregion 変数宣言

        #region コンストラクタ

        /// <summary>
        /// ReceiveBufferAllocateFailedExceptionクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="allocateSize">受信バッファ確保に失敗したときのエラー要求サイズ</param>
        /// <param name="message">受信バッファ確保に失敗したときのエラーメッセージ</param>
        /// <param name="innerException">受信バッファ確保に失敗したときの原因となる例外</param>
        public ReceiveBufferAllocateFailedException(int allocateSize, string message, Exception innerException)
            : base(message, innerException)
        {
            // For the first copy this is the size of the initial read, for example 1024; for a
            // resize it is the bytes already read plus the extra bytes available.
            _allocateSize = allocateSize;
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
                info.AddValue("AllocateSize", _allocateSize);
                base.GetObjectData(info, context);
            }
        }

        #endregion ISerializableの実装
    }
}
