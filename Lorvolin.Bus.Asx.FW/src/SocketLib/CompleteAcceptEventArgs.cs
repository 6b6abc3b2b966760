using System;
using System.Net.Sockets;

namespace Lorvolin.Bus.Asx.FW.SocketLib
{
    /// <summary>
    /// AcceptTcpClientの完了イベントを表す為の情報クラスです。
    /// </summary>
    public class CompleteAcceptEventArgs : EventArgs
    {
        /// <summary>
        /// Exposed by SocketClient. It is null when the listener reports an accept failure.
        /// </summary>
        private AsyncSocketClient _socketClient;

        /// <summary>
        /// CompleteAcceptEventArgs　クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="socketClient">非同期的に処理を行うソケット通信クライアントのインスタンス。</param>
        public CompleteAcceptEventArgs(AsyncSocketClient socketClient)
        {
            _socketClient = socketClient;
        }

        /// <summary>
        /// 接続を受け付けたソケット通信クライアントを取得します（受け付けに失敗した時は null）。
        /// </summary>
        public AsyncSocketClient SocketClient
        {
            get { return _socketClient; }
        }
    }
}
