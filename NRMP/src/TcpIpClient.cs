/*
 * Keeps one TCP client connection and reassembles incoming packets that begin with the marker
 * "NRMP". Connect starts an asynchronous connect and blocks on a ManualResetEvent until
 * ConnectedCallback reports the outcome or the timeout expires, then starts a read loop.
 * ReadCallback appends each chunk to a shared list, finds the marker and takes the data length
 * from the 12-byte header. Once enough bytes are present it publishes them through readDataBuf and
 * intReadDataLength and raises IpDataReceived. Each read re-arms itself while blnOpenFlag is set,
 * and WriteMessage sends synchronously on the same stream.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;

namespace NRMP
{
    public class TcpIpClient
    {
        /// <summary>
        /// Carries the socket and the owning TcpIpClient into the static ConnectedCallback, which
        /// needs them to reach RunConnected and connectResetEvent.
        /// </summary>
        private class AsyncStateObject
        {
            public readonly Socket Socket;
            public readonly byte[] ReceiveBuffer;
            public TcpIpClient Controler;
            public AsyncStateObject(Socket socket, TcpIpClient controler)
            {
                this.Socket = socket;
                this.ReceiveBuffer = new byte[RECEIVE_BUFFER_SIZE];
                this.Controler = controler;
            }
        }
        private const string NRMP_HEADER = "NRMP";
        /// <summary>
        /// 65535 is the largest value the two-byte length field in the header can hold; adding the
        /// 12-byte header gives 65547 bytes for the socket buffers.
        /// </summary>
        private const int RECEIVE_BUFFER_SIZE = 65535 + 12;
        public event EventHandler IpDataReceived;

        //通信用
        AsyncParam ap;
        /// <summary>
        /// Holds bytes across reads until a whole packet is present; it is cleared only when a
        /// packet completes, so partial packets survive between callbacks.
        /// </summary>
        List<byte> RxCallBackBuff = new List<byte>();//バイト型のリスト
        int intReadLength = 0;				//受信データ長
        int intStxPos = 0;					//受信データ位置
        /// <summary>
        /// Replaced by a fresh copy of RxCallBackBuff whenever the marker is found, so it holds
        /// every accumulated byte from the first one received, not only from the marker on.
        /// </summary>
        public byte[] readDataBuf = new byte[1024 * 1024 - 1];	//受信データ取得用バッファ
        /// <summary>
        /// Set just before IpDataReceived is raised; handlers use it with readDataBuf to know how
        /// many bytes belong to the packet.
        /// </summary>
        public int intReadDataLength = 0;     //受信バッファに受けたデータのバイト数

        NetworkStream stream;
        /// <summary>
        /// Created unsignalled on each Connect and set by ConnectedCallback whether the connect
        /// succeeds or fails.
        /// </summary>
        protected ManualResetEvent connectResetEvent;
        private bool runConnected;
        protected bool RunConnected { get { return runConnected; } set { runConnected = value; } }

        private int timeoutOfBeginConnect;
        public int TimeoutOfBeginConnect { get { return timeoutOfBeginConnect; } set { timeoutOfBeginConnect = value; } }

        /// <summary>
        /// ReadCallback starts the next read only while this is true, so clearing it in ClientClose
        /// ends the read loop.
        /// </summary>
        bool blnOpenFlag = false;     //ポートの開閉状態を表す

        //コンストラクタ
        public TcpIpClient()
        {
            TimeoutOfBeginConnect = 3000; //デフォルトのタイムアウトは３秒
            blnOpenFlag = false;
        }

        //***** ユーザー定義メソッド *****//
        //ポートの接続
        public bool Connect(string address, int portNumber, IPAddress localip)
        {
            if (address == null) return false; //引数エラー
            try
            {
                //接続待ちのスレッド間でのやり取りに用いるReset Event
                //これがシグナル状態でないと待ちが発生してしまう、初期はシグナル状態にしてはいけない。
                connectResetEvent = new ManualResetEvent(false);

                //Socketの作成
                if (localip == null)
                {
                    ap.client = new TcpClient();
                    ap.readbuf = new byte[65535];
                }
                else
                {
                    // Port 0 lets the system choose the local port while binding to the given
                    // local address.
                    IPEndPoint ipep = new IPEndPoint(localip, 0);
                    ap.client = new TcpClient(ipep);
                    ap.readbuf = new byte[65535];
                }

                if (ap.client != null)
                {
                    ap.client.ReceiveBufferSize = RECEIVE_BUFFER_SIZE;
                    ap.client.SendBufferSize = RECEIVE_BUFFER_SIZE;
                    RunConnected = false;
                    //接続開始
                    AsyncStateObject asyncStateObject = new AsyncStateObject(ap.client.Client, this);
                    // The callback runs on another thread; the state object carries this instance
                    // so the callback can set RunConnected before signalling.
                    ap.client.BeginConnect(
                        address,
                        portNumber,
                        new AsyncCallback(ConnectedCallback),
                        asyncStateObject);

                    intReadLength = 0; //受信データ長を０にする

                    //connectResetEvent.WaitOneで接続したか、タイムアウトでWaitOneを抜けるのを待つ
                    if (connectResetEvent.WaitOne(TimeoutOfBeginConnect, false))
                    {
                        //タイムアウトする前にResetEventからシグナルが来たとき
                        if (!RunConnected)
                        {
                            //接続エラー
                            ap.client.Close();
                            connectResetEvent.Close();
                            return false;
                        }
                        //パソコンが受信ポートを開きます。待ち受け開始
                    }
                    else
                    {
                        //タイムアウトしたとき
                        //接続途中に止める
                        ap.client.Close();
                        // Timed out: closing the client abandons the pending connect, and the
                        // method reports failure.
                        return false;
                    }
                }
                else
                {
                    return false;
                }

                blnOpenFlag = true;

                stream = ap.client.GetStream();//NetworkStreamオブジェクトを取得
                stream.Flush();
                stream.BeginRead(ap.readbuf, 0, ap.readbuf.Length, new AsyncCallback(ReadCallback), ap);
            }
            catch (SocketException e)
            {
                Console.WriteLine(string.Format("Error: {0}", e));
                return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private static void ConnectedCallback(IAsyncResult asyncResult)
        {
            AsyncStateObject asyncStateObject = asyncResult.AsyncState as AsyncStateObject;
            if (asyncStateObject == null)
            {
                //パラメータエラー
            }
            else
            {
                try
                {
                    if (asyncStateObject.Socket != null)
                    {
                        // EndConnect throws if the connect failed, which routes to the catch
                        // blocks and leaves RunConnected false.
                        asyncStateObject.Socket.EndConnect(asyncResult);
                        asyncStateObject.Controler.RunConnected = true;
                    }

                }
                catch (ObjectDisposedException)
                {
                    asyncStateObject.Controler.RunConnected = false;
                }
                catch (Exception)
                {
                    asyncStateObject.Controler.RunConnected = false;
                }
                finally
                {
                    // Signalled in finally so that Connect's wait ends early on both success and
                    // failure instead of running out the timeout.
                    asyncStateObject.Controler.connectResetEvent.Set();
                }
            }
        }


        //ポートの切断
        public bool ClientClose()
        {
            try
            {
                if (ap.client != null)
                {
                    stream?.Close();
                    ap.client.Close();
                    connectResetEvent.Close();
                    blnOpenFlag = false; //ポートは閉じている
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        //ポートの開閉状態を返す
        public bool IsClientOpen()
        {
            try
            {
                if ((ap.client == null) || (ap.client.Connected == false))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        //メッセージの送信
        public bool WriteMessage(byte[] message, int length)
        {
            if ((ap.client == null) || (ap.client.Connected == false))
            {
                return false; //ポートの未接続
            }
            try
            {
                //ソケットで送信
                stream.Write(message, 0, length);
            }
            catch (Exception)
            {
                return false; //通信エラー
            }
            return true;
        }

        private struct AsyncParam
        {
            public TcpClient client;
            public byte[] readbuf;
        }

        private void ReadCallback(IAsyncResult ar)
        {
            // Each packet starts with a 12-byte header: "NRMP" at offsets 0–3, a 16-bit value at
            // 4–5, and a little-endian data length at 10–11.
            const int NRMP_HEADER_SIZE = 12;
            byte[] rx_data_enc = new Byte[NRMP_HEADER_SIZE];
            byte[] rx_data_dec = new Byte[NRMP_HEADER_SIZE];
            int rx_data_size = 0;

            try
            {
                AsyncParam param = (AsyncParam)ar.AsyncState;
                NetworkStream stream = param.client.GetStream();
                int intSize = stream.EndRead(ar);
                if (0 < intSize)
                {
                    RxCallBackBuff.AddRange(new ArraySegment<byte>(param.readbuf, 0, intSize)); 	//リストにデータを追加
                    intReadLength += intSize;                   //受信したバイト長を加算

                    //パケットのデータ長を確認
                    intStxPos = -1;				//stxの位置
                    // The marker search covers at most the first 65535 accumulated bytes, the size
                    // of the read buffer.
                    int intSearchLength = Math.Min(intReadLength, param.readbuf.Length);
                    for (int i = 0; i < intSearchLength - 4; i++)
                    {
                        if ((RxCallBackBuff[i + 0] == 'N') &&		//header_star
                            (RxCallBackBuff[i + 1] == 'R') &&
                            (RxCallBackBuff[i + 2] == 'M') &&
                            (RxCallBackBuff[i + 3] == 'P') )
                        {
                            intStxPos = i;							//stxの位置
                            break;
                        }
                    }

                    if (intStxPos >= 0)
                    {
                        //リストを配列に入れ替え
                        readDataBuf = RxCallBackBuff.ToArray();

                        //規程のヘッダーサイズよりデータが多いか？
                        if (intReadLength > (intStxPos + NRMP_HEADER_SIZE - 1))
                        {
                            // When the little-endian value at offsets 4–5 is not 1, header bytes
                            // 8–11 are masked and must be unmasked before the length is read; when
                            // it is 1, the length is read directly.
                            if (readDataBuf[intStxPos + 5] * 256 + readDataBuf[intStxPos + 4] != 1)
                            {
                                Array.Copy(readDataBuf, intStxPos, rx_data_enc, 0, NRMP_HEADER_SIZE); //暗号化ヘッダの抽出
                                // The mask stream is seeded from header bytes 6 and 7 plus the
                                // character 'Y'; each later byte is the previous one times 0x47
                                // plus its index, kept to eight bits by the byte cast.
                                rx_data_dec[6] =
                                    (byte)(rx_data_enc[6] + rx_data_enc[7] + 'Y');
                                rx_data_dec[7] = (byte)(rx_data_dec[6] * 0x47 + 0x07);
                                int i;
                                for (i = 8; i < NRMP_HEADER_SIZE; i++)
                                {
                                    rx_data_dec[i] = (byte)(rx_data_dec[i - 1] * 0x47 + i);
                                    // Only bytes 8–11 of the local copy are unmasked; readDataBuf
                                    // itself stays masked.
                                    rx_data_enc[i] = (byte)(rx_data_enc[i] ^ rx_data_dec[i]);
                                }
                                // Little-endian: byte 10 = 0x10 and byte 11 = 0x02 give 2 * 256 +
                                // 16 = 528 data bytes.
                                rx_data_size = rx_data_enc[11] * 256 + rx_data_enc[10];
                            }
                            else
                            {
                                rx_data_size = readDataBuf[intStxPos + 11] * 256 + readDataBuf[intStxPos + 10];
                            }
                        } //規程のヘッダーサイズよりデータが多いか？

                        // ヘッダーの評価
                        if (intReadLength >= rx_data_size + NRMP_HEADER_SIZE)
                        {
                            //ヘッダーを読み出した場合
                            RxCallBackBuff.Clear();
                            // Reached once intReadLength is at least rx_data_size + 12, for
                            // example 540 bytes for a 528-byte payload. The counters are reset
                            // before the event so that the next read starts a new packet.
                            intReadDataLength = intReadLength; 	//受信したバッファの長さをコピー
                            intReadLength = 0;					//受信バッファ長を０にする
                            // Raised synchronously on the callback thread before the next read is
                            // started, so readDataBuf does not change while handlers run.
                            if (IpDataReceived != null)
                            {
                                IpDataReceived(this, System.EventArgs.Empty);
                            }
                        }
                    }

                    if (blnOpenFlag == true)
                    {
                        stream?.BeginRead(param.readbuf, 0, param.readbuf.Length, new AsyncCallback(ReadCallback), param);
                    }
                }
                else
                {
                    // The peer closed the connection: the stream and client are closed, and no
                    // further read is started.
                    stream?.Close();
                    param.client.Close();
                }

            }
            catch (Exception ex)
            {
                // Any failure is only printed to the console, and because no further read is
                // started, the receive loop stops.
                System.Console.WriteLine(ex.Message);
            }
        }
    }
}
