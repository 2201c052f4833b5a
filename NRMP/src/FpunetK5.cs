/*
 * Runs a request-and-reply exchange with a device over TCP. Each public K5 call builds a small
 * parameter block, and WriteNrmpData wraps it in a 12-byte frame: fixed header, encryption flag,
 * sequence number, operation code and parameter length. When encryption is on, WriteNrmpData also
 * XORs everything from byte 8 onward. The calling thread then blocks in Wait on lockObject until
 * Ip_DataReceived passes the reply to RxAnalyze. RxAnalyze decrypts the reply, checks it against
 * TxOpeCode and TxSeqCode, stores the result in RxAnsError, copies any payload into shared fields
 * and pulses the waiter. There is one set of pending-request fields, so the code allows one
 * request in flight, and K5StartServerConnect must succeed before any request can be sent.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net.Sockets;

namespace NRMP {
    /// <summary>
    /// Exposed to COM with no generated class interface, so COM clients reach the object only
    /// through IFpunetK5 under the fixed GUID and ProgId given here.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("D1E7CB59-341E-4c73-BAE4-01F863DB97BB")]
    [ProgId("NRMP.FpunetK5")]
    public class FpunetK5 : IFpunetK5
    {
        #region 定数
        private const string USERNAME = "admin";
        /// <summary>
        /// Default reply wait in milliseconds (15 000). It seeds m_iTimeout and is what Wait
        /// receives until K5SetTimeout replaces it.
        /// </summary>
        private const int TIMEOUT = 15*1000;
        /// <summary>
        /// Capacity of CommonInfo. RxAnalyze refuses a common-information payload larger than this
        /// with ERR_PARAMETER_LENGTH instead of copying it.
        /// </summary>
        private const int SIZE_COMMONINFO = 256;
        /// <summary>
        /// Capacity of ModelDepInfo, enforced by RxAnalyze in the same way as for CommonInfo.
        /// </summary>
        private const int SIZE_MODELINFO = 256;
        /// <summary>
        /// Largest payload per block transfer. K5ReadFpuData and K5WriteFpuData split the image
        /// into chunks of this size, and both block buffers are allocated with it. For example, a
        /// 3000-byte image travels as 1460, 1460 and 80 bytes.
        /// </summary>
        private const int SIZE_DATA_BLOCK = 1460;
        private const int SIZE_PROGMODEONREQ = 4;
        private const int SIZE_PROGMODEOFFREQ = 4;
        private const int SIZE_ADJUSTDATETIME = 6;
        private const int SIZE_ADJUSTDATETIMESUM = 8;
        private const int SIZE_ADJUSTDATETIMEWRITEREQ = 4;
        private const int SIZE_USERINFO_READ = 42432;
        private const int SIZE_USERINFO_WRITE = 41984;
        private const int SIZE_FPUCHECKSUM = 8;
        private const int SIZE_FPUWRITEREQ = 4;
        private const int SIZE_PASSCHECK = 65;
        /// <summary>
        /// Number of password bytes copied into every password request and scanned by
        /// K5SetNetPassword. The send methods copy exactly this many, so a shorter array makes
        /// Array.Copy throw.
        /// </summary>
        private const int PASS_LENGTH = 6;
        private const int CHECKSUM_LENGTH = 4;
        #endregion 定数

        #region DLLバージョン
        public string DllVersion = "2015/02/27";
        #endregion DLLバージョン

        #region クラス内定義
        /// <summary>
        /// Operation codes carried in frame bytes 8–9. Each answer code is its request code with
        /// bit 0x8000 set, for example 0x0020 and 0x8020. RxAnalyze accepts an answer only when
        /// TxOpeCode holds the matching request.
        /// </summary>
        private enum OPECODE
        {
            OPECODE_PC_PROGRAMMING_MODE_START_REQ = 0x0020,
            OPECODE_PC_PROGRAMMING_MODE_START_ANS = 0x8020,
            OPECODE_PC_PROGRAMMING_MODE_END_REQ = 0x0021,
            OPECODE_PC_PROGRAMMING_MODE_END_ANS = 0x8021,
            OPECODE_NETWORK_PASSWORD_REQ = 0x0030,
            OPECODE_NETWORK_PASSWORD_ANS = 0x8030,
            OPECODE_READ_AUTHORIZATION_PASSWOD_REQ = 0x0031,
            OPECODE_READ_AUTHORIZATION_PASSWOD_ANS = 0x8031,
            OPECODE_OVERRITE_PASSWORD_REQ = 0x0032,
            OPECODE_OVERRITE_PASSWORD_ANS = 0x8032,
            OPECODE_EQUIPMENT_COMMON_INFORMATION_REQ = 0x0040,
            OPECODE_EQUIPMENT_COMMON_INFORMATION_ANS = 0x8040,
            OPECODE_EQUIPMENT_SPECIFIC_INFORMATION_REQ = 0x0041,
            OPECODE_EQUIPMENT_SPECIFIC_INFORMATION_ANS = 0x8041,
            OPECODE_READ_FPU_DATA_PREPARATION_REQ = 0x0042,
            OPECODE_READ_FPU_DATA_PREPARATION_COMPLETION_ANS = 0x8042,
            OPECODE_WRITE_FPU_DATA_TRANSFER_START_REQ = 0x0043,
            OPECODE_WRITE_FPU_DATA_TRANSFER_PERMIT_ANS = 0x8043,
            OPECODE_READ_FPU_DATA_REQ = 0x044,
            OPECODE_READ_FPU_DATA_TRANSFER_ANS = 0x8044,
            OPECODE_WRITE_FPU_DATA_START_REQ = 0x0045,
            OPECODE_READ_FPU_DATA_COMFIRMATION_ANS = 0x8045,
            OPECODE_WRITE_FPU_DATA_RUN_REQ = 0x0046,
            OPECODE_WRITE_FPU_DATA_COMPLETION_ANS = 0x8046
        }

        /// <summary>
        /// Integer results of the public methods. Some values are set by this class. Others are the
        /// device's own result, read from reply bytes 12–13 and cast directly, so a device value
        /// outside this list still reaches the caller as its plain integer.
        /// </summary>
        public enum ERROR_NRMP
        {
            ERR_NO = 0x0000,
            ERR_OPCODE = 0x0001,
            ERR_PARAMETER_LENGTH = 0x0002,
            ERR_INTERNAL = 0x0003,
            ERR_RESERVE_04 = 0x0004,
            ERR_RESERVE_05 = 0x0005,
            ERR_RESERVE_06 = 0x0006,
            ERR_RESERVE_07 = 0x0007,
            ERR_BUSY = 0x0008,
            ERR_COMMNICATION = 0x0009,
            ERR_TARGETING = 0x000a,
            ERR_AUTHENTICATION = 0x000b,
            ERR_DATA_TYPE = 0x000c,
            ERR_RECOGNITION = 0x000d,
            ERR_ADDRESS_RANGE = 0x000e,
            ERR_DATA_INTERGRITY = 0x000f
        }

        /// <summary>
        /// Data kind written into bytes 0–1 of the read-preparation and write-start requests. Both
        /// the read path and the write path send TYPE_D_TRUNKING.
        /// </summary>
        private enum DATA_TYPE
        {
            CONVENTIONAL = 0x0001, /* コンベ             */
            TYPE_D_TRUNKING = 0x0002, /* Ｔｙｐｅ－Ｄ       */
            DMR = 0x0003, /* ＤＭＲ             */
        }

        /// <summary>
        /// Selector used by K5ConfirmPass. Only PASS_READ_AUTH and PASS_WRITE lead to a request.
        /// PASS_EMB_MES falls into the default branch and returns ERR_DATA_TYPE.
        /// </summary>
        private enum PASS_TYPE
        {
            PASS_READ_AUTH = 0x01,/*   //読み出し許可パスワード */
            PASS_WRITE = 0x02,/*   //書き込みパスワード */
            PASS_EMB_MES = 0x03, /*   //EMBEDDED MESSAGEモードパスワード */
        }
        #endregion クラス内定義

        #region メンバ関数
        /// <summary>
        /// Frame sequence number. It is randomised on connect and incremented before every send,
        /// wrapping from 0x10000 back to 0. RxAnalyze marks any reply whose sequence differs as
        /// ERR_DATA_INTERGRITY.
        /// </summary>
        private int TxSeqCode = 0;
        /// <summary>
        /// Operation code of the most recent request. RxAnalyze compares each answer with it, and a
        /// mismatch is recorded as ERR_DATA_TYPE with no payload copied.
        /// </summary>
        private OPECODE TxOpeCode;
        /// <summary>
        /// Created by K5StartServerConnect; all sends and K5EndServerConnect go through it. Before
        /// a connect it is null, so those calls throw inside their try blocks and report
        /// ERR_COMMNICATION.
        /// </summary>
        private TcpIpClient tcpIpClient;
        /// <summary>
        /// Identifier of the current read transfer. The preparation reply sets it, each block reply
        /// refreshes it, and K5ReadFpuData sends it with every block request.
        /// </summary>
        private int FpuReadDataIdent;
        /// <summary>
        /// Total image length from the preparation reply, decoded as a signed 32-bit value. A set
        /// top bit therefore makes it negative.
        /// </summary>
        private int FpuReadDataTotalLength;
        /// <summary>
        /// Device checksum from the preparation reply. K5ReadFpuData compares it with
        /// CreateCheckSum of the assembled image.
        /// </summary>
        private int FpuReadDataCheckSum;
        private int FpuReadDataOffset;
        /// <summary>
        /// Length the device reports for the last block. It bounds the copy into FpuReadBlockData
        /// and is checked against the bytes actually received.
        /// </summary>
        private int FpuReadDataLength;
        /// <summary>
        /// Identifier of the current write transfer. It comes from the permit reply and is
        /// overwritten by every block and completion reply. The next block request or the final run
        /// request sends it back.
        /// </summary>
        private int FpuWriteDataIdent;
        /// <summary>
        /// These lower-case properties only forward to the fields below. The code uses both
        /// spellings, for example m_intChannel and m_intchannel, and both read and write the same
        /// storage.
        /// </summary>
        private string m_szaddress
        {
            set { this.m_szAddress = value; }
            get { return this.m_szAddress; }
        }
        private int m_intchannel
        {
            set { this.m_intChannel = value; }
            get { return this.m_intChannel; }
        }
        private int m_itimeout
        {
            set { this.m_iTimeout = value; }
            get { return this.m_iTimeout; }
        }
        private byte[] m_abynetworkpass
        {
            set { this.m_abyNetworkPass = value; }
            get { return this.m_abyNetworkPass; }
        }
        private bool m_bencryption
        {
            set { this.m_bEncryption = value; }
            get { return this.m_bEncryption; }
        }
        #endregion メンバ関数

        #region メンバ変数
        /// <summary>
        /// Null until K5SetTargetAddr receives non-empty text. K5StartServerConnect connects to
        /// whatever value is held here.
        /// </summary>
        private string m_szAddress = null;
        private int m_intChannel = 0;
        /// <summary>
        /// Passed unchanged to Monitor.Wait by every request method. It bounds how long each
        /// request waits for its reply.
        /// </summary>
        private int m_iTimeout = TIMEOUT;
        /// <summary>
        /// Default network password of six 0xff bytes. K5SetNetPassword leaves it in place when
        /// given six 0xff bytes.
        /// </summary>
        byte[] m_abyNetworkPass = new byte[] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
        /// <summary>
        /// True sends encrypted frames (flag 0) and false sends plain ones (flag 1).
        /// K5StartServerConnect overwrites it with its argument only on a successful connect.
        /// </summary>
        private bool m_bEncryption = true;
        /// <summary>
        /// Result of the last analysed reply. RxAnalyze writes it and the request method reads it
        /// after Wait returns true. It is reset to ERR_NO at the start of every analysis.
        /// </summary>
        private ERROR_NRMP RxAnsError = ERROR_NRMP.ERR_NO;
        /// <summary>
        /// Receives the common-information payload. K5GetCommonInfo hands out this same array
        /// rather than a copy, so a later reply overwrites what an earlier caller holds.
        /// </summary>
        private byte[] CommonInfo = new byte[SIZE_COMMONINFO];
        /// <summary>
        /// Receives the model-information payload. It is shared with callers of K5GetModelDepInfo
        /// in the same way as CommonInfo.
        /// </summary>
        private byte[] ModelDepInfo = new byte[SIZE_MODELINFO];
        /// <summary>
        /// Holds the data of one received block. K5ReadFpuData appends from it right after each
        /// block reply, before the next request can overwrite it.
        /// </summary>
        private byte[] FpuReadBlockData = new byte[SIZE_DATA_BLOCK];
        /// <summary>
        /// Staging buffer for one outgoing block, refilled from the image before each
        /// SendWriteFpuDataStart call.
        /// </summary>
        private byte[] FpuWriteBlockData = new byte[SIZE_DATA_BLOCK];
        /// <summary>
        /// Set only after the device accepts the start of programming mode. K5EndPcprogMode sends
        /// its request only while this is true.
        /// </summary>
        private bool blnConnectProgramStartFlag = false;
        /// <summary>
        /// Monitor shared by Wait and RxAnalyze. The reply path pulses it to wake the request
        /// thread blocked in Wait.
        /// </summary>
        private readonly object lockObject = new object();
        /// <summary>
        /// Set when a reply has been analysed. It is cleared when a request is framed and again
        /// when Wait consumes it, so a reply that arrives before Wait starts is still noticed.
        /// </summary>
        private bool blnAnswered = false;
        #endregion メンバ変数

        #region IPアドレス設定
        /// <summary>
        /// IPアドレス設定
        /// </summary>
        /// <param name="addr">アドレス</param>
        /// <returns>処理結果</returns>
        public int K5SetTargetAddr(string addr)
        {
            int ret;

            // No format check is made, and any non-empty text is stored as given. Null or empty
            // input clears the stored address and returns ERR_ADDRESS_RANGE.
            if (String.IsNullOrEmpty(addr))
            {
                m_szaddress = null;
                ret = (int)ERROR_NRMP.ERR_ADDRESS_RANGE;
            }
            else
            {
                m_szaddress = addr;
                ret = (int)ERROR_NRMP.ERR_NO;
            }

            return ret;
        }
        #endregion IPアドレス設定

        #region IPアドレス取得
        /// <summary>
        /// IPアドレス取得
        /// </summary>
        /// <param name="addr">アドレス</param>
        /// <returns>処理結果</returns>
        public int K5GetTargetAddr(out string addr)
        {
            int ret;
            bool blnRet;

            // GetIpAddr fails only when no address is stored. In that case this returns
            // ERR_DATA_TYPE with addr null until K5SetTargetAddr succeeds.
            blnRet = GetIpAddr(out addr);

            if (blnRet == false)
            {
                ret = (int)ERROR_NRMP.ERR_DATA_TYPE;
            }
            else
            {
                ret = (int)ERROR_NRMP.ERR_NO;
            }

            return ret;
        }
        #endregion IPアドレス取得

        #region ポート番号設定
        /// <summary>
        /// ポート番号設定処理
        /// </summary>
        /// <param name="channel">チャンネル番号</param>
        /// <returns></returns>
        public int K5SetTargetChannel(int channel)
        {
            // Stored without a range check, and BinToLittleEndian2byte later keeps only its low 16
            // bits. For example, 70000 (0x11170) goes out as 0x1170. The TCP port is fixed in
            // K5StartServerConnect; this value only travels inside request payloads.
            m_intchannel = channel;
            return (int)ERROR_NRMP.ERR_NO;
        }
        #endregion ポート番号設定

        #region ポート番号取得
        /// <summary>
        /// ポート番号取得
        /// </summary>
        /// <param name="channel">チャンネル番号</param>
        /// <returns>処理結果</returns>
        public int K5GetTargetChannel(out int channel)
        {
            int ret;
            bool blnRet;

            // GetIpChannel cannot fail, so this always returns ERR_NO.
            blnRet = GetIpChannel(out channel);

            if (blnRet == false)
            {
                ret = (int)ERROR_NRMP.ERR_DATA_TYPE;
            }
            else
            {
                ret = (int)ERROR_NRMP.ERR_NO;
            }

            return ret;
        }
        #endregion ポート番号取得

        #region タイムアウト時間設定
        /// <summary>
        /// タイムアウト時間設定処理
        /// </summary>
        /// <param name="msec">タイムアウト時間</param>
        /// <returns>処理結果</returns>
        public int K5SetTimeout(int msec)
        {
            // Not validated. Monitor.Wait treats -1 as an infinite wait and throws
            // ArgumentOutOfRangeException for other negative values. Wait and the request methods
            // do not catch that exception, so it reaches the caller.
            m_itimeout = msec;
            return (int)ERROR_NRMP.ERR_NO;
        }
        #endregion タイムアウト時間設定

        #region タイムアウト時間取得
        /// <summary>
        /// タイムアウト時間取得処理
        /// </summary>
        /// <param name="msec">タイムアウト時間</param>
        /// <returns>処理結果</returns>
        public int K5GetTimeout(out int msec)
        {
            int ret;
            bool blnRet;

            // GetTime cannot fail, so this always returns ERR_NO.
            blnRet = GetTime(out msec);

            if (blnRet == false)
            {
                ret = (int)ERROR_NRMP.ERR_DATA_TYPE;
            }
            else
            {
                ret = (int)ERROR_NRMP.ERR_NO;
            }

            return ret;
        }
        #endregion タイムアウト時間取得

        #region ネットワークパスワード設定処理
        /// <summary>
        /// ネットワークパスワード設定処理
        /// </summary>
        /// <param name="pass">パスワード値</param>
        /// <returns>処理結果</returns>
        public int K5SetNetPassword(byte[] pass)
        {
            int ret;

            // A null array returns ERR_DATA_INTERGRITY and keeps the previously stored password.
            if (null == pass)
            {
                ret = (int)ERROR_NRMP.ERR_DATA_INTERGRITY;
            }
            else
            {
                // The array is stored only if one of its first six bytes differs from 0xff. Six
                // 0xff bytes leave the current password unchanged, yet ERR_NO is returned either
                // way. The reference itself is kept, so later edits by the caller change what
                // K5GetCommonInfo sends.
                for (int i = 0; i < PASS_LENGTH; i++)
                {
                    if (0xff != pass[i])
                    {
                        m_abynetworkpass = pass;
                        ret = (int)ERROR_NRMP.ERR_NO;
                        break;
                    }
                }
                ret = (int)ERROR_NRMP.ERR_NO;
            }

            return ret;
        }
        #endregion ネットワークパスワード設定処理

        #region ネットワークパスワード取得処理
        /// <summary>
        /// ネットワークパスワード取得処理
        /// </summary>
        /// <param name="pass">パスワード値</param>
        /// <returns>処理結果</returns>
        public int K5GetNetPassword(out byte[] pass)
        {
            int ret;
            bool blnRet;

            // K5SetNetPassword never stores null, so this always returns ERR_NO. The caller
            // receives the stored array itself, not a copy.
            blnRet = GetNetworkPass(out pass);

            if (blnRet == false)
            {
                ret = (int)ERROR_NRMP.ERR_DATA_TYPE;
            }
            else
            {
                ret = (int)ERROR_NRMP.ERR_NO;
            }

            return ret;
        }
        #endregion ネットワークパスワード取得処理

        #region ネットワークパスワード通知処理
        /// <summary>
        /// 共通情報取得処理
        /// </summary>
        /// <param name="info">機種共通情報</param>
        /// <returns>処理結果</returns>
        public int K5GetCommonInfo(out byte[] info)
        {
            int ret;
            info = null;

            // The network password is sent on every call. If the device rejects it, its result
            // code is returned and the common-information request is not sent.
            ret = SendNetworkPassword(m_intchannel, m_abynetworkpass);
            if (ret != 0)
            {
                return ret;
            }

            ret = SendEquipmentCommonInfo(m_intchannel);
            if (ret != 0)
            {
                return ret;
            }

            // info is set only after both replies succeed. On any failure it stays null, and
            // CommonInfo may still hold data from an earlier call.
            info = CommonInfo;

            return 0;
        }
        #endregion ネットワークパスワード通知処理

        #region 機種依存情報取得処理
        /// <summary>
        /// 機種依存取得処理
        /// </summary>
        /// <param name="info">機種依存情報</param>
        /// <returns>処理結果</returns>
        public int K5GetModelDepInfo(out byte[] info)
        {
            int ret;
            info = null;

            // Unlike K5GetCommonInfo, no network password is sent first. On success RxAnalyze has
            // already filled ModelDepInfo.
            ret = SendEquipmentSpecificInfo(m_intchannel);
            if (ret != 0)
            {
                return ret;
            }

            // Returned by reference, so the next model-information reply overwrites what the
            // caller holds.
            info = ModelDepInfo;

            return 0;
        }
        #endregion 機種依存情報取得処理

        #region パスワード確認処理
        /// <summary>
        /// パスワード確認処理
        /// </summary>
        /// <param name="pass_type">パスワード種別</param>
        /// <param name="pass">パスワード情報</param>
        /// <returns>処理結果</returns>
        public int K5ConfirmPass(byte pass_type, byte[] pass)
        {
            int ret;

            // A null array or an unknown type returns ERR_DATA_TYPE without sending anything. A
            // non-null array shorter than six bytes makes Array.Copy throw inside the send method.
            if (pass != null)
            {
                switch (((PASS_TYPE)pass_type))
                {
                    //読み込み認証パスワード
                    case PASS_TYPE.PASS_READ_AUTH:
                        ret = SendReadAuthrizationPassword(m_intchannel, pass);
                        break;

                    //書き込みパスワード
                    case PASS_TYPE.PASS_WRITE:
                        ret = SendOverwritePassword(m_intchannel, pass);
                        break;

                    default:
                        ret = (int)ERROR_NRMP.ERR_DATA_TYPE;
                        break;
                }
            }
            else
            {
                ret = (int)ERROR_NRMP.ERR_DATA_TYPE;
            }
            return ret;
        }
        #endregion パスワード確認処理

        #region PCプログラムモード移行
        /// <summary>
        /// PCプログラムモードに移行
        /// </summary>
        /// <returns>結果</returns>
        public int K5StartPcprogMode()
        {
            //送受信用バイト配列
            byte[] TxRxByte = new byte[2];

            // 送信データ構成
            //Byte[0]:チャンネル（LSB）
            //Byte[1]:チャンネル（MSB）
            BinToLittleEndian2byte(TxRxByte, 0, m_intChannel);

            // Cleared before sending, so a failed or rejected start leaves K5EndPcprogMode doing
            // nothing.
            blnConnectProgramStartFlag = false;
            //データ送信
            if (false == WriteNrmpData(OPECODE.OPECODE_PC_PROGRAMMING_MODE_START_REQ, TxRxByte.Length, TxRxByte))
            {
                return (int)ERROR_NRMP.ERR_COMMNICATION;
            }

            //回答待ち
            if (false == Wait(m_itimeout))
            {
                return (int)ERROR_NRMP.ERR_COMMNICATION;
            }
            // Holds one of three things: the device's result, ERR_DATA_TYPE from an opcode
            // mismatch, or ERR_DATA_INTERGRITY from a wrong sequence number.
            if (RxAnsError != ERROR_NRMP.ERR_NO)
            {
                return (int)RxAnsError;
            }
            blnConnectProgramStartFlag = true;

            return 0;
        }
        #endregion PCプログラムモード移行

        #region PCプログラムモード脱却
        /// <summary>
        /// PCプログラムモードの脱却処理
        /// </summary>
        /// <returns>結果</returns>
        public int K5EndPcprogMode()
        {
            byte[] TxRxByte = new byte[2];

            // Without a successful start, nothing is sent and 0 is returned.
            if (blnConnectProgramStartFlag)
            {
                // 送信データ構成
                //Byte[0]:チャンネル（LSB）
                //Byte[1]:チャンネル（MSB）
                BinToLittleEndian2byte(TxRxByte, 0, m_intChannel);

                //データ送信
                if (false == WriteNrmpData(OPECODE.OPECODE_PC_PROGRAMMING_MODE_END_REQ, TxRxByte.Length, TxRxByte))
                {
                    return (int)ERROR_NRMP.ERR_COMMNICATION;
                }

                //回答待ち
                if (false == Wait(m_itimeout))
                {
                    return (int)ERROR_NRMP.ERR_COMMNICATION;
                }
                if (RxAnsError != ERROR_NRMP.ERR_NO)
                {
                    return (int)RxAnsError;
                }
                // Cleared only when the device accepts the end request, so a failed end can be
                // called again.
                blnConnectProgramStartFlag = false;
            }
            return 0;
        }
        #endregion PCプログラムモード脱却

        #region 機器からデータの読み出し
        /// <summary>
        /// 機器からデータの読出し
        /// </summary>
        /// <param name="cipher_seed">暗号シード</param>
        /// <param name="param">機種依存パラメータ</param>
        /// <param name="fpu_data">読み出したFPUデータ</param>
        /// <returns>結果</returns>
        public int K5ReadFpuData(byte cipher_seed, uint param, out byte[] fpu_data)
        {
            // Reads the image in three stages. A preparation request returns the identifier, total
            // length and checksum. One request per block then fetches the data into
            // FpuReadBlockData. Finally the assembled bytes are checked against the device
            // checksum.
            int ret = (int)ERROR_NRMP.ERR_NO;
            int intSendCnt, i;
            fpu_data = null;
            int intOffset = 0;
            int intReadLength = 0;

            //データ受付要求
            ret = SendReadFpuDataPreparation(((int)DATA_TYPE.TYPE_D_TRUNKING), m_intchannel);
            if (ret != 0)
            {
                return ret;
            }

            // The total length is decoded as signed, so a reply with its top bit set appears
            // negative and is refused here before any block is requested.
            if (FpuReadDataTotalLength < 0)
            {
                return ((int)ERROR_NRMP.ERR_DATA_INTERGRITY);
            }

            // 総データ長をブロック(データブロック1つは、1460バイト)単位で分割して何回ブロックが出るかを算出
            intSendCnt = FpuReadDataTotalLength / SIZE_DATA_BLOCK;
            // Rounds up to whole blocks. For 3000 bytes, 3000 / 1460 = 2 with remainder 80, giving
            // three blocks. A length of 0 gives no blocks, an empty image and checksum 0.
            if (FpuReadDataTotalLength % SIZE_DATA_BLOCK > 0)
            {
                intSendCnt++;
            }

            //読み出しデータ格納用バッファ(受信したブロック分だけ拡張)
            using (MemoryStream readData = new MemoryStream())
            {
                //分割データブロック回数分ループ
                for (i = 0; i < intSendCnt; i++)
                {
                    // Every block is 1460 bytes except the last, which takes what remains. In the
                    // 3000-byte example, offsets 0, 1460 and 2920 request 1460, 1460 and 80 bytes.
                    if (FpuReadDataTotalLength < (intOffset + SIZE_DATA_BLOCK))
                    {
                        intReadLength = FpuReadDataTotalLength - intOffset;
                    }
                    else
                    {
                        intReadLength = SIZE_DATA_BLOCK;
                    }


                    // データ転送開始要求コマンド生成処理
                    ret = SendReadFpuDataTransferStart(FpuReadDataIdent, intOffset, intReadLength);
                    // A rejected or timed-out block ends the read at once, and fpu_data stays
                    // null.
                    if (ret != 0)
                    {
                        return ret;
                    }

                    //受信データを、読み出しデータ格納用バッファに格納。
                    readData.Write(FpuReadBlockData, 0, intReadLength);

                    // オフセットへブロックサイズを足して、次のオフセットに移動
                    intOffset += SIZE_DATA_BLOCK;
                }

                // The image holds the blocks in request order, because each block is appended
                // right after its own reply.
                fpu_data = readData.ToArray();
            }

            // NRMP.pdfファイルの filesum()関数 でチェックサムの確認
            int intCheckSum = CreateCheckSum(fpu_data);
            // A mismatch returns ERR_DATA_INTERGRITY, but fpu_data still holds the assembled
            // bytes.
            if (FpuReadDataCheckSum != intCheckSum)
            {
                return ((int)ERROR_NRMP.ERR_DATA_INTERGRITY);
            }

            return 0;
        }
        #endregion 機器からデータの読み出し

        #region 機器へデータの書き込み
        /// <summary>
        /// 機器へデータの書込み
        /// </summary>
        /// <param name="cipher_seed">暗号シード</param>
        /// <param name="param">機種依存パラメータ</param>
        /// <param name="fpu_data">書き込むFPUデータ</param>
        /// <param name="time_adjust">時自動校正有無</param>
        /// <returns>結果</returns>
        public int K5WriteFpuData(byte cipher_seed, uint param, byte[] fpu_data, bool time_adjust)
        {
            // The checksum is computed before anything is sent, so a null fpu_data throws
            // NullReferenceException before the device is contacted.
            int ret = (int)ERROR_NRMP.ERR_NO;
            int intSendCnt, i;
            int intCheckSum = 0;
            int intOffset = 0;
            int intWriteLength = 0;

            // NRMP.pdfファイルの filesum()関数 でチェックサムの確認
            intCheckSum = CreateCheckSum(fpu_data);

            //書込み開始
            ret = SendWriteFpuDataTransferStart(((int)DATA_TYPE.TYPE_D_TRUNKING), m_intchannel, fpu_data.Length, intCheckSum);
            // The permit reply sets FpuWriteDataIdent, which the first block request below sends
            // back.
            if (ret != 0)
            {
                return ret;
            }

            // 総データ長をブロック(データブロック1つは、1460バイト)単位で分割して何回ブロックが出るかを算出
            intSendCnt = fpu_data.Length / SIZE_DATA_BLOCK;
            // Rounds up to whole blocks, as in K5ReadFpuData. An empty image sends no blocks and
            // only the start and run requests.
            if (fpu_data.Length % SIZE_DATA_BLOCK > 0)
            {
                intSendCnt++;
            }

            //分割データブロック回数分ループ
            //分割するのは、データが大きい為
            for (i = 0; i < intSendCnt; i++)
            {
                // The last block carries the remainder. For example, 1500 bytes go out as 1460 at
                // offset 0, then 40 at offset 1460.
                if (fpu_data.Length < (intOffset + SIZE_DATA_BLOCK))
                {
                    intWriteLength = fpu_data.Length - intOffset;
                }
                else
                {
                    intWriteLength = SIZE_DATA_BLOCK;
                }

                //イメージデータを、付番されたデータブロックの引数に格納
                Array.Copy(fpu_data, intOffset, FpuWriteBlockData, 0, intWriteLength);
                //コマンド生成処理
                ret = SendWriteFpuDataStart(FpuWriteDataIdent, intOffset, intWriteLength, FpuWriteBlockData);
                // Any rejected block stops the transfer, and the run request is never sent.
                if (ret != 0)
                {
                    return ret;
                }

                // オフセットへブロックサイズを足して、次のオフセットに移動
                intOffset += intWriteLength;
            }

            //書込み終了
            ret = SendWriteFpuDataRun(FpuWriteDataIdent, fpu_data.Length, intCheckSum);
            // The run request carries the identifier from the last block reply, together with the
            // same total length and checksum sent at the start.
            if (ret != 0)
            {
                return ret;
            }

            return 0;
        }
        #endregion 機器へデータの書き込み

        #region IPアドレス取得処理(中)
        /// <summary>
        /// IPアドレス取得処理
        /// </summary>
        /// <param name="szIpAddr">IPアドレス格納領域</param>
        /// <returns></returns>
        private bool GetIpAddr(out string szIpAddr)
        {
            // A null or empty stored address gives false with szIpAddr null.
            szIpAddr = m_szaddress;
            if (String.IsNullOrEmpty(szIpAddr))
            {
                szIpAddr = null;
                return false;
            }
            return true;
        }
        #endregion IPアドレス取得処理(中)

        #region ポート番号取得(中)
        /// <summary>
        /// ポート番号取得
        /// </summary>
        /// <param name="intIpChannel">ポート番号を格納するアドレス</param>
        /// <returns>処理結果</returns>
        private bool GetIpChannel(out int intIpChannel)
        {
            // Always succeeds and copies the stored channel.
            intIpChannel = m_intchannel;
            return true;
        }
        #endregion ポート番号取得(中)

        #region タイムアウト時間取得(中)
        /// <summary>
        /// タイムアウト時間取得処理
        /// </summary>
        /// <param name="iTime">タイムアウト時間格納領域</param>
        /// <returns>処理結果</returns>
        private bool GetTime(out int iTime)
        {
            // Always succeeds and copies the stored timeout.
            iTime = m_itimeout;
            return true;
        }
        #endregion タイムアウト時間取得(中)

        #region ネットワークパスワード取得処理(中)
        /// <summary>
        /// ネットワークパスワード取得処理
        /// </summary>
        /// <param name="abyPass">ネットワークパスワード格納領域</param>
        /// <returns>成功：true 失敗：false</returns>
        private bool GetNetworkPass(out byte[] abyPass)
        {
            abyPass = m_abynetworkpass;
            if (null == abyPass)
            {
                return false;
            }
            return true;
        }
        #endregion ネットワークパスワード取得処理(中)

        #region TCP開始
        public int K5StartServerConnect(bool blnEncription)
        {
            try
            {
                // A new client is created on every call. It connects to the address from
                // K5SetTargetAddr on fixed port 51003; the channel setting plays no part in the
                // connection.
                tcpIpClient = new TcpIpClient();
                if (tcpIpClient.Connect(m_szAddress, 51003, null))
                {
                    // The encryption mode changes only when the connection succeeds. A failed
                    // connect keeps the previous mode.
                    m_bencryption = blnEncription;
                    Random randomObj = new Random();
                    // Random.Next(0xffff) yields 0 to 0xfffe. WriteNrmpData increments before
                    // framing, so the first frame carries this value plus one.
                    TxSeqCode = randomObj.Next(0xffff); // 0~0xffffまで乱数取得
                    // The reply handler is attached only after a successful connect. Without it,
                    // RxAnalyze never runs and every Wait times out.
                    tcpIpClient.IpDataReceived += new EventHandler(Ip_DataReceived);
                }
                else
                {
                    return ((int)ERROR_NRMP.ERR_COMMNICATION); //IP接続エラー
                }
            }
            catch (Exception)
            {
                // Any exception during creation or connect is reported as ERR_COMMNICATION.
                return ((int)ERROR_NRMP.ERR_COMMNICATION); //IP接続エラー
            }
            return 0;
        }
        #endregion TCP開始

        #region TCPを閉じて通信を終了する
        public int K5EndServerConnect()
        {
            try
            {
                // Before any connect the client is null, and the resulting exception is reported
                // as ERR_COMMNICATION.
                tcpIpClient.ClientClose();
            }
            catch (Exception)
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION); //IP接続エラー
            }
            return 0;
        }
        #endregion TCPを閉じて通信を終了する

        #region 既定のイベント処理
        /// <summary>
        /// ソケット通信 データ受信
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Ip_DataReceived(object sender, EventArgs e)
        {
            // An empty read is ignored, so the waiting request is not pulsed and eventually times
            // out.
            if (tcpIpClient.intReadDataLength > 0)
            {
                // データの分析・RxAnsErrorに返答(0ならエラー無し)
                RxAnalyze(tcpIpClient.readDataBuf);
            }
        }
        #endregion 既定のイベント処理

        #region 受信データを解析し、結果を反映する処理
        /// <summary>
        /// 受信データを解析し、結果を反映する処理
        /// </summary>
        /// <param name="message"></param>
        private void RxAnalyze(byte[] message)
        {
            //排他制御
            try
            {
                int length;
                byte[] byDecryptionDat = null;

                // The frame layout mirrors WriteNrmpData: bytes 4–5 encryption flag, 6–7 sequence,
                // 8–9 operation code, 10–11 parameter length, 12–13 result code, and payload from
                // 14.
                length = message.Length;

                byDecryptionDat = new byte[length];

                // Reset for each reply, so only a failed check below leaves an error in it.
                RxAnsError = ERROR_NRMP.ERR_NO;

                // 返答を受け取る為に、ロック
                System.Threading.Monitor.Enter(lockObject);

                // Read before decryption, because bytes 6–7 travel in clear and also seed the
                // keystream.
                int intSeqCode = LittleEndian2byteToBin(message, 6);

                int intEncode = LittleEndian2byteToBin(message, 4);

                //返答データの暗号化フラグ確認
                if (intEncode != 1)//非暗号化データ(0x0001)以外は復号処理する
                {

                    // The keystream starts with the sum of the two sequence bytes plus 0x59. Each
                    // later byte is the previous one times 71 plus its index, kept to 8 bits. With
                    // sequence bytes 0x01 and 0x00 this gives 0x5A, then 6397 → 0xFD for index 7,
                    // then 17971 → 0x33 for index 8.
                    byDecryptionDat[6] = (byte)(message[6] + message[7] + 0x59);
                    byDecryptionDat[7] = (byte)(byDecryptionDat[6] * 71 + 7);
                    // Every byte from index 8 to the end of the buffer is XORed with the
                    // keystream. This undoes the identical XOR that WriteNrmpData applies.
                    for (int i = 0; i < (message.Length - 8); i++)
                    {
                        byDecryptionDat[8 + i] = (byte)(byDecryptionDat[7 + i] * 71 + (8 + i));
                        message[8 + i] = (byte)(message[8 + i] ^ byDecryptionDat[8 + i]);
                    }
                }
                // Read only after decryption, because the operation code lies inside the encrypted
                // range.
                int intOpeCode = LittleEndian2byteToBin(message, 8);

                // Each answer is accepted only when TxOpeCode holds its matching request.
                // Otherwise, or for an unknown code, RxAnsError becomes ERR_DATA_TYPE and no
                // payload is copied.
                switch ((OPECODE)intOpeCode)
                {
                    //PCプログラミングモード移行返信
                    case OPECODE.OPECODE_PC_PROGRAMMING_MODE_START_ANS:

                        if (TxOpeCode != OPECODE.OPECODE_PC_PROGRAMMING_MODE_START_REQ)
                        {
                            RxAnsError = ERROR_NRMP.ERR_DATA_TYPE;
                        }
                        else
                        {
                            // The device's result occupies bytes 12–13 and is cast straight into
                            // ERROR_NRMP.
                            RxAnsError = (ERROR_NRMP)LittleEndian2byteToBin(message, 12);
                        }
                        break;

                    //PCプログラミングモード脱却返信
                    case OPECODE.OPECODE_PC_PROGRAMMING_MODE_END_ANS:

                        if (TxOpeCode != OPECODE.OPECODE_PC_PROGRAMMING_MODE_END_REQ)
                        {
                            RxAnsError = ERROR_NRMP.ERR_DATA_TYPE;
                        }
                        else
                        {
                            RxAnsError = (ERROR_NRMP)LittleEndian2byteToBin(message, 12);
                        }
                        break;

                    //ネットワークパスワード返信
                    case OPECODE.OPECODE_NETWORK_PASSWORD_ANS:

                        if (TxOpeCode != OPECODE.OPECODE_NETWORK_PASSWORD_REQ)
                        {
                            RxAnsError = ERROR_NRMP.ERR_DATA_TYPE;
                        }
                        else
                        {
                            RxAnsError = (ERROR_NRMP)LittleEndian2byteToBin(message, 12);
                        }
                        break;

                    //読出し許可パスワード返信
                    case OPECODE.OPECODE_READ_AUTHORIZATION_PASSWOD_ANS:

                        if (TxOpeCode != OPECODE.OPECODE_READ_AUTHORIZATION_PASSWOD_REQ)
                        {
                            RxAnsError = ERROR_NRMP.ERR_DATA_TYPE;
                        }
                        else
                        {
                            RxAnsError = (ERROR_NRMP)LittleEndian2byteToBin(message, 12);
                        }
                        break;

                    //書込みパスワード返信
                    case OPECODE.OPECODE_OVERRITE_PASSWORD_ANS:

                        if (TxOpeCode != OPECODE.OPECODE_OVERRITE_PASSWORD_REQ)
                        {
                            RxAnsError = ERROR_NRMP.ERR_DATA_TYPE;
                        }
                        else
                        {
                            RxAnsError = (ERROR_NRMP)LittleEndian2byteToBin(message, 12);
                        }
                        break;

                    //機種共通情報通知返信
                    case OPECODE.OPECODE_EQUIPMENT_COMMON_INFORMATION_ANS:

                        if (TxOpeCode != OPECODE.OPECODE_EQUIPMENT_COMMON_INFORMATION_REQ)
                        {
                            RxAnsError = ERROR_NRMP.ERR_DATA_TYPE;
                        }
                        else
                        {
                            RxAnsError = (ERROR_NRMP)LittleEndian2byteToBin(message, 12);

                            if (RxAnsError == ERROR_NRMP.ERR_NO)
                            {
                                // The parameter length also counts the 2-byte result, so the
                                // payload is intParaLength − 2 bytes starting at offset 14. For
                                // example, 258 copies 256 bytes, which fills CommonInfo.
                                int intParaLength = LittleEndian2byteToBin(message, 10);

                                // Refuses three cases: a length below 2, a payload larger than the
                                // buffer, or one that would run past the bytes received. On
                                // refusal CommonInfo keeps its previous content.
                                if (intParaLength < 2 || intParaLength - 2 > CommonInfo.Length || 14 + intParaLength - 2 > message.Length)
                                {
                                    RxAnsError = ERROR_NRMP.ERR_PARAMETER_LENGTH;
                                }
                                else
                                {
                                    Array.Copy(message, 14, CommonInfo, 0, intParaLength - 2);
                                }
                            }
                        }
                        break;

                    //機種依存情報通知返信
                    case OPECODE.OPECODE_EQUIPMENT_SPECIFIC_INFORMATION_ANS:

                        if (TxOpeCode != OPECODE.OPECODE_EQUIPMENT_SPECIFIC_INFORMATION_REQ)
                        {
                            RxAnsError = ERROR_NRMP.ERR_DATA_TYPE;
                        }
                        else
                        {
                            RxAnsError = (ERROR_NRMP)LittleEndian2byteToBin(message, 12);

                            if (RxAnsError == ERROR_NRMP.ERR_NO)
                            {
                                int intParaLength = LittleEndian2byteToBin(message, 10);
                                // Same three bounds as the common-information case, applied to
                                // ModelDepInfo.
                                if (intParaLength < 2 || intParaLength - 2 > ModelDepInfo.Length || 14 + intParaLength - 2 > message.Length)
                                {
                                    RxAnsError = ERROR_NRMP.ERR_PARAMETER_LENGTH;
                                }
                                else
                                {
                                    Array.Copy(message, 14, ModelDepInfo, 0, intParaLength - 2);
                                }
                            }
                        }
                        break;

                    //読み込みデータ準備要求完了通知返信
                    case OPECODE.OPECODE_READ_FPU_DATA_PREPARATION_COMPLETION_ANS:

                        if (TxOpeCode != OPECODE.OPECODE_READ_FPU_DATA_PREPARATION_REQ)
                        {
                            RxAnsError = ERROR_NRMP.ERR_DATA_TYPE;
                        }
                        else
                        {
                            RxAnsError = (ERROR_NRMP)LittleEndian2byteToBin(message, 12);

                            if (RxAnsError == ERROR_NRMP.ERR_NO)
                            {
                                // The preparation payload holds the identifier at 14–15, the total
                                // length at 16–19 and the checksum at 20–21. K5ReadFpuData uses
                                // all three.
                                FpuReadDataIdent = LittleEndian2byteToBin(message, 14);
                                FpuReadDataTotalLength = LittleEndian4byteToBin(message, 16);
                                FpuReadDataCheckSum = LittleEndian2byteToBin(message, 20);
                            }
                        }
                        break;

                    //書込みデータ転送開始要求返信
                    case OPECODE.OPECODE_WRITE_FPU_DATA_TRANSFER_PERMIT_ANS:

                        if (TxOpeCode != OPECODE.OPECODE_WRITE_FPU_DATA_TRANSFER_START_REQ)
                        {
                            RxAnsError = ERROR_NRMP.ERR_DATA_TYPE;
                        }
                        else
                        {
                            RxAnsError = (ERROR_NRMP)LittleEndian2byteToBin(message, 12);

                            if (RxAnsError == ERROR_NRMP.ERR_NO)
                            {
                                // This identifier is the one the first block write must send back.
                                FpuWriteDataIdent = LittleEndian2byteToBin(message, 14);
                            }
                        }
                        break;

                    //読出しデータ転送要求返信
                    case OPECODE.OPECODE_READ_FPU_DATA_TRANSFER_ANS:
                        if (TxOpeCode != OPECODE.OPECODE_READ_FPU_DATA_REQ)
                        {
                            RxAnsError = ERROR_NRMP.ERR_DATA_TYPE;
                        }
                        else
                        {
                            RxAnsError = (ERROR_NRMP)LittleEndian2byteToBin(message, 12);

                            if (RxAnsError == ERROR_NRMP.ERR_NO)
                            {
                                // The block payload holds the identifier at 14–15, the offset at
                                // 16–19, the length at 20–21 and the data from 22.
                                FpuReadDataIdent = LittleEndian2byteToBin(message, 14);
                                FpuReadDataOffset = LittleEndian4byteToBin(message, 16);
                                FpuReadDataLength = LittleEndian2byteToBin(message, 20);
                                // A block longer than 1460 bytes, or longer than the bytes
                                // actually received, is refused with ERR_PARAMETER_LENGTH and not
                                // copied.
                                if (FpuReadDataLength > FpuReadBlockData.Length || 22 + FpuReadDataLength > message.Length)
                                {
                                    RxAnsError = ERROR_NRMP.ERR_PARAMETER_LENGTH;
                                }
                                else
                                {
                                    Array.Copy(message, 22, FpuReadBlockData, 0, FpuReadDataLength);
                                }
                            }
                            else
                            {
                                // On a device error only the identifier is refreshed. The block
                                // buffer keeps its old content.
                                FpuReadDataIdent = LittleEndian2byteToBin(message, 14);
                            }
                        }
                        break;

                    //書込みデータ転送要求返信
                    case OPECODE.OPECODE_READ_FPU_DATA_COMFIRMATION_ANS:

                        if (TxOpeCode != OPECODE.OPECODE_WRITE_FPU_DATA_START_REQ)
                        {
                            RxAnsError = ERROR_NRMP.ERR_DATA_TYPE;
                        }
                        else
                        {
                            RxAnsError = (ERROR_NRMP)LittleEndian2byteToBin(message, 12);
                            // The identifier is stored whatever the result, and becomes the one
                            // sent with the next block or run request.
                            FpuWriteDataIdent = LittleEndian2byteToBin(message, 14);
                        }
                        break;

                    //書込みデータ転送完了返信
                    case OPECODE.OPECODE_WRITE_FPU_DATA_COMPLETION_ANS:

                        if (TxOpeCode != OPECODE.OPECODE_WRITE_FPU_DATA_RUN_REQ)
                        {
                            RxAnsError = ERROR_NRMP.ERR_DATA_TYPE;
                        }
                        else
                        {
                            RxAnsError = (ERROR_NRMP)LittleEndian2byteToBin(message, 12);
                            // Stored in the same way after the final run request, whatever the
                            // result code.
                            FpuWriteDataIdent = LittleEndian2byteToBin(message, 14);
                        }
                        break;

                    default:
                        RxAnsError = ERROR_NRMP.ERR_DATA_TYPE;
                        break;
                }
                //回答シーケンス番号比較
                if (intSeqCode != TxSeqCode)
                {
                    // Checked after the opcode branch, so a wrong sequence overrides every other
                    // result, including success.
                    RxAnsError = ERROR_NRMP.ERR_DATA_INTERGRITY;
                }
                //待機中の処理へ通知
                blnAnswered = true;
                // PulseAll under the lock wakes the thread blocked in Wait. blnAnswered covers the
                // case where no thread is waiting yet.
                System.Threading.Monitor.PulseAll(lockObject);
            }
            finally
            {
                //ロック解除
                System.Threading.Monitor.Exit(lockObject);
            }

            return;
        }
        #endregion 受信データを解析し、結果を反映する処理

        #region データの送信
        /// <summary>
        /// LANでデータ送信
        /// </summary>
        /// <param name="sendData">送信データ</param>
        /// <param name="length">送信するデータの長さ</param>
        /// <returns>送信成功 ture 送信失敗 false</returns>
        private bool SendCommand(byte[] sendData, int length)
        {
            try
            {
                // Returns false on a refused write or on any exception. Every caller maps that to
                // ERR_COMMNICATION.
                if (tcpIpClient.WriteMessage(sendData, length) == false)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        #endregion データの送信

        #region タイムアウト判定処理

        /// <summary>
        /// タイムアウト判定監視処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timerSendTimeout_Tick(object sender, EventArgs e)
        {
            return;
        }
        #endregion タイムアウト判定処理

        #region NRMP書込処理
        /// <summary>
        /// NRMPデータの書込処理
        /// </summary>
        /// <param name="OpeCode">命令コード</param>
        /// <param name="Length">送信パラメータ長</param>
        /// <param name="Parameter">送信パラメータ</param>
        /// <returns>結果</returns>
        private bool WriteNrmpData(OPECODE OpeCode, int Length, byte[] Parameter)
        {
            bool rtn = false;

            try
            {
                // Each frame is 12 header bytes plus the parameters. For example, a 2-byte channel
                // request is 14 bytes.
                int intTxLength = Length + 12;
                byte[] TxData = new byte[intTxLength];
                byte[] TxCode = new byte[intTxLength];
                short encode = 0;

                //ヘッダー情報設定
                TxData[0] = 0x4e;
                // Bytes 0–3 are fixed and are never encrypted, because the XOR starts at index 8.
                TxData[1] = 0x52;
                TxData[2] = 0x4d;
                TxData[3] = 0x50;

                //暗号化フラグ設定
                if (m_bencryption == true)
                {
                    // Flag 0 means encrypted and 1 means plain. This matches RxAnalyze, which
                    // decrypts any flag other than 1.
                    encode = 0;
                }
                else
                {
                    encode = 1;
                }
                BinToLittleEndian2byte(TxData, 4, encode);

                //シーケンス番号設定
                TxSeqCode++;
                // Incremented before framing, so the value sent equals the value RxAnalyze later
                // compares. 0xffff is followed by 0.
                if (TxSeqCode > 0xffff)
                {
                    TxSeqCode = 0;
                }
                BinToLittleEndian2byte(TxData, 6, TxSeqCode);

                //命令コード設定
                BinToLittleEndian2byte(TxData, 8, (int)OpeCode);

                //受信時のOpeCode判別の為に使用
                TxOpeCode = OpeCode;
                // Cleared before sending, so a reply that arrives between SendCommand and Wait
                // still counts for this request.
                blnAnswered = false;

                //データ長設定
                BinToLittleEndian2byte(TxData, 10, Length);

                //送信データ設定
                Array.Copy(Parameter, 0, TxData, 12, Length);

                // Uses the same keystream as RxAnalyze, seeded from the plain sequence bytes.
                // Length + 4 covers the opcode, the length field and the parameters, exactly the
                // bytes from index 8 to the end.
                if (encode != 1)
                {
                    TxCode[6] = (byte)(TxData[6] + TxData[7] + 0x59);
                    TxCode[7] = (byte)(TxCode[6] * 71 + 7);

                    for (int i = 0; i < (Length + 4); i++)
                    {
                        TxCode[8 + i] = (byte)(TxCode[7 + i] * 71 + (8 + i));
                        TxData[8 + i] = (byte)(TxData[8 + i] ^ TxCode[8 + i]);
                    }
                }

                // Sends all Length + 12 bytes; a false result becomes ERR_COMMNICATION in the
                // caller.
                if (true == SendCommand(TxData, Length + 12))
                {
                    rtn = true;
                }
                else
                {
                    rtn = false;
                }
            }
            catch
            {
                // Any exception while framing becomes failure; for example, Length larger than
                // Parameter makes Array.Copy throw.
                rtn = false;
            }

            return rtn;
        }
        #endregion NRMP書込処理

        #region NRMP送信処理

        #region ネットワークパスワードを機器へ送信
        /// <summary>
        /// ネットワークパスワードの送信
        /// </summary>
        /// <param name="Channel">機器へのチャンネル</param>
        /// <param name="Password">ネットワークパスワード</param>
        /// <returns>結果</returns>
        public int SendNetworkPassword(int Channel, byte[] Password)
        {
            // Eight bytes: the channel, then six password bytes. Only the first six bytes of
            // Password are sent, and fewer than six make Array.Copy throw outside any catch.
            byte[] byTxData = new byte[8];

            // 送信データ構成
            //Byte[0]:チャンネル（LSB）
            //Byte[1]:チャンネル（MSB）
            //Byte[2〜7]:NETWORK Password(FFを超える文字は無視)
            BinToLittleEndian2byte(byTxData, 0, Channel);
            Array.Copy(Password, 0, byTxData, 2, PASS_LENGTH);

            //データ送信
            if (false == WriteNrmpData(OPECODE.OPECODE_NETWORK_PASSWORD_REQ, byTxData.Length, byTxData))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }

            //回答待ち
            if (false == Wait(m_itimeout))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }
            // Reaching this point means a reply was analysed for this request, and its result is
            // returned unchanged.
            if (RxAnsError != ERROR_NRMP.ERR_NO)
            {
                return (int)RxAnsError;
            }

            return 0;
        }
        #endregion ネットワークパスワードを機器へ送信

        #region 読出し許可パスワードの送信
        /// <summary>
        /// 読出し許可パスワードの送信
        /// </summary>
        /// <param name="Channel">機器へのチャンネル</param>
        /// <param name="Password">読出し許可パスワード</param>
        /// <returns>結果</returns>
        public int SendReadAuthrizationPassword(int Channel, byte[] Password)
        {
            // Same layout as the network password request, sent under the read-authorisation
            // opcode.
            byte[] byTxData = new byte[8];

            // 送信データ構成
            //Byte[0]:チャンネル（LSB）
            //Byte[1]:チャンネル（MSB）
            //Byte[2〜7]:データ認証Password(FFを超える文字は無視)
            BinToLittleEndian2byte(byTxData, 0, Channel);
            Array.Copy(Password, 0, byTxData, 2, PASS_LENGTH);

            //データ送信
            if (false == WriteNrmpData(OPECODE.OPECODE_READ_AUTHORIZATION_PASSWOD_REQ, byTxData.Length, byTxData))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }

            //回答待ち
            if (false == Wait(m_itimeout))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }
            if (RxAnsError != ERROR_NRMP.ERR_NO)
            {
                return (int)RxAnsError;
            }

            return 0;
        }
        #endregion 読出し許可パスワードの送信

        #region 書き込みパスワードの送信
        /// <summary>
        /// 書き込みパスワードの送信
        /// </summary>
        /// <param name="Channel">機器へのチャンネル</param>
        /// <param name="Password">書き込みパスワード</param>
        /// <returns>結果</returns>
        public int SendOverwritePassword(int Channel, byte[] Password)
        {
            // Same layout again, sent under the overwrite-password opcode. K5ConfirmPass uses it
            // for PASS_WRITE.
            byte[] byTxData = new byte[8];

            // 送信データ構成
            //Byte[0]:チャンネル（LSB）
            //Byte[1]:チャンネル（MSB）
            //Byte[2〜7]:OverrideMode Password(FFを超える文字は無視)
            BinToLittleEndian2byte(byTxData, 0, Channel);
            Array.Copy(Password, 0, byTxData, 2, PASS_LENGTH);

            //データ送信
            if (false == WriteNrmpData(OPECODE.OPECODE_OVERRITE_PASSWORD_REQ, byTxData.Length, byTxData))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }

            //回答待ち
            if (false == Wait(m_itimeout))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }
            if (RxAnsError != ERROR_NRMP.ERR_NO)
            {
                return (int)RxAnsError;
            }

            return 0;
        }
        #endregion 書き込みパスワードの送信

        #region 機種共通情報通知
        /// <summary>
        /// 機種共通情報通知処理
        /// </summary>
        /// <param name="Channel">機器へのチャンネル</param>
        /// <returns>結果</returns>
        public int SendEquipmentCommonInfo(int Channel)
        {
            // On success RxAnalyze has left the payload in CommonInfo for K5GetCommonInfo to
            // return.
            byte[] TxRxByte = new byte[2];

            // 送信データ構成
            //Byte[0]:チャンネル（LSB）
            //Byte[1]:チャンネル（MSB）
            BinToLittleEndian2byte(TxRxByte, 0, Channel);

            //データ送信
            if (false == WriteNrmpData(OPECODE.OPECODE_EQUIPMENT_COMMON_INFORMATION_REQ, TxRxByte.Length, TxRxByte))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }

            //回答待ち
            if (false == Wait(m_itimeout))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }
            if (RxAnsError != ERROR_NRMP.ERR_NO)
            {
                return (int)RxAnsError;
            }

            return 0;
        }
        #endregion 機種共通情報通知

        #region 機種依存情報通知
        /// <summary>
        /// 機種依存情報通知処理
        /// </summary>
        /// <param name="Channel">機器へのチャンネル</param>
        /// <returns>結果</returns>
        public int SendEquipmentSpecificInfo(int Channel)
        {
            // On success the payload is in ModelDepInfo.
            byte[] TxRxByte = new byte[2];

            // 送信データ構成
            //Byte[0]:チャンネル（LSB）
            //Byte[1]:チャンネル（MSB）
            BinToLittleEndian2byte(TxRxByte, 0, Channel);

            //データ送信
            if (false == WriteNrmpData(OPECODE.OPECODE_EQUIPMENT_SPECIFIC_INFORMATION_REQ, TxRxByte.Length, TxRxByte))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }

            //回答待ち
            if (false == Wait(m_itimeout))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }
            if (RxAnsError != ERROR_NRMP.ERR_NO)
            {
                return (int)RxAnsError;
            }

            return 0;
        }
        #endregion 機種依存情報通知

        #region データ受付要求送信処理
        /// <summary>
        /// 読込みデータ受付要求送信処理
        /// </summary>
        /// <param name="Type">データ種別</param>
        /// <param name="Channel">機器へのチャンネル</param>
        /// <returns>結果</returns>
        public int SendReadFpuDataPreparation(int Type, int Channel)
        {
            // On success RxAnalyze has filled FpuReadDataIdent, FpuReadDataTotalLength and
            // FpuReadDataCheckSum from the reply.
            byte[] TxRxByte = new byte[4];

            // 送信データ構成
            //Byte[0]:データ種別（LSB）
            //Byte[1]:データ種別（MSB）
            //Byte[2]:チャンネル（LSB）
            //Byte[3]:チャンネル（MSB）
            BinToLittleEndian2byte(TxRxByte, 0, Type);
            BinToLittleEndian2byte(TxRxByte, 2, Channel);

            //データ送信
            if (false == WriteNrmpData(OPECODE.OPECODE_READ_FPU_DATA_PREPARATION_REQ, TxRxByte.Length, TxRxByte))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }

            //回答待ち
            if (false == Wait(m_itimeout))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }
            if (RxAnsError != ERROR_NRMP.ERR_NO)
            {
                return (int)RxAnsError;
            }

            return 0;
        }
        #endregion データ受付要求送信処理

        #region 書込みデータ転送開始要求送信処理
        /// <summary>
        /// 書込みデータ転送開始要求送信処理
        /// </summary>
        /// <param name="Type">書込みデータ種別</param>
        /// <param name="Channel">機器へのチャンネル</param>
        /// <param name="TotalLength">総データ長</param>
        /// <param name="CheckSum">チェックサム</param>
        /// <returns>結果</returns>
        public int SendWriteFpuDataTransferStart(int Type, int Channel, int TotalLength, int CheckSum)
        {
            // The total length takes four bytes and the checksum two. The value from
            // CreateCheckSum already fits in 16 bits.
            byte[] TxRxByte = new byte[10];

            // 送信データ構成
            //Byte[0]:データ種別（LSB）
            //Byte[1]:データ種別（MSB）
            //Byte[2]:チャンネル（LSB）
            //Byte[3]:チャンネル（MSB）
            //Byte[4]:総データ長（LSB）
            //Byte[5]:総データ長
            //Byte[6]:総データ長
            //Byte[7]:総データ長（MSB）
            //Byte[8]:チェックサム（LSB）
            //Byte[9]:チェックサム（MSB）
            BinToLittleEndian2byte(TxRxByte, 0, Type);
            BinToLittleEndian2byte(TxRxByte, 2, Channel);
            BinToLittleEndian4byte(TxRxByte, 4, TotalLength);
            BinToLittleEndian2byte(TxRxByte, 8, CheckSum);

            //データ送信
            if (false == WriteNrmpData(OPECODE.OPECODE_WRITE_FPU_DATA_TRANSFER_START_REQ, TxRxByte.Length, TxRxByte))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }

            //回答待ち
            if (false == Wait(m_itimeout))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }
            if (RxAnsError != ERROR_NRMP.ERR_NO)
            {
                return (int)RxAnsError;
            }

            return 0;
        }
        #endregion 書込みデータ転送開始要求送信処理

        #region 読出しデータ転送開始要求送信処理
        /// <summary>
        /// 読出しデータ転送開始要求送信処理
        /// </summary>
        /// <param name="Ident">付番</param>
        /// <param name="Offset">オフセット</param>
        /// <param name="Length">データ長</param>
        /// <returns>結果</returns>
        public int SendReadFpuDataTransferStart(int Ident, int Offset, int Length)
        {
            // On success the block bytes sit in FpuReadBlockData. K5ReadFpuData copies them before
            // the next request overwrites the buffer.
            byte[] TxRxByte = new byte[8];

            // 送信データ構成
            //Byte[0]:付番（LSB）
            //Byte[1]:付番（MSB）
            //Byte[2]:オフセット（LSB）
            //Byte[3]:オフセット
            //Byte[4]:オフセット
            //Byte[5]:オフセット（MSB）
            //Byte[6]:データ長（LSB）
            //Byte[7]:データ長（MSB）
            BinToLittleEndian2byte(TxRxByte, 0, Ident);
            BinToLittleEndian4byte(TxRxByte, 2, Offset);
            BinToLittleEndian2byte(TxRxByte, 6, Length);

            //データ送信
            if (false == WriteNrmpData(OPECODE.OPECODE_READ_FPU_DATA_REQ, TxRxByte.Length, TxRxByte))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }

            //回答待ち
            if (false == Wait(m_itimeout))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }
            if (RxAnsError != ERROR_NRMP.ERR_NO)
            {
                return (int)RxAnsError;
            }

            return 0;
        }
        #endregion 読出しデータ転送開始要求送信処理

        #region 書込みデータ転送開始要求送信処理
        /// <summary>
        /// 書込みデータ転送開始要求送信処理
        /// </summary>
        /// <param name="Ident">付番</param>
        /// <param name="Offset">オフセット</param>
        /// <param name="Length">データ長</param>
        /// <param name="Data">書込みデータ</param>
        /// <returns>結果</returns>
        public int SendWriteFpuDataStart(int Ident, int Offset, int Length, byte[] Data)
        {
            // The parameter block grows with the data. A full 1460-byte block gives 1468 parameter
            // bytes and a 1480-byte frame, and 1468 still fits the two-byte length field.
            byte[] TxRxByte = new byte[Length + 8];

            // 送信データ構成
            //Byte[0]:付番（LSB）
            //Byte[1]:付番（MSB）
            //Byte[2]:オフセット（LSB）
            //Byte[3]:オフセット
            //Byte[4]:オフセット
            //Byte[5]:オフセット（MSB）
            //Byte[6]:データ長（LSB）
            //Byte[7]:データ長（MSB）
            //Byte[8]:書込みデータ（LSB）
            //・
            //・
            //Byte[Length+7]:書込みデータ
            BinToLittleEndian2byte(TxRxByte, 0, Ident);
            BinToLittleEndian4byte(TxRxByte, 2, Offset);
            BinToLittleEndian2byte(TxRxByte, 6, Length);
            Array.Copy(Data, 0, TxRxByte, 8, Length);

            //データ送信
            if (false == WriteNrmpData(OPECODE.OPECODE_WRITE_FPU_DATA_START_REQ, TxRxByte.Length, TxRxByte))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }

            //回答待ち
            if (false == Wait(m_itimeout))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }
            if (RxAnsError != ERROR_NRMP.ERR_NO)
            {
                return (int)RxAnsError;
            }

            return 0;
        }
        #endregion 書込みデータ転送開始要求送信処理

        #region 機器へデータの書込みの要求
        /// <summary>
        /// 機器へのデータ書込み要求処理
        /// </summary>
        /// <param name="Ident">付番</param>
        /// <param name="TotalLength">総データ長</param>
        /// <param name="CheckSum">チェックサム</param>
        /// <returns>結果</returns>
        public int SendWriteFpuDataRun(int Ident, int TotalLength, int CheckSum)
        {
            // The last step of a write. The device's answer updates FpuWriteDataIdent once more.
            byte[] TxRxByte = new byte[8];

            // 送信データ構成
            //Byte[0]:付番（LSB）
            //Byte[1]:付番（MSB）
            //Byte[2]:総データ長（LSB）
            //Byte[3]:総データ長
            //Byte[4]:総データ長
            //Byte[5]:総データ長（MSB）
            //Byte[6]:チェックサム（LSB）
            //Byte[7]:チェックサム（MSB）
            BinToLittleEndian2byte(TxRxByte, 0, Ident);
            BinToLittleEndian4byte(TxRxByte, 2, TotalLength);
            BinToLittleEndian2byte(TxRxByte, 6, CheckSum);

            //データ送信
            if (false == WriteNrmpData(OPECODE.OPECODE_WRITE_FPU_DATA_RUN_REQ, TxRxByte.Length, TxRxByte))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }

            //回答待ち
            if (false == Wait(m_itimeout))
            {
                return ((int)ERROR_NRMP.ERR_COMMNICATION);
            }
            if (RxAnsError != ERROR_NRMP.ERR_NO)
            {
                return (int)RxAnsError;
            }

            return 0;
        }
        #endregion 機器へデータの書込みの要求

        #endregion NRMP送信処理

        #region  Wait処理
        /// <summary>
        /// Returns true at once if a reply has already arrived, otherwise blocks up to msec for a
        /// pulse; in both cases the flag is consumed. false means timeout. A reply arriving after a
        /// timeout sets the flag, but the next WriteNrmpData clears it before sending.
        /// </summary>
        private bool Wait(int msec)
        {
            lock (lockObject)
            {
                if (blnAnswered || System.Threading.Monitor.Wait(lockObject, msec))
                {
                    blnAnswered = false;
                    return true;
                }
                return false;
            }
        }
        #endregion  Wait処理

        #region バイト配列変換処理

        #region BinToLittleEndian2byte
        /// <summary>
        /// BinToLittleEndian2byte
        /// </summary>
        /// <param name="Data">変換後のデータ</param>
        /// <param name="Index">初期インデックス</param>
        /// <param name="Value">変換前のデータ</param>
        private void BinToLittleEndian2byte(byte[] Data, int Index, int Value)
        {
            // Keeps the low 16 bits, least significant first. 0x12345 writes 0x45 then 0x23, and
            // higher bits are dropped.
            Data[Index] = (byte)(Value & 0x000000ff);
            Data[Index + 1] = (byte)((Value & 0x0000ff00) >> 8);
        }
        #endregion BinToLittleEndian2byte

        #region LittleEndian2byteToBin
        /// <summary>
        /// LittleEndian2byteToBin
        /// </summary>
        /// <param name="Data">変換後のデータ</param>
        /// <param name="Index">初期インデックス</param>
        /// <returns>変換後のデータ</returns>
        private int LittleEndian2byteToBin(byte[] Data, int Index)
        {
            // Bytes 0x34, 0x12 read back as 0x1234. The result always lies between 0 and 65535.
            return (Data[Index + 1] << 8 | Data[Index]);
        }
        #endregion LittleEndian2byteToBin

        #region BinToLittleEndian4byte
        /// <summary>
        /// BinToLittleEndian4byte
        /// </summary>
        /// <param name="Data">変換後のデータ</param>
        /// <param name="Index">初期インデックス</param>
        /// <param name="Value">変換前のデータ</param>
        private void BinToLittleEndian4byte(byte[] Data, int Index, int Value)
        {
            // Writes all four bytes least significant first, so -1 becomes four 0xff bytes.
            Data[Index] = (byte)(Value & 0x000000ff);
            Data[Index + 1] = (byte)((Value & 0x0000ff00) >> 8);
            Data[Index + 2] = (byte)((Value & 0x00ff0000) >> 16);
            Data[Index + 3] = (byte)((Value & 0xff000000) >> 24);
        }
        #endregion BinToLittleEndian4byte

        #region LittleEndian4byteToBin
        /// <summary>
        /// LittleEndian4byteToBin
        /// </summary>
        /// <param name="Data">変換後のデータ</param>
        /// <param name="Index">初期インデックス</param>
        /// <returns>変換後のデータ</returns>
        private int LittleEndian4byteToBin(byte[] Data, int Index)
        {
            // Shifting the top byte by 24 can set the sign bit, so encoded values of 0x80000000 or
            // more come back negative. K5ReadFpuData tests for exactly that.
            return (Data[Index + 3] << 24 | Data[Index + 2] << 16 | Data[Index + 1] << 8 | Data[Index]);
        }
        #endregion LittleEndian4byteToBin

        #endregion バイト配列変換処理

        #region CreateCheckSum
        /// <summary>
        /// FPUデータ、送信側・受信側の両方で計算
        /// </summary>
        /// <param name="fpu_data">FPUデータ</param>
        /// <returns>チェックサム結果</returns>
        private int CreateCheckSum(byte[] fpu_data)
        {
            // NRMP.pdfファイルの filesum()関数
            ushort b = 0;
            // Sums every byte into a 16-bit counter that wraps. {0xFF, 0x02} gives 0x0101, and 300
            // bytes of 0xFF give 76500 − 65536 = 10964.
            for (int i = 0; i < fpu_data.Length; ++i)
            {
                b += fpu_data[i];
            }
            // The mask leaves the value unchanged because b is already 16 bits. An empty array
            // yields 0.
            return (b & 0xffff);
        }
        #endregion CreateCheckSum

    }
}
