/*
 * Serves one accepted TcpClient with a BackgroundWorker that reads once per run. Each run blocks
 * for up to RECEIVE_BUFFER_SIZE bytes, then takes whatever more the socket already has, up to
 * _maxReceiveBytes, and publishes the result as ReceiveData under _receiveDataLock.
 * RunWorkerCompleted raises CompleteReceive and starts the next read while the socket is open. It
 * raises SocketClosed when the socket has closed, or when a read failed, in which case it passes
 * the recorded exception. SocketClosing is raised on Close and on a peer disconnect, so the owning
 * AsyncTcpListener can drop this client from its table. _isOpen and _asyncException carry state
 * from the worker thread to the completion handler.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

using Lorvolin.Bus.Asx.FW.APLogLib;

namespace Lorvolin.Bus.Asx.FW.SocketLib
{
	/// <summary>
	/// 非同期的に処理を行うソケット通信クライアントを表します。
	/// </summary>
	public class AsyncSocketClient : IDisposable
	{	
		/// <summary>
		/// Size of the first blocking read in each cycle; SocketServerComponent also uses it as the
		/// smallest non-zero DefaultMaxReceiveBytes it accepts.
		/// </summary>
		internal static int RECEIVE_BUFFER_SIZE = 1024;

		#region 変数宣言

		/// <summary>
		/// AsyncTcpListenerのインスタンスを格納するフィールドです。
		/// </summary>
		private AsyncTcpListener _parentListener;

		/// <summary>
		/// 受信データを保持するフィールドです。
		/// </summary>
		private byte[] _receiveData;

		/// <summary>
		/// 受信データ読み込み用のバッファを保持するフィールドです
		/// </summary>
		private byte[] _receiveBuffer = new byte[RECEIVE_BUFFER_SIZE];

		/// <summary>
		/// System.Net.Sockets.TcpClientのインスタンスを格納するフィールドです。
		/// </summary>
		private TcpClient _client = null;

		/// <summary>
		/// ソケットクライアントの接続状態を保持するフィールドです。
		/// </summary>
		private bool _isOpen = false;

		/// <summary>
		///	受信処理を非同期に動作させるスレッドを保持するフィールドです。
		/// </summary>
		private BackgroundWorker _receiveWorker;

		/// <summary>
		/// 受信データ配列を排他制御する為のオブジェストを保持するフィードです。
		/// </summary>
		private object _receiveDataLock = new object();

		/// <summary>
		/// AsyncTcpListenerからCloseが呼ばれたことを通知するイベントです。
		/// </summary>
		internal event EventHandler SocketClosing;

		/// <summary>
		/// 非同期操作のスレッド上において発生した非同期例外を保持するフィードです。
		/// </summary>
		private Exception _asyncException = null;

		/// <summary>
		/// クライアントIPアドレスを保持するフィードです。
		/// </summary>
		private String _clientIpAddress = null;
	
		/// <summary>
		/// 受信データを一度に受信するための最大受信バイト数を保持するフィードです。
		/// </summary>
		private int _maxReceiveBytes = 0 ;

		#endregion 変数宣言

		#region コンストラクタ

		/// <summary>
		/// AsyncSocketClientクラスの新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="parentListener">親のソケット通信リスナーのインスタンス。</param>
		/// <param name="client">非同期のソケット通信を行うためのWindows の基本的なTCP/IP ネットワーク ソケットを管理するTcpClient。</param>
		internal AsyncSocketClient(AsyncTcpListener parentListener, TcpClient client)
		{
			_receiveWorker = new BackgroundWorker();
			_receiveWorker.WorkerReportsProgress = true;
			_receiveWorker.WorkerSupportsCancellation = true;
			_receiveWorker.DoWork += new DoWorkEventHandler(receiveWorker_DoWork);
			_receiveWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(receiveWorker_RunWorkerCompleted);

			_parentListener = parentListener;
			_client = client;
            // Copied once here, so a later change to the server setting affects only clients
            // created after it; 0 means no cap per cycle.
            _maxReceiveBytes = _parentListener.Server.DefaultMaxReceiveBytes;

            // The remote address is taken while the connection is fresh, from the IPEndPoint
            // behind the accepted socket.
            _clientIpAddress = ((IPEndPoint)(client.Client.RemoteEndPoint)).Address.ToString();
		}

        #endregion コンストラクタ

        #region プロパティ

		/// <summary>
		/// 接続状態を取得します。
		/// </summary>
		public bool IsOpen
		{
			get{return _isOpen;}
		}

		/// <summary>
		/// 最後に受信したデータを取得します。
		/// </summary>
		public byte[] ReceiveData
		{
			get
			{
				// Each cycle assigns a new array instead of filling the old one, so a caller
				// holding a previous ReceiveData array sees it unchanged.
				lock (_receiveDataLock)
				{
					return _receiveData;
				}
			}
		}

        #endregion プロパティ

        #region イベント

		/// <summary>
		/// 受信処理完了時に発生するイベントです。
		/// </summary>
		public event EventHandler CompleteReceive = null;

		/// <summary>
		/// 切断時に発生するイベントです。
		/// </summary>
		public event AsyncCompletedEventHandler SocketClosed = null;

		#endregion イベント

		#region メソッド

		/// <summary>
		/// リソースを解放します。
		/// </summary>
		public void Dispose()
		{
			// Close runs only while still open, so disposing a client that never started receiving
			// leaves its TcpClient unclosed and disposes only the worker.
			if (_isOpen)
			{
				Close();
				_isOpen = false;
			}

			_receiveWorker.Dispose();
		}

		/// <summary>
		/// このインスタンスの値をStringで返します
		/// </summary>
		/// <returns>現在のインスタンスを表現する<see cref="System.String"/>が出力されます。</returns>
		public override string ToString()
		{
			// The hash code shown is the same value AsyncTcpListener uses as this client's key in
			// its socket table.
			return base.ToString() + "_" + base.GetHashCode().ToString();
		}

		/// <summary>
		/// 受信状態を停止します。非同期受信中の場合、受信処理停止までの間ブロックします。
		/// </summary>
		public void Close()
		{
			// 受信状態をOFFにする
			_isOpen = false;

			//AsyncTcpListenerにソケットが切断されたことを通知
			SocketClosing(this, new EventArgs());

			// Cancelled only while a receive is running, and before the socket is closed, so the
			// exception the blocked Read throws when the socket closes is dropped rather than
			// recorded as an error.
			if (_receiveWorker.IsBusy)
			{
				// 受信状態をキャンセル
				_receiveWorker.CancelAsync();
			}
			// After this, the blocked Read throws; with cancellation pending, DoWork drops the
			// exception, and RunWorkerCompleted then sees _isOpen false and raises SocketClosed
			// without an error.
			_client.Close();		//	受信中の場合はここでソケット受信ブロックを解除する
		}
		#endregion

		#region

		/// <summary>
		/// Called by AsyncTcpListener after CompleteAccept has been raised; _isOpen is set before
		/// the worker starts, so the check at the top of DoWork passes.
		/// </summary>
		internal void StartAsyncReceive()
		{
			//ロギング用メソッドの呼び出し
			APLog.Print("TRACE", APLog.LogLevel.Debug, "AsyncSocketClient.StartAsyncReceive()");

			_isOpen = true;
			_receiveWorker.RunWorkerAsync();	// Backgroundスレッド起動
		}

        #endregion メソッド

        #region スレッド処理

		private void receiveWorker_DoWork(object sender, DoWorkEventArgs e)
        {

			APLog.Print("TRACE", APLog.LogLevel.Debug, "AsyncSocketClient.receiveWorker_DoWork()");

			// When Close has already run, the worker ends at once, and the completion handler
			// reports the client as closed.
			if (_isOpen)
			{
				NetworkStream stream = _client.GetStream();


				int NumberBytesRead = 0;

				try
				{ 
					// Blocks until at least one byte arrives, the peer shuts down (0 is returned)
					// or the socket is closed under it (an exception is thrown).
					NumberBytesRead = stream.Read(_receiveBuffer, 0, RECEIVE_BUFFER_SIZE);

				}

				catch(Exception ex)
				{
					// CancellationPending is set only by Close, so an exception caused by a local
					// close is dropped and any other error is kept for RunWorkerCompleted.
					if(!_receiveWorker.CancellationPending)
					{
						_asyncException = ex;
					}

					//スレッドの終了
					return;

				}
				// サーバー側を停止させてからクライアント側にデータを送信するとここが呼ばれる
				if(_parentListener.IsClosing)
				{
					// While the listener is stopping, the bytes just read are dropped and the
					// socket is closed instead of being stored.
					_client.Close();
				}
				else
				{
					//受信処理
					if (_isOpen == false)

						return;

					if (NumberBytesRead > 0)
					{
						try
						{
                            byte[] tempData;
							// 受信データ配列を排他
							lock (_receiveDataLock)
							{
								try
								{
									tempData = new byte[NumberBytesRead];
								}
								catch (Exception ex)
								{
									throw new ReceiveBufferAllocateFailedException(NumberBytesRead, "受信データ格納領域の確保に失敗しました。", ex);
								}
								Array.Copy(_receiveBuffer,tempData, NumberBytesRead);

								// Worked example with the default cap of 1048576: the first read
								// returns 1024 bytes and Available is 2000000, so 1024 + 2000000
								// exceeds the cap and available becomes 1047552, bringing the
								// total to exactly 1048576. With a cap of 0, everything available
								// is taken.
								int available = _client.Available;
                                if (_maxReceiveBytes > 0 && (NumberBytesRead + available) > _maxReceiveBytes)
                                {
                                    available = _maxReceiveBytes - NumberBytesRead;
                                }
								// The loop ends when the socket has nothing more waiting or the
								// cap is reached; bytes left in the socket are read in the next
								// cycle.
								while (available > 0)
								{
									// 受信可能な余剰データがある場合

                                    try
                                    {
                                        Array.Resize<byte>(ref tempData, NumberBytesRead + available );
									}
									catch (Exception ex)
									{
                                        // Reports the size it tried to allocate, the bytes already
                                        // read plus the requested extra, with the allocation
                                        // failure as the inner exception.
                                        throw new ReceiveBufferAllocateFailedException(NumberBytesRead + available, "受信データ格納領域の確保に失敗しました。", ex);
									}

									// Read may return fewer bytes than asked; only those are counted.
                                    NumberBytesRead += stream.Read(tempData, NumberBytesRead, available );

									available = _client.Available;
                                    if (_maxReceiveBytes > 0 && (NumberBytesRead + available) > _maxReceiveBytes)
                                    {
                                        available = _maxReceiveBytes - NumberBytesRead;
                                    }
								}
								// 受信差分を取り込んだ受信データをクラスに保存
								Array.Resize<byte>(ref tempData, NumberBytesRead);
								// Assigned only after the final trim, so readers see only a
								// complete cycle's data.
								_receiveData = tempData;
							}
						}
						catch (Exception ex)
						{
							// 受信データの格納に失敗した場合は切断する
							if (IsOpen)
							{
								// A storage failure ends the connection; the recorded exception
								// makes RunWorkerCompleted raise SocketClosed with that error.
								Close();
							}
							_asyncException = ex;
						}
					}

					else
					{
						// NumberBytesRead = 0 あるいは NumberBytesRead < 0 = 送信側が切断された
						_isOpen = false;
						// A read of 0 means the peer shut down; the listener is told first so it
						// can remove this client, and the completion handler then raises
						// SocketClosed without an error.
						SocketClosing(this, new EventArgs());
						_client.Close();
					}
				}
			}
		}
       
		/// <summary>
		/// Chooses the next step from the worker's result: with no error and the socket open it
		/// reports the data and reads again, with no error and the socket closed it raises
		/// SocketClosed, and with an error it closes and raises SocketClosed carrying that
		/// exception.
		/// </summary>
		private void receiveWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{

			APLog.Print("TRACE", APLog.LogLevel.Debug, "AsyncSocketClient.receiveWorker_RunWorkerCompleted()");

			if (_asyncException == null) //async throw nothing.
			{
				//接続中
				if (_isOpen)
				{
					// Handlers read ReceiveData here, before the next read starts and replaces it.
					if(CompleteReceive != null)
						CompleteReceive(this, new EventArgs());

					// 次の非同期読み込み開始
					_receiveWorker.RunWorkerAsync();
				}
				else // 切断された
				{
					if(SocketClosed != null)
						SocketClosed(this, new AsyncCompletedEventArgs(null, false, null));
				}
			}
			else //async throw exception.
			{

				var message = string.Format("AsyncSocketClient.receiveWorker_RunWorkerCompleted() - Catch a {0} ({1}) in DoWork event handler.", _asyncException.GetType().Name, _asyncException.Message);
				APLog.Print("TRACE", APLog.LogLevel.Debug, message);

                // Closing here also raises SocketClosing, so the listener removes this client
                // before SocketClosed reaches subscribers.
                Close();

				if (SocketClosed != null)
				{
					SocketClosed(this, new AsyncCompletedEventArgs(_asyncException, true, null));
				}
			}
		}

		#endregion スレッド処理
	}
}
