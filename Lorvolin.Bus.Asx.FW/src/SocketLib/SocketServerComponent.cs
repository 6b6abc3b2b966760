/*
 * Component that holds the listen address, port, client limit and per-socket receive cap, and runs
 * the accept machinery. Start builds an AsyncTcpListener over a new TcpListener for the current
 * address and port, forwards its CompleteAccept to this component's event and starts it. Stop
 * disposes that listener, which disconnects every client. The address, port and client-limit
 * setters throw SocketSettingAccessViolateException while started. A new listener is built on each
 * Start, so settings changed while stopped take effect then. Dispose stops a running server.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;

using Lorvolin.Bus.Asx.FW.APLogLib;

namespace Lorvolin.Bus.Asx.FW.SocketLib
{
	/// <summary>
	/// TCP/IP クライアントからの接続の読み取りを待機します。
	/// </summary>
	public class SocketServerComponent : Component
	{
		/// <summary>
		/// 接続可能なクライアント数で無制限を表す定数。
		/// </summary>
		public const int ClientUnlimited = 0;

		/// <summary>
		/// 監視ポートの最小値を表す定数。
		/// </summary>
		public const int MinListenPortNo = 1;

		/// <summary>
		/// 監視ポートの最大値を表す定数。
		/// </summary>
		public const int MaxListenPortNo = 65535;

		/// <summary>
		/// Socket毎の、一度に受信できる最大バイト数のデフォルトを表す定数。1MBytes
		/// </summary>
		private const int DEFAULT_MAX_RECEIVE_BYTES = 1048576;

        #region プロパティ

		/// <summary>
		/// クライアントからの接続を待機するIPアドレスを取得または設定します。
		/// </summary>
		[TypeConverter(typeof(IPAddressConverter))]
		[DefaultValue(null)]
		[Description("クライアントからの接続を待機するIPアドレスを取得または設定します。")]
        public IPAddress ListenIPAddress
        {
			get
            {
                //Designerはフィールドの値をそのまま参照する
                //Designerを通さない受信待機時はlistenIPAddressフィールドがnullのとき、ホストの割り当てアドレスの先頭を返す
                if (DesignMode)
                {
                    // In the designer, the stored value, including null, is shown so that it
                    // round-trips through IPAddressConverter.
                    return _listenIPAddress;
                }
                else
                {
                    // The field starts as IPAddress.Any, so this applies only when null was set
                    // explicitly, for example from empty text through IPAddressConverter; the
                    // first address DNS returns for this host is then used.
                    if (_listenIPAddress == null)
                    {
                        return Dns.GetHostAddresses(Dns.GetHostName())[0];
                    }
                    else
                    {
                        return _listenIPAddress;
                    }
                }
            }
			set
			{
				if (_isStarted)
				{
					throw new SocketSettingAccessViolateException("ListenIpAddress");
				}
				_listenIPAddress = value;
			}
		}
		/// <summary>
		/// 接続可能なクライアント数を取得または設定します（デフォルトは無制限）。
		/// </summary>
		[DefaultValue(ClientUnlimited)]
		[Description("接続可能なクライアント数を取得または設定します（デフォルトは無制限）。")]
		public int MaxClient
		{
			get
			{
				return _maxClient;
			}
			set
			{
				if (_isStarted)
				{
					throw new SocketSettingAccessViolateException("MaxClient");
				}
				// 0 means no limit (ClientUnlimited); any positive count is accepted, and
				// negatives are rejected.
				if (value < 0)
				{
					var message = string.Format("指定できる範囲は0、または{0}から{1}の範囲です。", ClientUnlimited, int.MaxValue);
					throw new ArgumentOutOfRangeException("MaxClient", value, message);
				}
				_maxClient = value;
			}
		}

		/// <summary>
		/// Socket毎の、一度に受信できる最大バイト数のデフォルトを指定する（デフォルトは、DEFAULT_MAX_RECEIVE_BYTES=1MBytes）。
		/// </summary>
		[DefaultValue(DEFAULT_MAX_RECEIVE_BYTES)]
		[Description("Socket毎の、一度に受信できる最大バイト数のデフォルトを指定します（デフォルトは1M）。")]
		public int DefaultMaxReceiveBytes
		{
			get
			{
				return _defaultMaxReceiveBytes;
			}
			set
			{
				// Accepts 0 (no cap) or at least RECEIVE_BUFFER_SIZE: 512 is rejected, while 0 and
				// 1024 are accepted. There is no started check, and a value set while running
				// reaches only clients created afterwards, because each client copies it when it
				// is constructed.
				if (value != 0 && value < AsyncSocketClient.RECEIVE_BUFFER_SIZE )
				{
					var message = string.Format("指定できる範囲は0、または{0}から{1}の範囲です。", AsyncSocketClient.RECEIVE_BUFFER_SIZE, int.MaxValue);
					throw new ArgumentOutOfRangeException("MaxReceiveBytes", value, message);
				}
				_defaultMaxReceiveBytes = value;
			}
		}

		/// <summary>
		/// クライアントからの接続を待機するポート番号を取得または設定します。
		/// </summary>
		[DefaultValue(MinListenPortNo)]
		[Description("クライアントからの接続を待機するポート番号を取得または設定します。")]
		public int ListenPortNo
		{
			get
			{
				return _listenPortNo;
			}
			set
			{
				if (_isStarted)
				{
					throw new SocketSettingAccessViolateException("ListenPortNo");
				}
				// Only 1 to 65535 is accepted, so 0 (an ephemeral port) cannot be set.
				if (value < MinListenPortNo || value > MaxListenPortNo)
				{
					var message = string.Format("指定できる範囲は{0}から{1}の範囲です。", MinListenPortNo, MaxListenPortNo);
					throw new ArgumentOutOfRangeException("ListenPortNo", value, message);
				}
				_listenPortNo = value;
			}
		}

		/// <summary>
		/// 受信待機スレッドで発生したエラー情報を取得します（CompleteAccept のクライアントが null の時に参照します）。
		/// </summary>
		[Browsable(false)]
		public Exception ListenError
		{
			get
			{
				// Kept after Stop, so the error stays readable until the next Start.
				return (_listener == null) ? null : _listener.ListenError;
			}
		}
		#endregion プロパティ

		#region イベント

		/// <summary>
		/// クライアントからの接続を受け付けた時に発生するイベントです。
		/// </summary>
		public event EventHandler<CompleteAcceptEventArgs> CompleteAccept;

		#endregion イベント

		#region 変数宣言

		/// <summary>
		/// ネットワーク カードの IPv4 または IPv6 アドレスを格納するフィードです。
		/// </summary>
        private IPAddress _listenIPAddress = IPAddress.Any;

		/// <summary>
		/// 接続可能なクライアント数を格納するフィードです。
		/// </summary>
		private int _maxClient = SocketServerComponent.ClientUnlimited;

		/// <summary>
		/// 接続を待機するポート番号を格納するフィードです。
		/// </summary>
		private int _listenPortNo = SocketServerComponent.MinListenPortNo;

        /// <summary>
        /// Socket毎の、一度に受信できる最大バイト数のデフォルトを格納するフィードです
        /// </summary>
        private int _defaultMaxReceiveBytes = SocketServerComponent.DEFAULT_MAX_RECEIVE_BYTES;

        /// <summary>
		/// 接続状態を格納するフィードです。
		/// </summary>
		private bool _isStarted = false;

		/// <summary>
		/// 接続を待機するリスナーを格納するフィードです。
		/// </summary>
		private AsyncTcpListener _listener = null;

        /// <summary>
		/// デザインタイムが使用するフィードです。
		/// </summary>
		private System.ComponentModel.IContainer components = null;

        #endregion 変数宣言

        #region メソッド

        /// <summary>
        /// クライアントからの接続の待機を開始します。
        /// </summary>
        public void Start()
        {
            //ロギング用メソッドの呼び出し
            APLog.Print("TRACE", APLog.LogLevel.Debug, "SocketServerComponent.Start()");

            if (_isStarted)
            {
                return;
            }

            // ListenIPAddress is read through its getter here, so a null field becomes the host's
            // first address at this point.
            _listener = new AsyncTcpListener(this, new TcpListener(ListenIPAddress, _listenPortNo));
            _listener.CompleteAccept += new EventHandler<CompleteAcceptEventArgs>(listener_CompleteAccept);

            // Set before the listener starts, so settings are locked before any client reads them.
            _isStarted = true;
            _listener.Start();
        }

        /// <summary>
        /// クライアントからの接続の待機を停止し、接続中のクライアントを切断します。
        /// </summary>
        public void Stop()
        {
            //ロギング用メソッドの呼び出し
            APLog.Print("TRACE", APLog.LogLevel.Debug, "SocketServerComponent.Stop()");

            if (_isStarted == false)
            {
                return;
            }

            // Dispose stops the listener when it is open.
            _listener.Dispose();
            // Cleared after the listener is disposed, so the setters accept changes again and the
            // next Start builds a new listener.
            _isStarted = false;
        }

        /// <summary>
        /// AsyncTcpListenerからのCompleteAcceptイベント発生時のハンドリングメソッドです。
        /// </summary>
        /// <param name="sender">イベントが発生したAsyncTcpListener。</param>
        /// <param name="e">CompleteAcceptEventArgs。</param>
        private void listener_CompleteAccept(object sender, CompleteAcceptEventArgs e)
        {
            if (CompleteAccept != null)
            {
                // Raised with the listener's arguments unchanged, so a null SocketClient still
                // marks a failure to be read from ListenError.
                CompleteAccept(this, e);
            }
        }

        /// <summary>
        /// <see cref="Component"/> によって使用されているすべてのリソースをクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true、アンマネージ リソースを解放する場合は false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // A running server is stopped only on an explicit Dispose, not from the finalizer
            // path.
            if (disposing && _isStarted)
            {
                Stop();
            }
            base.Dispose(disposing); 
        }

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。
        /// このメソッドの内容をコード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
        }
        #endregion メソッド
	}
}
