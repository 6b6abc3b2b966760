/*
 * Accepts TCP clients one at a time on _listenWorker. Each run starts the TcpListener, retrying
 * while the address is not yet available, blocks in AcceptTcpClient, wraps the connection in an
 * AsyncSocketClient, adds it to _socketTable under its hash code and returns it as the worker
 * result. RunWorkerCompleted raises CompleteAccept, starts the client's receive loop and runs the
 * worker again. When MaxClient is reached it stops the TcpListener instead, until a closing client
 * frees a slot and SocketClient_Closing restarts the worker. Errors are kept in _listenError and
 * reported as CompleteAccept with a null client. _threadLock guards the table and the open and
 * closing flags.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

using Lorvolin.Bus.Asx.FW.APLogLib;


namespace Lorvolin.Bus.Asx.FW.SocketLib
{
    /// <summary>
    /// TCP/IP クライアントからの接続の読み取りを待機します。
    /// </summary>
    internal class AsyncTcpListener : IDisposable
    {

        #region 変数宣言

        /// <summary>
        /// 非同期待機専用のインスタンスを格納するフィードです。
        /// </summary>
        private BackgroundWorker _listenWorker;

        /// <summary>
        /// 親ソケット通信サーバコンポーネントを格納するフィールドです。
        /// </summary>
        private SocketServerComponent _server = null;

        /// <summary>
        /// System.Net.Sockets.TcpListenerのインスタンスを格納するフィードです。
        /// </summary>
        private TcpListener _listener = null;

        /// <summary>
        /// Key：AsyncSocketClient.GetHashCode()
        /// Value:AsyncSocketClientのインスタンス
        /// 受信を行っているソケットクライアントを保持する
        /// </summary>
        private Dictionary<int, AsyncSocketClient> _socketTable = new Dictionary<int, AsyncSocketClient>();

        /// <summary>
        /// クローズ中を表します。
        /// </summary>
        private bool _isClosing = false;

        /// <summary>
        /// 接続状態を示すフェールです。
        /// System.Net.Sockets.TcpListenerのStart前提でStart前ならfalse、Start後ならtrueとなります
        /// </summary>
        private bool _isOpen = false;

        /// <summary>
        /// 受信スレッドで発生したエラー情報を格納する
        /// </summary>
        private Exception _listenError  = null;

        /// <summary>
        /// 排他
        /// </summary>
        private object _threadLock = new object();

        #endregion 変数宣言

        #region イベント

        /// <summary>
        /// Acceptが呼ばれた時に発生するイベントです。
        /// </summary>
        internal event EventHandler<CompleteAcceptEventArgs> CompleteAccept;

        #endregion イベント

        #region コンストラクタ

        /// <summary>
        /// AsyncTcpListenerクラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="server">親のソケット通信サーバコンポーネントのインスタンス。</param>
        /// <param name="listener">基本的な TCP/IP ネットワーク ソケット クライアント/サーバーのインスタンス。</param>
        internal AsyncTcpListener(SocketServerComponent server, TcpListener listener)
        {
            _listenWorker = new BackgroundWorker();
            _listenWorker.WorkerReportsProgress = true;
            _listenWorker.WorkerSupportsCancellation = true;
            _listenWorker.DoWork += new DoWorkEventHandler(listenWorker_DoWork);
            _listenWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(listenWorker_RunWorkerCompleted);

            _server = server;
            _listener = listener;
        }

        #endregion コンストラクタ

        #region プロパティ

        /// <summary>
        /// 受信スレッドで発生したエラー情報を格納する
        /// </summary>
        public Exception ListenError 
        {
            get
            {
                return _listenError;
            }
        }

        /// <summary>
        /// 親のソケット通信サーバコンポーネントのインスタンスを取得します。
        /// </summary>
        internal SocketServerComponent Server
        {
            get { return _server; }
        }

        /// <summary>
        /// 受信を行っているソケットクライアントを保持するメンバを取得します。
        /// </summary>
        internal Dictionary<int, AsyncSocketClient> SocketTable
        {
            // Returns the live dictionary, not a copy; code in this class reads and changes it
            // under _threadLock.
            get { return _socketTable; }
        }

        /// <summary>
        /// 受信を行っているソケットクライアントを保持しているメンバの要素数を取得します。
        /// </summary>
        internal int SocketCount 
        {
            // Read under _threadLock because accept and close callbacks change the table on other
            // threads.
            get
            {
                int count = 0;
                lock(_threadLock)
                {
                    count = _socketTable.Count;
                }
                return  count;
            }
        }

        /// <summary>
        /// クローズ中かどうかの状態を保持するフラグを取得します。
        /// </summary>
        internal bool IsClosing
        {
            get { return _isClosing; }
        }

        /// <summary>
        /// 最大クライアント数を取得します。
        /// </summary>
        internal int MaxClient
        {
            get { return _server.MaxClient; }
        }

        #endregion プロパティ

        #region メソッド

        /// <summary>
        /// すべてのリソースを解放します。
        /// </summary>
        public void Dispose()
        {
            // 使用可能になっている場合は、停止する
            if (_isOpen)
            {
                Stop();
            }

            _listenWorker.Dispose();
        }

        /// <summary>
        /// クライアントからの待ち受けを開始します。
        /// </summary>
        internal void Start()
        {
            //ロギング用メソッドの呼び出し
            APLog.Print("TRACE", APLog.LogLevel.Debug, "AsyncTcpListener.Start()");

            // The worker is started while this lock is held, and DoWork takes the same lock first,
            // so it waits until _isOpen has been set below.
            lock (_threadLock)
            {
                if (_isOpen == false)
                {
                    // An error from an earlier run is cleared, so it is not taken for a new one.
                    _listenError = null;
                    // An error from an earlier run is cleared, so it is not taken for a new one.
                    _listenWorker.RunWorkerAsync();

                    _isOpen = true;
                }
                else
                {
                    //ロギング用メソッドの呼び出し
                    APLog.Print("TRACE", APLog.LogLevel.Debug, "AsyncTcpListener.Start() - Listener was already started.");
                }
            }
        }

        /// <summary>
        /// クライアントからの受信を停止します。
        /// </summary>
        internal void Stop()
        {

            //ロギング用メソッドの呼び出し
            APLog.Print("TRACE", APLog.LogLevel.Debug, "AsyncTcpListener.Stop()");

            // _isClosing is set before the clients are disposed: each Dispose raises
            // SocketClosing, and SocketClient_Closing then skips its removal, so the table is not
            // changed during the foreach. The same thread already holds the lock if Stop is
            // reached from DoWork.
            if (_isOpen)
            {
                lock (_threadLock)
                {
                    _isClosing = true;
                    try
                    {

                        //すべてのSocketを閉じてDispose
                        foreach (AsyncSocketClient socket in _socketTable.Values)
                        {
                            //ソケットClose
                            socket.Dispose();
                        }

                    }
                    catch
                    {
                        throw;
                    }
                    finally
                    {
                        _socketTable.Clear();

                        // Stopping the TcpListener makes a blocked AcceptTcpClient throw, and
                        // DoWork then returns quietly because _isOpen is already false by the time
                        // it takes the lock.
                        _listenWorker.CancelAsync();
                        _listener.Stop();

                        _isOpen = false;
                        _isClosing = false;
                    }
                }
            }
            else
            {
                //ロギング用メソッドの呼び出し
                APLog.Print("TRACE", APLog.LogLevel.Debug, "AsyncTcpListener.Stop() - Listener was already stopped.");
            }
        }

        /// <summary>
        /// AsyncSocketClientからのClosingイベント発生時のハンドリングメソッドです。
        /// </summary>
        /// <param name="sender">イベントが発生したAsyncSocketClient。</param>
        /// <param name="e">EventArgs。</param>
        private void SocketClient_Closing(object sender, EventArgs e)
        {
            //ロギング用メソッドの呼び出し
            APLog.Print("TRACE", APLog.LogLevel.Debug, "AsyncTcpListener.SocketClient_Closing()");

            // While Stop is disposing every client, this handler does nothing; Stop clears the
            // whole table itself.
            if (_isClosing == false)
            {
                lock (_threadLock)
                {
                    // ソケットを開放
                    _socketTable.Remove(sender.GetHashCode());
                }

                ((AsyncSocketClient)sender).Dispose();

                // Restarts accepting when the worker is idle, for example after MaxClient was
                // reached: with MaxClient 2 and two clients, one closing drops the count to 1, and
                // the new run calls TcpListener.Start again and accepts a third client.
                lock (_listenWorker)
                {
                    // 最大リクエスト数に達してリスナを停止し、切断で切断数が減った時点でリスナを再開させる
                    // 非同期受信が終了しているならスレッドを開始させる
                    if (_listenWorker.IsBusy == false)
                    {
                        //ロギング用メソッドの呼び出し
                        APLog.Print("TRACE", APLog.LogLevel.Debug, "AsyncTcpListener.SocketClient_Closing() - Listener restart.");


                        _listenWorker.RunWorkerAsync();
                    }
                }
            }
        }
        #endregion メソッド

        #region スレッド

        /// <summary>
        /// 待ち受けスレッドのDoWorkメソッドです。
        /// このメソッドでクライアントからの接続を受け付け、AsyncSocketClientを生成します。
        /// </summary>
        /// <param name="sender">このメソッドを呼び出したBackgroundWorker。</param>
        /// <param name="e">DoWorkEventArgs。</param>
        private void listenWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            //ロギング用メソッドの呼び出し
            APLog.Print("TRACE", APLog.LogLevel.Debug, "AsyncTcpListener.listenWorker_DoWork()");

            lock (_threadLock)
            {
                // A run started after Stop ends here without touching the TcpListener.
                if (!_isOpen || _isClosing)		//受信中でないなら終了
                    return;
            }

            // Stays in the loop only while the error is AddressNotAvailable, waiting one second
            // between attempts; any other error stops the listener and records the error.
            bool isStarted = false;
            // CancelAsync from Stop ends the retries below.
            while (!isStarted && !_listenWorker.CancellationPending)
            {

                try
                {
                    if (_listenWorker.CancellationPending)
                    {
                        return;
                    }

                    // Runs on every pass, which is what reopens the listening socket after
                    // RunWorkerCompleted stopped it at MaxClient.
                    _listener.Start();	// 初回接続時アドレス未割り当ての場合があるので接続を取得する前に_listenerを起動する
                    isStarted = true;	// Startが成功した
                }
                catch (SocketException ex)
                {
                    if (ex.NativeErrorCode == (int)SocketError.AddressNotAvailable && ex.SocketErrorCode == SocketError.AddressNotAvailable)
                    {
                        // リトライ可能なのでループして待つ
                        Thread.Sleep(1000);
                    }
                    else
                    {
                        // リトライ不能なのでエラー終了
                        Stop();
                        // Stored after Stop, which leaves _listenError untouched, so
                        // RunWorkerCompleted finds the error and reports a null client.
                        _listenError = ex;

                        //受信スレッドの終了
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // リトライ不能なのでエラー終了
                    Stop();
                    _listenError = ex;

                    //受信スレッドの終了
                    return;
                }
            }



            try
            {
                // Blocks until a client connects, or until Stop closes the TcpListener, which
                // makes this call throw into the catch below.
                TcpClient client = _listener.AcceptTcpClient();

                // 接続確立処理を終えたので AsyncSocketClient をソケットテーブルに追加する
                // この時 Dictionary の操作で KeyNotFoundException が発生する事があるので lock
                lock (_threadLock)
                {
                    // テーブルに新規ソケット追加できるまでループ処理（SocketTable.Addで 例外発生する可能性が捨てきれないのでソケットを全廃棄）
                    int cnt = 0;
                    // Up to 10 attempts, each with a new AsyncSocketClient over the same
                    // TcpClient. A failed wrapper is disposed before it has started receiving, so
                    // only its worker is released and the TcpClient stays usable for the next
                    // attempt.
                    while (cnt < 10)
                    {

                        // 生成したソケットのイベントを登録する
                        AsyncSocketClient socketClient = new AsyncSocketClient(this, client);
                        socketClient.SocketClosing += new EventHandler(SocketClient_Closing);

                        try
                        {
                            // Dictionary.Add throws when the hash code is already a key, which is
                            // the failure this retry handles.
                            SocketTable.Add(socketClient.GetHashCode(), socketClient);
                        }
                        catch (Exception ex)
                        {
                            APLog.Print("TRACE", APLog.LogLevel.Debug,
                                    "AsyncTcpListener.listenWorker_DoWork() Exception in Dictionary.Add (" + ex.Message + ") /GetHashCode="
                                    + socketClient.GetHashCode() + " /SocketTable.Count=" + SocketTable.Count.ToString());

                            // 想定しなかった SocketTable.Add の例外時はリトライ
                            socketClient.Dispose();
                            cnt++;
                            continue;
                        }

                        // 追加に成功したことを非同期ワーカーの戻り値として通知する
                        e.Result = socketClient;
                        break;
                    }
                    // After 10 failures e.Result stays null, so RunWorkerCompleted raises no
                    // CompleteAccept and just starts accepting again.
                    if (cnt == 10)
                    {
                        // 10回リトライしても接続の確立処理に失敗した
                        APLog.Print("Lorvolin.Bus.Asx.FW.SocketLib.AsyncTcpListener.listenWorker_DoWork", APLog.LogLevel.Error, "SocketTable.Add Error");
                    }
                }

            }
            catch (Exception ex)
            {
                lock (_threadLock)
                {
                    // An accept error while open and not closing is a real failure, so the
                    // listener stops and the error is kept; otherwise the exception came from Stop
                    // closing the TcpListener.
                    if (_isOpen && !_isClosing)
                    {
                        // 非同期Acceptは無限ループで回し続けているので切断以外の理由で例外が発生したら、このループが呼び出されることはないのでリスナを停止させる
                        Stop();
                        _listenError = ex;
                    }
                    else
                    {
                        //	Disposeで受信ソケットを閉じた
                        return;
                    }
                }
            }
        }
       

        /// <summary>
        /// 待ち受けスレッドのRunWorkerCompletedメソッドです。
        /// Acceptに完了したクライアントを通知し、受信を開始します。
        /// </summary>
        /// <param name="sender">このメソッドを呼び出したBackgroundWorker。</param>
        /// <param name="e">RunWorkerCompletedEventArgs。</param>
        private void listenWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            //ロギング用メソッドの呼び出し
            APLog.Print("TRACE", APLog.LogLevel.Debug, "AsyncTcpListener.listenWorker_RunWorkerCompleted()");


            if (e.Cancelled)
            {
            }
            else
            {
                // Locked on the same object as SocketClient_Closing, so the IsBusy checks and
                // worker restarts in the two handlers do not overlap.
                lock (_listenWorker)
                {

                    if (_listenError == null)//async throw nothing.
                    {


                        try
                        {
                            //Stopを呼ぶとFalseになるから終了
                            if ((_isOpen == true) && (_isClosing == false))
                            {

                                // A null result means no client was added, for example after 10
                                // failed table adds, so only the accept loop is restarted.
                                if (e.Result != null)		//参照タイプへのNullチェック
                                {
                                    //ここで初めてSocketClient取得のインスタンスが生成ているのでClientリストの上限値チェック
                                    AsyncSocketClient client = (AsyncSocketClient)e.Result;


                                    // AsyncSocketClientインスタンスが生成された

                                    CompleteAccept(this, new CompleteAcceptEventArgs(client));
                                    // CompleteAccept is raised before receiving starts, so
                                    // subscribers can attach CompleteReceive and SocketClosed
                                    // before the first data is reported.
                                    client.StartAsyncReceive();		//Asyncの受信開始

                                    //クライアントの接続最大数のチェック
                                    if (MaxClient > 0)
                                    {
                                        int socketcount = 0;
                                        lock (_threadLock)
                                        {
                                            socketcount = SocketTable.Count;
                                        }

                                        // Example with MaxClient 3: after the third client is
                                        // added the count is 3, the TcpListener is stopped and the
                                        // worker is not restarted, so no further connections are
                                        // accepted until a client closes.
                                        if (socketcount >= MaxClient)
                                        {
                                            //クライアントの接続処理を停止
                                            _listener.Stop();
                                            return;
                                        }
                                    }
                                }

                                //Asyncの接続処理
                                if (!_listenWorker.IsBusy)
                                {
                                    // 非同期受信が終了しているならスレッドを開始させる
                                    _listenWorker.RunWorkerAsync();
                                }
                                else
                                {
                                    //ロギング用メソッドの呼び出し
                                    APLog.Print("TRACE", APLog.LogLevel.Debug, "AsyncTcpListener.listenWorker_RunWorkerCompleted() - listenWorker was started.");
                                }


                            }
                        }
                        catch (Exception ex)
                        {
                            //ハンドリングされていない例外でスレッドが終了するのを防ぐ対応
                            var message = string.Format("AsyncTcpListener.listenWorker_RunWorkerCompleted() - Catch a {0} ({1}) in this method..", ex.GetType().Name, ex.Message);
                            APLog.Print("TRACE", APLog.LogLevel.Debug, message);
                            // The error is kept for ListenError and announced with a null client;
                            // the worker is not restarted after this.
                            _listenError = ex;
                            CompleteAccept(this, new CompleteAcceptEventArgs(null));
                        }
                    }
                    else  //async throw exception.
                    {
                        //ロギング用メソッドの呼び出し
                        string str = string.Format("AsyncTcpListener.listenWorker_RunWorkerCompleted() - Catch a {0} ({1}) in DoWork event handler.", _listenError.GetType().Name, _listenError.Message);
                        APLog.Print("TRACE", APLog.LogLevel.Debug, str);

                        // DoWork already stopped the listener; a null client here tells
                        // SocketServerComponent subscribers to read ListenError.
                        CompleteAccept(this, new CompleteAcceptEventArgs(null));
                    }
                }
            }
        }
    }
    #endregion スレッド
}
