/*
 * Reads and writes controller registers by exchanging request and reply frames that start with a
 * 12-byte header followed by either a 9-byte standard body or a 10-byte extended body. The public
 * GetValue, SetValue and SetTrg calls take address text such as "MW10" and turn it into a numeric
 * start address with GetStartAddress. They then pick ReadReg/WriteReg for standard frames, whose
 * word data is byte-swapped, or ReadMReg_Ex/WriteMReg_Ex for extended frames. Each of those builds
 * its frame through GetMemobusCommand or GetMemobusCommand_Ex into per-instance buffers.
 * MemobusUDPMsg or MemobusUDPMsg_Ex then performs one send and one blocking receive and validates
 * the reply with the matching GetCheckRespData function. Open must succeed first, because the
 * message functions refuse to send while m_bConnect is false. Word and long results are mirrored
 * into the m_MWBuff cache, and since frames, headers and buffers are shared fields, overlapping
 * calls on one instance would overwrite each other's data.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;

namespace HMI.Device.Yaskawa.ExMemo
{
    public class YeExMemoBus
    {
        const int DATA_SIZE = 2044;
        /// <summary>
        /// 0x00FFFFFF is 16,777,215 bytes; it sizes the read-receive, write-send and write-receive
        /// buffers, so every instance allocates three arrays of this size, and it is also the byte
        /// limit handed to every ReceiveFrom call.
        /// </summary>
        const int DATA_MAX_SIZE = 0x00FFFFFF;
        /// <summary>
        /// Length of the header that every request begins with; bodies and data are placed after
        /// it.
        /// </summary>
        const int HEADER218_LENGTH = 12;

        /// <summary>
        /// Extended body length, giving extended frames a 22-byte fixed part (READ_LENGTH).
        /// </summary>
        const int EX_MEMOBUS_LENGTH = 10;
        /// <summary>
        /// Standard body length, giving standard frames a 21-byte fixed part.
        /// </summary>
        const int MEMOBUS_LENGTH = 9;

        /// <summary>
        /// 12 + 10 = 22: the whole length of an extended read request, the offset where extended
        /// write data begins, and the reply length expected for an extended write.
        /// </summary>
        const int READ_LENGTH = (HEADER218_LENGTH + EX_MEMOBUS_LENGTH);
        const int READ_RP_LENGTH = 8;
        const int READ_WP_LENGTH = 10;

        /// <summary>
        /// Sub-header byte placed at frame offset 0 of every request; replies are checked for
        /// MEMOBUS_RESP_CODE at the same offset instead.
        /// </summary>
        const int MEMOBUS_COMMAND = 0x11;
        const int DESTINATION_CH_NO = 0x00;
        const int SOURCE_CH_NO = 0x00;
        const int DUMMY = 0x0000;

        /// <summary>
        /// Sub-header a reply must carry at offset 0 or the check functions report
        /// SC_RESP_CHK_ERR_RESP_CODE.
        /// </summary>
        const int MEMOBUS_RESP_CODE = 0x19;
        /// <summary>
        /// Written at body offset 2, which is frame offset 14; the check functions require the
        /// reply to carry the same byte there.
        /// </summary>
        const int MFC = 0x20;

        /// <summary>
        /// Offset 12 + 8 in both frame types: in a request it holds the low byte of the register
        /// count, and in an extended read reply the data begins here.
        /// </summary>
        const int EX_AVA_DATA_INDEX = 20;
        /// <summary>
        /// Offset in a standard read reply where register or bit data begins; ReadReg swaps and
        /// copies from here.
        /// </summary>
        const int AVA_DATA_INDEX = 17;

        #region Event 선언
        /// <summary>
        /// Raised by Open and Close with m_Arg; UserToken carries SocketAsyncOperation.Connect or
        /// Disconnect and AcceptSocket carries the socket or null.
        /// </summary>
        public event System.EventHandler<SocketAsyncEventArgs> Completed;
        #endregion

        #region Member Variable
        /// <summary>
        /// Set by Open only when the socket is ready and cleared by Close; both message functions
        /// return SC_SOCKET_ERR while it is false.
        /// </summary>
        private bool m_bConnect;
        private Socket m_Client;

        /// <summary>
        /// One instance is reused for every Completed call, so a handler that keeps the reference
        /// sees it change on the next open or close.
        /// </summary>
        private SocketAsyncEventArgs m_Arg = new SocketAsyncEventArgs();

        /// <summary>
        /// Target of every SendTo; ReceiveFrom takes it by ref, so after each receive it holds the
        /// sender of the datagram just read, and the next request goes there.
        /// </summary>
        private EndPoint m_remoteEP;
        private EndPoint m_localEP;
        internal string IP;
        internal int PortNo;

        /// <summary>
        /// Its low 8 bits become the service ID at header offset 1; it is incremented only after a
        /// reply passes the check, so a failed exchange reuses the same ID.
        /// </summary>
        private int m_nIDNumber = 0;                   // 패킷 ID
        /// <summary>
        /// Chosen by Open; only TCP selects a stream socket, every other value takes the UDP
        /// branch.
        /// </summary>
        private ProtocolType m_Type = ProtocolType.Udp;     // 소켓 타입: TCP, UDP
        /// <summary>
        /// 2 * 65535 = 131,070 entries indexed by register address; int.MinValue marks an entry
        /// never filled by a successful read or write.
        /// </summary>
        private int[] m_MWBuff = new int[2 * 65535]; //MW캐시
        #endregion

        /// <summary>
        /// Milliseconds used for the socket send and receive timeouts and for the ping in PingTest.
        /// </summary>
        private const int TIME_OUT = 1000;

        #region Memobus Msg Command Define
        /// <summary>
        /// Memobus Service Function Code
        /// </summary>
        [Flags]
        enum MP_SFC
        {
            /// <summary>
            /// Each value is written as the SFC byte at frame offset 15, and the check functions
            /// use the request's byte 15 to choose the expected reply length and to compare against
            /// the reply's byte 15.
            /// </summary>
            RD_MB = 0x01,    // 코일상태 읽기 (internal M코일)
            RD_IB = 0x02,    // ON/OFF입력 읽기  (I접점)
            RD_MW = 0x03,    // 스토리지 레지스터 읽기 (internal M워드)
            RD_IW = 0x04,    // 입력 레지스터의 읽기  (I워드)
            EX_RD_MW = 0x09,    // 스토리지 레지스터 읽기 (internal M워드, 확장)
            EX_RD_IW = 0x0A,    // 입력 레지스터의 읽기  (I워드, 확장)
            EX_WR_MW = 0x0B,    // 스토리지 레지스터의 쓰기 (internal M워드, 확장)  
            WR_MB = 0x0F,    // 코일 상태 쓰기 (internal M코일)
            WR_MW = 0x10,    // 스토리지 레지스터 쓰기 (internal M워드)
        }

        /// <summary>
        /// Memobus 에러 코드
        /// </summary>
        [Flags]
        enum MP_RT
        {
            /// <summary>
            /// SUCCESS is 0 and the error codes run consecutively from 1000; the read and write
            /// wrappers reduce them to 1 or -1.
            /// </summary>
            SUCCESS = 0,
            SC_INIT_FAILED = 1000,
            SC_SOCKET_ERR,
            SC_BIND_ERR,
            SC_CONNECT_ERR,
            SC_SEND_ERR,
            SC_RECV_ERR,
            SC_RESP_CHK_ERR_DATA_LEN,
            SC_RESP_CHK_ERR_RESP_CODE,
            SC_RESP_CHK_ERR_REG_NUM,
            SC_RESP_CHK_ERR_MFC,
            SC_RESP_CHK_ERR_SFC,
            SC_RESP_CHK_ERR_REF_NO,
            SC_RESP_CHK_ERR_NO_OF_DATA
        }

        [Flags]
        enum MP_SOCKET_TYPE
        {
            TCP_PRT,
            UDP_PRT
        }

        [Flags]
        enum MP_DATA_TYPE
        {
            /// <summary>
            /// Declaration order matters: ReadReg and ReadMReg_Ex test "&gt; WORD", so LONG and
            /// FLOAT count as two 16-bit registers per element.
            /// </summary>
            BIT,
            WORD,
            LONG,
            FLOAT
        }
        #endregion

        #region Memobus Msg Packet
        /// <summary>
        /// Shifted left by 4 into body offset 4, so 0x01 is sent as 0x10.
        /// </summary>
        byte m_byCpuNo = 0x01;

        // 218 Transmit frame : 22 bytes
        byte[] m_byRd_SBuff = new byte[READ_LENGTH];

        /// <summary>
        /// Receives read replies; ReadReg also swaps its data bytes in place before copying them
        /// out.
        /// </summary>
        byte[] m_byRd_RBuff = new byte[DATA_MAX_SIZE];

        byte[] m_byWr_SBuff = new byte[DATA_MAX_SIZE];
        /// <summary>
        /// Serves twice: WriteReg and WriteMReg_Ex stage outgoing data bytes here, and the write
        /// reply is then received into it, which is harmless because the command builder has
        /// already copied the data into the send buffer.
        /// </summary>
        byte[] m_byWr_RBuff = new byte[DATA_MAX_SIZE];

        //packet define
        byte[] m_by218Header = new byte[HEADER218_LENGTH];
        /// <summary>
        /// Scratch bodies rebuilt on every call and then copied into the send buffer after the
        /// header.
        /// </summary>
        byte[] m_byMemobusMsg = new byte[MEMOBUS_LENGTH];
        byte[] m_byExMemobusMsg = new byte[EX_MEMOBUS_LENGTH];
        #endregion

        #region Constructors
        /// <summary>
        /// 생성자
        /// </summary>
        public YeExMemoBus()
        {
            // No endpoints exist until Open sets them.
            m_localEP = m_remoteEP = null;
            m_bConnect = false;

            // Marks every cache entry as unread so GetValueReg can tell cached values from missing
            // ones.
            for (int i = 0; i < m_MWBuff.Length; i++)
            {
                m_MWBuff[i] = int.MinValue;
            }
        }
        #endregion

        /// <summary>
        /// 현재 TCP/UDP 소켓의 대기 상태 확인
        /// </summary>
        /// <returns>대기중이면 TRUE</returns>
        public bool IsOpen
        {
            // Reflects m_bConnect only; for UDP this is true after a successful bind, even before
            // any reply has been received.
            get { return this.m_bConnect; }
        }

        /// <summary>
        /// UDP 서버에 연결한다.
        /// </summary>
        /// <param name="_strAddress">IP Adress</param>
        /// <param name="_nPort">PortNo</param>
        /// <returns>연결 상태 반환</returns>
        public bool Open(string _strAddress, int _nPort)
        {
            // Uses UDP, the transport that the message functions are built around.
            return Open(ProtocolType.Udp, _strAddress, _nPort);
        }

        /// <summary>
        /// 프로토콜타입 UDP 서버에 연결한다.
        /// </summary>
        /// <param name="_type">연결 프로토콜 타입</param>
        /// <param name="_strAddress">IP 주소</param>
        /// <param name="_nPort">포트번호</param>
        /// <returns>연결 상태 반환</returns>
        public bool Open(ProtocolType _type, string _strAddress, int _nPort)
        {
            // These are stored before the state checks, so GetString reports the last requested
            // endpoint even when the open is refused.
            m_Type = _type;
            this.IP = _strAddress;
            this.PortNo = _nPort;

            Debug.Print(string.Format("ExMemoBus Open --> {0},{1},{2}", _type, _strAddress, _nPort));

            // A second Open on a live instance returns false without raising Completed; Close must
            // be called first.
            if (m_bConnect || m_Client != null)
            {
                return false;
            }

            // A host that does not answer an ICMP echo within TIME_OUT cannot be opened; this also
            // returns without raising Completed.
            if (!PingTest(_strAddress))
            {
                return false;
            }

            try
            {
                m_bConnect = false;
                if (m_Type == ProtocolType.Tcp)
                {
                    // TCP: Connect throws on failure, and the catch below then closes and discards
                    // the socket.
                    m_Client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    m_Client.Connect(_strAddress, _nPort);
                    m_bConnect = m_Client.Connected;
                    m_remoteEP = m_Client.RemoteEndPoint;
                }
                else
                {
                    // Picks the local address on the same first three octets as the target; if
                    // none is found it returns "" and IPAddress.Parse throws, which the catch
                    // turns into a failed open.
                    string yourIp = GetMyIP(_strAddress);

                    m_Client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    //사용자가 지정한 포트를 열고
                    m_localEP = new IPEndPoint(IPAddress.Parse(yourIp), _nPort);
                    //해당 포트로 통신할 서버의 IP를 지정하고..
                    m_remoteEP = new IPEndPoint(IPAddress.Parse(_strAddress), _nPort);
                    //로컬 포트로 Binding시킨다
                    m_Client.Bind(m_localEP);

                    // UDP has no handshake, so a successful bind counts as connected; reachability
                    // was checked only by PingTest.
                    m_bConnect = true;
                }

                // timeout 설정... 통신 끊겼을때 처리
                m_Client.ReceiveTimeout = TIME_OUT; //millisec
                m_Client.SendTimeout = TIME_OUT; //millisec
                m_Client.ReceiveBufferSize = int.MaxValue;

            }
            catch (Exception ex)
            {
                // Any failure here leaves m_Client null, so the failure branch below returns
                // false.
                m_bConnect = false;
                Debug.Print("ExMemoBus Open --> " + ex.Message);
                if (m_Client != null) m_Client.Close();
                m_Client = null;
            }

            // On success Completed receives Connect with the live socket in AcceptSocket.
            if (m_bConnect)
            {
                if (Completed != null)
                {
                    m_Arg.AcceptSocket = m_Client;
                    m_Arg.UserToken = SocketAsyncOperation.Connect;
                    Completed(this, m_Arg);
                }
                return true;
            }
            else
            {
                // On failure Completed receives Disconnect with a null socket.
                if (Completed != null)
                {
                    m_Arg.AcceptSocket = null;
                    m_Arg.UserToken = SocketAsyncOperation.Disconnect;

                    Completed(this, m_Arg);
                }

                // Returns the socket's own Connected state if one still exists, otherwise false.
                if (m_Client != null)
                {
                    Debug.Print("ExMemoBus Open --> " + m_Client.Connected);
                    return m_Client.Connected;
                }
                else
                {
                    Debug.Print("ExMemoBus Open --> Fail");
                    return false;
                }
            }
        }

        /// <summary>
        /// Can be called on an already closed instance; it still raises Completed with Disconnect.
        /// MemobusUDPMsg_Ex also calls it after any exception.
        /// </summary>
        public void Close()
        {
            if (m_Client != null)
            {
                m_Client.Close();
            }

            m_Client = null;
            this.m_bConnect = false;

            if (Completed != null)
            {
                m_Arg.AcceptSocket = null;
                m_Arg.UserToken = SocketAsyncOperation.Disconnect;

                Completed(this, m_Arg);
            }
        }

        #region Ex.Memobus Read/Write Command Function
        /// <summary>
        /// Ex.Memobus M워드 영역 읽기(확장 명령 사용) 
        /// </summary>
        /// <param name="_dwStartAddr">읽기 시작 주소</param>
        /// <param name="_byCMD">읽기 명령 - 명령 필드 참조</param>
        /// <param name="_dwDataType">강유전 메모리 데이터 타입</param>
        /// <param name="_pWBuf">M워드 타입에 따라 쓰기 버퍼 선언</param>
        /// <returns></returns>
        int ReadMReg_Ex(short _dwStartAddr, MP_SFC _byCMD, MP_DATA_TYPE _dwDataType, Array _pWBuf)
        {
            // This 22 is the request length to send, not a reply length; extended read requests
            // carry no data.
            int dwRespDataLen = READ_LENGTH;
            // Register count equals the element count for WORD and doubles for LONG and FLOAT,
            // e.g. 20 floats ask for 40 registers.
            int dwRegNum = _pWBuf.Length;
            if (_dwDataType > MP_DATA_TYPE.WORD)
            {
                dwRegNum *= 2;
            }
            GetMemobusCommand_Ex(_byCMD, m_byCpuNo, dwRegNum, _dwStartAddr, null, ref m_byRd_SBuff);

            if (MemobusUDPMsg_Ex(dwRespDataLen, m_byRd_SBuff, ref m_byRd_RBuff) == MP_RT.SUCCESS)
            {
                // Copies registers * 2 bytes from reply offset 20 into the caller's array in the
                // order received, without the byte swap ReadReg applies; e.g. 40 registers copy 80
                // bytes, exactly filling 20 floats. Buffer.BlockCopy needs an array of a primitive
                // type.
                Buffer.BlockCopy(m_byRd_RBuff, EX_AVA_DATA_INDEX, _pWBuf, 0, dwRegNum * 2);
                // Returns 1 on success and -1 on any exchange or check error; the caller's array
                // is untouched on failure.
                return 1;
            }
            return -1;
        }

        /// <summary>
        /// Ex.Memobus M맵 바이트 쓰기(확장 명령 사용) 
        /// </summary>
        /// <param name="_dwStartAddr">쓰기 시작 주소</param>
        /// <param name="_byCMD">쓰기 명령 - 명령 필드 참조</param>
        /// <param name="_dwDataType">강유전 메모리 데이터 타입</param>
        /// <param name="_pWBuf">M워드 타입에 따라 버퍼 선언</param>
        /// <returns></returns>
        int WriteMReg_Ex(short _dwStartAddr, MP_SFC _byCMD, MP_DATA_TYPE _dwDataType, Array _pWBuf)
        {
            // Uses its own CPU number rather than m_byCpuNo.
            byte byCpuNo = 0x01;
            int nWriteLength = 0;
            MP_RT enRtn = MP_RT.SUCCESS;
            int dwRegNum = _pWBuf.Length;

            // WORD stages 2 bytes per element; LONG and FLOAT stage 4 bytes per element and count
            // two registers each, e.g. 3 ints stage 12 bytes as 6 registers.
            switch (_dwDataType)
            {
                case MP_DATA_TYPE.WORD:
                    Buffer.BlockCopy(_pWBuf, 0, m_byWr_RBuff, 0, dwRegNum * 2);
                    break;
                case MP_DATA_TYPE.LONG:
                    Buffer.BlockCopy(_pWBuf, 0, m_byWr_RBuff, 0, dwRegNum * 4);
                    dwRegNum *= 2;
                    break;
                case MP_DATA_TYPE.FLOAT:
                    Buffer.BlockCopy(_pWBuf, 0, m_byWr_RBuff, 0, dwRegNum * 4);
                    dwRegNum *= 2;
                    break;
            }

            // The builder copies registers * 2 bytes of the staged data after the 22-byte fixed
            // part, in host byte order.
            GetMemobusCommand_Ex(_byCMD, byCpuNo, dwRegNum, _dwStartAddr, m_byWr_RBuff, ref m_byWr_SBuff);
            // Must equal the length GetMemobusCommand_Ex writes into the header: e.g. 6 registers
            // give 22 + 12 = 34 bytes.
            nWriteLength = READ_LENGTH + dwRegNum * 2;

            enRtn = MemobusUDPMsg_Ex(nWriteLength, m_byWr_SBuff, ref m_byWr_RBuff);
            if (enRtn != MP_RT.SUCCESS)
            {
                return -1;
            }

            return 1;
        }

        /// <summary>
        /// Ex.Memobus UDP callback 함수
        /// </summary>
        /// <param name="_nDataLen">보낼 데이터의 길이</param>
        /// <param name="_bypSBuf">보낼 데이터가 담긴 버퍼</param>
        /// <param name="_bypRBuf">받을 데이터가 담긴 버퍼</param>
        /// <returns></returns>
        MP_RT MemobusUDPMsg_Ex(int _nDataLen, byte[] _bypSBuf, ref byte[] _bypRBuf)
        {
            // Performs one send, one blocking receive and one reply check, in that order; any
            // specific check error is reported as SC_RECV_ERR.
            int nWrite = 0;

            try
            {
                //error
                if (!this.m_bConnect || m_Client == null)
                {
                    // Rejects the call without touching the network until Open has succeeded.
                    return MP_RT.SC_SOCKET_ERR;
                }
                //send
                if ((nWrite = m_Client.SendTo(_bypSBuf, _nDataLen, SocketFlags.None, m_remoteEP)) != _nDataLen)
                {
                    return MP_RT.SC_SEND_ERR;
                }
                //receive
                if ((nWrite = m_Client.ReceiveFrom(_bypRBuf, YeExMemoBus.DATA_MAX_SIZE, SocketFlags.None, ref m_remoteEP)) <= 0)
                {
                    return MP_RT.SC_RECV_ERR;
                }

                //응답check
                if (GetCheckRespData_Ex(nWrite, _bypSBuf, ref _bypRBuf) != MP_RT.SUCCESS)
                {
                    return MP_RT.SC_RECV_ERR;
                }

                // The service ID advances only after a validated reply.
                m_nIDNumber++;
                return MP_RT.SUCCESS;
            }
            catch (Exception ex)
            {
                Debug.Print(ex.Message);
                Close();
                return MP_RT.SC_SOCKET_ERR;
            }
        }

        /// <summary>
        /// Ex.Memobus 명령 구성 함수(확장명령사용)
        /// </summary>
        /// <param name="_byCMD">Memobus 명령</param>
        /// <param name="_byCpuNo">BASE CPU 번호</param>
        /// <param name="_dwRegNum">데이터 길이</param>
        /// <param name="_dwStartAddr">시작 번지</param>
        /// <param name="_bypWBuf">쓰기 버퍼</param>
        /// <param name="_bypCmdBuf">218+Memobus 명령이 담길 송신 버퍼</param>
        void GetMemobusCommand_Ex(MP_SFC _byCMD, byte _byCpuNo, int _dwRegNum, int _dwStartAddr, byte[] _bypWBuf, ref byte[] _bypCmdBuf)
        {
            // shSendLen is the whole frame length; dwData is the body byte count that follows the
            // two count bytes: 8 for reads, 8 + registers * 2 for writes, e.g. 3 registers give 28
            // and 14. For any other SFC both stay 0.
            int shSendLen = 0;
            int dwData = 0;

            switch (_byCMD)
            {
                case MP_SFC.EX_RD_MW:
                case MP_SFC.EX_RD_IW:
                    shSendLen = READ_LENGTH;
                    dwData = 0x08;
                    break;
                case MP_SFC.EX_WR_MW:
                    shSendLen = (READ_LENGTH + _dwRegNum * 2);
                    dwData = (0x08 + _dwRegNum * 2);
                    break;
            }

            // The header is rebuilt on every call; only the service ID and the length change
            // between calls.
            m_by218Header[0] = MEMOBUS_COMMAND;                       // 서브 헤더
            m_by218Header[1] = (byte)m_nIDNumber;                     // Service ID
            m_by218Header[2] = DESTINATION_CH_NO;                     // 상대국 Station 번호
            m_by218Header[3] = DESTINATION_CH_NO;                     // 상대국 채널 번호
            m_by218Header[4] = SOURCE_CH_NO;                          // 자국 Station 번호
            m_by218Header[5] = SOURCE_CH_NO;                          // 자국 채널 번호
            // The frame length is stored low byte first and only its low 16 bits are kept.
            m_by218Header[6] = (byte)(shSendLen & 0x00FF);            // 전문 길이 하위
            m_by218Header[7] = (byte)((shSendLen & 0xFF00) >> 8);     // 전문 길이 상위
            m_by218Header[8] = DUMMY;                                 // 데이타/CHK 와치독 타이머
            m_by218Header[9] = DUMMY;                                 // 데이타/CHK 와치독 타이머
            m_by218Header[10] = DUMMY;                                // 데이타/CHK 선택과 시각
            m_by218Header[11] = DUMMY;                                // 데이타/CHK 선택과 시각

            // Extended bodies store every multi-byte field low byte first: count at 0-1, start
            // address at 6-7 and register count at 8-9.
            m_byExMemobusMsg[0] = (byte)(dwData & 0x00FF);            // Absort (Seg#0) --> 전송명령 char 수 (WORD LOW)
            m_byExMemobusMsg[1] = (byte)((dwData & 0xFF00) >> 8);     // Absort (Seg#0) --> 전송명령 char 수 (WORD HIGH)
            m_byExMemobusMsg[2] = MFC;                                // Absort (MFC) --> 확장00hex 예약영역, (여기에선 0x20)
            m_byExMemobusMsg[3] = (byte)_byCMD;                       // Absort(SFC)  --> SFC코드
            // CPU number in the high nibble: 0x01 becomes 0x10.
            m_byExMemobusMsg[4] = (byte)(_byCpuNo << 4);              // Absort(CPU S.No) --> BaseCPU 번화 설정 한다 (고,보안 사용 안함)
            m_byExMemobusMsg[5] = DUMMY;                              // Absort(DUMMY) -->  SFC코드
            m_byExMemobusMsg[6] = (byte)(_dwStartAddr & 0x00FF);      // Absort(선두번지) --> 선두번지 하위(acii)
            m_byExMemobusMsg[7] = (byte)((_dwStartAddr & 0xFF00) >> 8); // Absort(선두번지) --> 선두번지 상위(acii)
            m_byExMemobusMsg[8] = (byte)(_dwRegNum & 0x00FF);         // Absort(개수) --> 개수 하위(acii)
            m_byExMemobusMsg[9] = (byte)((_dwRegNum & 0xFF00) >> 8);    // Absort(개수) --> 개수 하위(acii)

            // Header at offset 0 and body at offset 12, so the SFC lands at frame offset 15, where
            // the check functions look for it.
            Buffer.BlockCopy(m_by218Header, 0, _bypCmdBuf, 0, HEADER218_LENGTH);
            Buffer.BlockCopy(m_byExMemobusMsg, 0, _bypCmdBuf, HEADER218_LENGTH, EX_MEMOBUS_LENGTH);

            // Data is appended at offset 22 only for EX_WR_MW with a buffer; reads leave the
            // remaining bytes of the send buffer as they were.
            if (_byCMD == MP_SFC.EX_WR_MW)
            {
                if (_bypWBuf != null)
                {
                    Buffer.BlockCopy(_bypWBuf, 0, _bypCmdBuf, READ_LENGTH, _dwRegNum * 2);
                }
            }
        }

        /// <summary>
        /// Ex.Memobus 응답 프레임 CHECK 함수
        /// </summary>
        /// <param name="_shRecLen">수신 데이터 길이</param>
        /// <param name="_bypSBuf">보낸 메시지</param>
        /// <param name="_bypRBuf">받은 메시지</param>
        /// <returns></returns>
        MP_RT GetCheckRespData_Ex(int _shRecLen, byte[] _bypSBuf, ref byte[] _bypRBuf)
        {
            // Expected reply length, chosen below from the request's SFC; it stays 0 for any other
            // SFC.
            int shChkLen = 0;

            // Working copies at least 128 bytes long, so the fixed offsets read below (up to 20)
            // are valid even for a short reply; missing bytes read as 0, e.g. a 5-byte reply fails
            // the sub-header check rather than throwing.
            byte[] bSend = new byte[_shRecLen < 128 ? 128 : _shRecLen];
            byte[] bRecv = new byte[_shRecLen < 128 ? 128 : _shRecLen];
            // Each copy is clamped to the source length, so a reply longer than the send buffer
            // copies only what the send buffer holds.
            Buffer.BlockCopy(_bypSBuf, 0, bSend, 0, _shRecLen > _bypSBuf.Length ? _bypSBuf.Length : _shRecLen);
            Buffer.BlockCopy(_bypRBuf, 0, bRecv, 0, _shRecLen > _bypRBuf.Length ? _bypRBuf.Length : _shRecLen);

            switch (_bypSBuf[15])
            {
                case (int)MP_SFC.EX_RD_MW:     // Read 함수
                case (int)MP_SFC.EX_RD_IW:
                    // 20 plus two bytes per register, using the low byte of the requested register
                    // count at request offset 20: e.g. 16 registers expect 20 + 32 = 52 bytes.
                    shChkLen = EX_AVA_DATA_INDEX + bSend[EX_AVA_DATA_INDEX] * 2;
                    break;
                case (int)MP_SFC.EX_WR_MW:     // Write 함수
                    // A write reply is expected to be 22 bytes, the fixed part without data.
                    shChkLen = READ_LENGTH;
                    break;
            }

            // A length mismatch is examined for an exception reply: byte 12 equal to 0x04 and the
            // SFC echoed with 0x80 added, e.g. 0x09 becomes 0x89. Byte 17 then selects the error.
            if (_shRecLen != shChkLen)
            {
                // A mismatch that does not match this pattern, or carries another code, falls
                // through; the length alone does not fail the check.
                if (bRecv[12] == 0x04 && (bRecv[15] == bSend[15] + 0x80))
                {
                    int recvHdr = bRecv[17];
                    switch (recvHdr)
                    {
                        case 0x01:
                            return MP_RT.SC_RESP_CHK_ERR_SFC;
                        case 0x02:
                            return MP_RT.SC_RESP_CHK_ERR_REF_NO;
                        case 0x03:
                            return MP_RT.SC_RESP_CHK_ERR_NO_OF_DATA;
                    }
                }
            }

            // The remaining checks run for every reply, in this order: sub-header, MFC echo, then
            // SFC echo.
            if (bRecv[0] != MEMOBUS_RESP_CODE)
            {
                return MP_RT.SC_RESP_CHK_ERR_RESP_CODE;
            }

            if (bRecv[14] != MFC)
            {
                return MP_RT.SC_RESP_CHK_ERR_MFC;
            }

            if (bRecv[15] != bSend[15])
            {
                return MP_RT.SC_RESP_CHK_ERR_SFC;
            }

            return MP_RT.SUCCESS;
        }
        #endregion //Memobus Funcions


        #region UDP Memobus Read/Write Functions
        //------------------------------------------------------
        // UDP Memobus Read, Write functions
        //------------------------------------------------------
        /// <summary>
        /// Memobus UDP M맵 바이트 읽기 WORD
        /// </summary>
        /// <param name="_dwStartAddr">시작 번지</param>
        /// <param name="_byCMD">Memobus 명령 필드 참조</param>
        /// <param name="_dwDataType">강유전 메모리 데이터 타입</param>
        /// <param name="_pWBuf">읽기 버퍼</param>
        /// <returns></returns>
        int ReadReg(short _dwStartAddr, MP_SFC _byCMD, MP_DATA_TYPE _dwDataType, Array _pWBuf)
        {
            // The 21-byte standard read request carries no data.
            byte byCpuNo = 0x01;
            int dwRespDataLen = HEADER218_LENGTH + MEMOBUS_LENGTH;
            int dwRegNum = _pWBuf.Length;
            // The count sent is twice the element count for every data type: e.g. 4 words request
            // a count of 8, and 3 bits request a count of 6.
            dwRegNum *= 2;

            GetMemobusCommand(_byCMD, byCpuNo, dwRegNum, _dwStartAddr, null, ref m_byRd_SBuff);

            if (MemobusUDPMsg(dwRespDataLen, m_byRd_SBuff, ref m_byRd_RBuff) == MP_RT.SUCCESS)
            {
                // From here dwRegNum is used as a byte count: WORD keeps 2 * elements, LONG and
                // FLOAT double it to 4 * elements.
                if (_dwDataType > MP_DATA_TYPE.WORD)
                {
                    dwRegNum *= 2;
                }

                if (_dwDataType != MP_DATA_TYPE.BIT)
                {
                    // Swaps each byte pair from offset 17 so big-endian registers become
                    // host-order 16-bit values; e.g. 4 words give dwRegNum 8, and the loop spans
                    // 16 bytes.
                    for (int i = AVA_DATA_INDEX; i < AVA_DATA_INDEX + dwRegNum * 2; i += 2)
                    {
                        SWAP(ref m_byRd_RBuff[i], ref m_byRd_RBuff[i + 1]);
                    }

                    // Copies dwRegNum bytes, exactly filling the caller's array: 4 ushorts take 8
                    // bytes and 4 ints take 16 bytes.
                    Buffer.BlockCopy(m_byRd_RBuff, AVA_DATA_INDEX, _pWBuf, 0, dwRegNum);
                }
                else
                {
                    // Bit replies are unpacked low bit first, one 0 or 1 per element, e.g. reply
                    // byte 0x05 gives 1, 0, 1, 0, ...
                    int idx = 0;
                    ushort[] bitData = new ushort[_pWBuf.Length];
                    for (int i = AVA_DATA_INDEX; i < AVA_DATA_INDEX + dwRegNum; i++)
                    {
                        byte mByte = m_byRd_RBuff[i];

                        for (int j = 0; j < 8; j++)
                        {
                            // Stops once every requested element is filled, so the extra bytes
                            // scanned by the outer loop are ignored.
                            if (bitData.Length <= idx) break;

                            bitData[idx] = (ushort)((mByte & 0x01) == 0x01 ? 1 : 0);
                            mByte >>= 1;
                            idx++;
                        }
                    }
                    // dwRegNum here is 2 * elements bytes, which is exactly the size of a ushort
                    // array of that length.
                    Buffer.BlockCopy(bitData, 0, _pWBuf, 0, dwRegNum);
                }

                return 1;
            }
            return -1;
        }


        /// <summary>
        /// Memobus UDP M맵 바이트 쓰기 WORD
        /// </summary>
        /// <param name="_dwStartAddr">시작 번지</param>
        /// <param name="_byCMD">Memobus 명령 필드 참조</param>
        /// <param name="_dwDataType">강유전 메모리 데이터 타입</param>
        /// <param name="_pWBuf">M 워드 타입에 따라 쓰기 버퍼 선언</param>
        /// <returns></returns>
        int WriteReg(short _dwStartAddr, MP_SFC _byCMD, MP_DATA_TYPE _dwDataType, Array _pWBuf)
        {
            byte byCpuNo = 0x01;
            int nWriteLength = 0;
            MP_RT enRtn = MP_RT.SUCCESS;

            // For BIT data this is the number of bits to write.
            int dwRegNum = _pWBuf.Length;

            if (_dwDataType != MP_DATA_TYPE.BIT)
            {
                // Staging is the same as in WriteMReg_Ex: 2 bytes per WORD and 4 bytes per LONG or
                // FLOAT, with the register count doubled for the latter.
                switch (_dwDataType)
                {
                    case MP_DATA_TYPE.WORD:
                        Buffer.BlockCopy(_pWBuf, 0, m_byWr_RBuff, 0, dwRegNum * 2);
                        break;
                    case MP_DATA_TYPE.LONG:
                        Buffer.BlockCopy(_pWBuf, 0, m_byWr_RBuff, 0, dwRegNum * 4);
                        dwRegNum *= 2;
                        break;
                    case MP_DATA_TYPE.FLOAT:
                        Buffer.BlockCopy(_pWBuf, 0, m_byWr_RBuff, 0, dwRegNum * 4);
                        dwRegNum *= 2;
                        break;
                }

                // GetMemobusCommand swaps the staged words to big-endian as it copies them into
                // the frame.
                GetMemobusCommand(_byCMD, byCpuNo, dwRegNum, _dwStartAddr, m_byWr_RBuff, ref m_byWr_SBuff);
                // Must match shSendLen in GetMemobusCommand for WR_MW, e.g. 2 registers give 21 +
                // 4 = 25 bytes.
                nWriteLength = HEADER218_LENGTH + MEMOBUS_LENGTH + dwRegNum * 2;

                enRtn = MemobusUDPMsg(nWriteLength, m_byWr_SBuff, ref m_byWr_RBuff);
            }
            else
            {
                // Byte count for the bits, rounded up and never less than 1: 10 bits → 1 + 1 = 2
                // bytes, 8 bits → 1 byte, 0 bits → 1 byte.
                nWriteLength = dwRegNum / 8 + ((dwRegNum % 8) > 0 || dwRegNum < 8 ? 1 : 0);
                int idx = 0;
                byte[] bitData = new byte[nWriteLength];
                for (int i = 0; i < nWriteLength; i++)
                {
                    for (int j = 0; j < 8; j++)
                    {
                        if (_pWBuf.Length <= idx) break;

                        // Unboxes each element as ushort, so the caller must pass a ushort[]; only
                        // an element equal to 1 sets its bit.
                        if ((ushort)_pWBuf.GetValue(idx) == 0x01)
                        {
                            // Sets bit j of byte i, e.g. values {1, 0, 1} pack to 0x05.
                            bitData[i] += (byte)Math.Pow(2, j);
                        }
                        idx++;
                    }
                }

                Buffer.BlockCopy(bitData, 0, m_byWr_RBuff, 0, nWriteLength);

                // The bit count, not the byte count, goes in as the register count;
                // GetMemobusCommand computes the byte count from it again.
                GetMemobusCommand(_byCMD, byCpuNo, dwRegNum, _dwStartAddr, m_byWr_RBuff, ref m_byWr_SBuff);
                // The frame is the 21-byte fixed part plus the packed bytes, matching the WR_MB
                // length in GetMemobusCommand.
                nWriteLength = HEADER218_LENGTH + MEMOBUS_LENGTH + nWriteLength;

                enRtn = MemobusUDPMsg(nWriteLength, m_byWr_SBuff, ref m_byWr_RBuff);
            }

            // Collapses every MP_RT error to -1 and success to 1.
            if (enRtn != MP_RT.SUCCESS)
            {
                return -1;
            }

            return 1;
        }


        /// <summary>
        /// UDP Memobus 명령 전송 및 응답 처리 루틴
        /// </summary>
        /// <param name="_nDataLen">송신데이터의 길이</param>
        /// <param name="_bypSBuf">송신버퍼</param>
        /// <param name="_bypRBuf">수신버퍼</param>
        /// <returns></returns>
        MP_RT MemobusUDPMsg(int _nDataLen, byte[] _bypSBuf, ref byte[] _bypRBuf)
        {
            // Same send, receive and check sequence as MemobusUDPMsg_Ex, with a specific check
            // failure likewise reported as SC_RECV_ERR.
            int nWrite = 0;

            try
            {
                //error
                if (!this.m_bConnect || m_Client == null)
                {
                    return (MP_RT.SC_SOCKET_ERR);
                }

                //send
                if ((nWrite = m_Client.SendTo(_bypSBuf, _nDataLen, SocketFlags.None, m_remoteEP)) != _nDataLen)
                {
                    return (MP_RT.SC_SEND_ERR);
                }

                //receive
                if ((nWrite = m_Client.ReceiveFrom(_bypRBuf, DATA_MAX_SIZE, SocketFlags.None, ref m_remoteEP)) <= 0)
                {
                    return (MP_RT.SC_RECV_ERR);
                }

                //응답check
                if (GetCheckRespData(nWrite, _bypSBuf, ref _bypRBuf) != MP_RT.SUCCESS)
                {
                    return (MP_RT.SC_RECV_ERR);
                }

                // The service ID advances only after a validated reply.
                m_nIDNumber++;
                return (MP_RT.SUCCESS);
            }
            catch (Exception ex)
            {
                Debug.Print(ex.Message);
                return MP_RT.SC_SOCKET_ERR;
            }
        }


        /// <summary>
        /// Memobus 명령 구성 함수
        /// </summary>
        /// <param name="_byCMD">Memobus 명령</param>
        /// <param name="_byCpuNo">BASE CPU 번호</param>
        /// <param name="_dwRegNum">데이터 길이</param>
        /// <param name="_dwStartAddr">시작 번지</param>
        /// <param name="_bypWBuf">쓰기 버퍼</param>
        /// <param name="_bypCmdBuf">218+Memobus 명령이 담길 송신 버퍼</param>
        void GetMemobusCommand(MP_SFC _byCMD, byte _byCpuNo, int _dwRegNum, int _dwStartAddr, byte[] _bypWBuf, ref byte[] _bypCmdBuf)
        {
            // shSendLen is the whole frame length and dwData the body count after the two count
            // bytes: reads use 21 and 7, and any SFC outside the switch leaves both 0.
            int shSendLen = 0;
            int dwData = 0;
            switch (_byCMD)
            {
                case MP_SFC.RD_MB:
                case MP_SFC.RD_IB:
                case MP_SFC.RD_MW:
                case MP_SFC.RD_IW:
                    shSendLen = (HEADER218_LENGTH + MEMOBUS_LENGTH);
                    dwData = 0x07;
                    break;
                case MP_SFC.WR_MB:
                    // Bits rounded up to whole bytes with a minimum of one, e.g. 10 bits → 2
                    // bytes, a 23-byte frame and a count of 9.
                    int numBitToByte = _dwRegNum / 8 + ((_dwRegNum % 8) > 0 || _dwRegNum < 8 ? 1 : 0);
                    shSendLen = (HEADER218_LENGTH + MEMOBUS_LENGTH + numBitToByte);
                    dwData = (7 + numBitToByte);
                    break;
                case MP_SFC.WR_MW:
                    // Two bytes per register, e.g. 2 registers give a 25-byte frame and a count of
                    // 11.
                    shSendLen = (HEADER218_LENGTH + MEMOBUS_LENGTH + _dwRegNum * 2);
                    dwData = (7 + _dwRegNum * 2);
                    break;
            }
            m_by218Header[0] = MEMOBUS_COMMAND;                      // 서브 헤더
            m_by218Header[1] = (byte)m_nIDNumber;                    // Service ID
            m_by218Header[2] = DESTINATION_CH_NO;                     // 대상 국번
            m_by218Header[3] = DESTINATION_CH_NO;                     // 대상 채널번호
            m_by218Header[4] = SOURCE_CH_NO;                          // 발신 국번
            m_by218Header[5] = SOURCE_CH_NO;                          // 발신 채널번호
            m_by218Header[6] = (byte)(shSendLen & 0x00FF);            // 전문 길이 하위
            m_by218Header[7] = (byte)((shSendLen & 0xFF00) >> 8);        // 전문 길이 상위
            m_by218Header[8] = DUMMY;                                 // 데이터/CHK 감시용 타이머
            m_by218Header[9] = DUMMY;                                 // 데이터/CHK 감시용 타이머
            m_by218Header[10] = DUMMY;                                // 선지/버스정지 선택과 RESERVED
            m_by218Header[11] = DUMMY;                                // 선지/버스정지 선택과 RESERVED

            // The count bytes are stored low byte first, like the header length.
            m_byMemobusMsg[0] = (byte)(dwData & 0x00FF);              // Absort (Seg#0) --> 전송명령 char 수 (WORD LOW)
            m_byMemobusMsg[1] = (byte)((dwData & 0xFF00) >> 8);           // Absort (Seg#0) --> 전송명령 char 수 (WORD HIGH)
            m_byMemobusMsg[2] = MFC;                                   // Absort(MFC)  --> 항상 0x20
            m_byMemobusMsg[3] = (byte)_byCMD;                            // Absort(SFC)  --> SFC코드
            m_byMemobusMsg[4] = (byte)(_byCpuNo << 4);                        // Absort(CPU S.No) --> BaseCPU 번화 설정 한다 (고,보안 사용 안함)
            // Unlike extended frames, the start address and register count are stored high byte
            // first: address 0x0102 puts 0x01 at offset 5 and 0x02 at offset 6.
            m_byMemobusMsg[6] = (byte)(_dwStartAddr & 0x00FF);            // Absort(선두번지) --> 선두번지 하위(acii)
            m_byMemobusMsg[5] = (byte)((_dwStartAddr & 0xFF00) >> 8);        // Absort(선두번지) --> 선두번지 상위(acii)
            m_byMemobusMsg[8] = (byte)(_dwRegNum & 0x00FF);           // Absort(개수) --> 개수 하위(acii)
            m_byMemobusMsg[7] = (byte)((_dwRegNum & 0xFF00) >> 8);         // Absort(개수) --> 개수 하위(acii)


            // Header at 0 and body at 12 keep the SFC at frame offset 15, as the check functions
            // expect.
            Buffer.BlockCopy(m_by218Header, 0, _bypCmdBuf, 0, HEADER218_LENGTH);
            Buffer.BlockCopy(m_byMemobusMsg, 0, _bypCmdBuf, HEADER218_LENGTH, MEMOBUS_LENGTH);

            if (_bypWBuf != null)
            {
                // Write data follows the 21-byte fixed part; registers * 2 bytes are copied, which
                // for WR_MB is more than the packed byte count, but only shSendLen bytes are sent.
                Buffer.BlockCopy(_bypWBuf, 0, _bypCmdBuf, HEADER218_LENGTH + MEMOBUS_LENGTH, _dwRegNum * 2);
                if (_byCMD != MP_SFC.WR_MB)
                {
                    // Word data is swapped pair by pair up to the frame length, so the host ushort
                    // 0x1234 stored as 34 12 goes out as 12 34; packed bit bytes are sent
                    // unswapped.
                    for (int i = HEADER218_LENGTH + MEMOBUS_LENGTH; i < shSendLen; i += 2)
                    {
                        SWAP(ref _bypCmdBuf[i], ref _bypCmdBuf[i + 1]);
                    }
                }
            }
        }


        /// <summary>
        /// 명령 응답 수신 판정 함수
        /// </summary>
        /// <param name="_shRecLen">수신 데이터 길이</param>
        /// <param name="_bypSBuf">보낸 메시지</param>
        /// <param name="_bypRBuf">받은 메시지</param>
        /// <returns></returns>
        MP_RT GetCheckRespData(int _shRecLen, byte[] _bypSBuf, ref byte[] _bypRBuf)
        {
            int shChkLen = 0;

            // Working copies at least 128 bytes long with zero padding, as in GetCheckRespData_Ex,
            // so fixed offsets are always readable.
            byte[] bSend = new byte[_shRecLen < 128 ? 128 : _shRecLen];
            byte[] bRecv = new byte[_shRecLen < 128 ? 128 : _shRecLen];
            Buffer.BlockCopy(_bypSBuf, 0, bSend, 0, _shRecLen > _bypSBuf.Length ? _bypSBuf.Length : _shRecLen);
            Buffer.BlockCopy(_bypRBuf, 0, bRecv, 0, _shRecLen > _bypRBuf.Length ? _bypRBuf.Length : _shRecLen);

            switch (_bypSBuf[15])
            {
                case (int)MP_SFC.RD_MB:     // Read 함수
                case (int)MP_SFC.RD_IB:
                case (int)MP_SFC.RD_MW:
                case (int)MP_SFC.RD_IW:
                    // 20 plus two bytes per register minus one, using the low count byte at
                    // request offset 20: e.g. a count of 8 expects 35 bytes.
                    shChkLen = EX_AVA_DATA_INDEX + bSend[EX_AVA_DATA_INDEX] * 2;
                    shChkLen--;
                    break;

                case (int)MP_SFC.WR_MB:     // Write 함수
                case (int)MP_SFC.WR_MW:
                    // Standard write replies are expected to be 21 bytes.
                    shChkLen = READ_LENGTH;
                    shChkLen--;
                    break;
            }

            // Exception replies are detected exactly as in GetCheckRespData_Ex, with the code also
            // printed to the debug output.
            if (_shRecLen != shChkLen)
            {
                if (bRecv[12] == 0x04 && (bRecv[15] == bSend[15] + 0x80))
                {
                    int recvHdr = bRecv[17];
                    switch (recvHdr)
                    {
                        case 0x01:
                            Debug.Print("0x01: SFC 이상");
                            return MP_RT.SC_RESP_CHK_ERR_SFC;
                        case 0x02:
                            Debug.Print("0x02: Response 번호 이상");
                            return MP_RT.SC_RESP_CHK_ERR_REF_NO;
                        case 0x03:
                            Debug.Print("0x03: 데이터수 이상");
                            return MP_RT.SC_RESP_CHK_ERR_NO_OF_DATA;
                    }
                }
            }

            // The header checks run for every reply, whatever its length, in the same order as the
            // extended check.
            if (bRecv[0] != MEMOBUS_RESP_CODE)
            {
                return MP_RT.SC_RESP_CHK_ERR_RESP_CODE;
            }


            if (bRecv[14] != MFC)
            {
                return MP_RT.SC_RESP_CHK_ERR_MFC;
            }

            if (bRecv[15] != bSend[15])
            {
                return MP_RT.SC_RESP_CHK_ERR_SFC;
            }

            return MP_RT.SUCCESS;
        }

        #endregion //UDP Memobus Functions

        /// <summary>
        /// Sends a fixed 21-byte standard frame with SFC 0x08 and waits for one reply; returns -1
        /// without a socket, 0 on a send, receive or check failure, and 1 otherwise. It allocates
        /// two 16,777,215-byte arrays per call.
        /// </summary>
        internal int LoopBackTest()
        {
            if (m_Client == null) return -1;

            byte[] _header = new byte[HEADER218_LENGTH];
            byte[] _body = new byte[10];
            byte[] _send = new byte[DATA_MAX_SIZE];
            byte[] _recv = new byte[DATA_MAX_SIZE];

            int shSendLen = 0;
            int regNum = 0;

            // The fixed length covers header and standard body; the 10-byte body array contributes
            // only its first 9 bytes.
            shSendLen = HEADER218_LENGTH + MEMOBUS_LENGTH;
            regNum = 7;

            _header[0] = MEMOBUS_COMMAND;                      // 서브 헤더
            _header[1] = (byte)m_nIDNumber;                    // Service ID
            _header[2] = DESTINATION_CH_NO;                     // 상대국 Station 번호
            _header[3] = DESTINATION_CH_NO;                     // 상대국 채널 번호
            _header[4] = SOURCE_CH_NO;                          // 자국 Station 번호
            _header[5] = SOURCE_CH_NO;                          // 자국 채널 번호
            _header[6] = (byte)(shSendLen & 0x00FF);            // 전문 길이 하위
            _header[7] = (byte)((shSendLen & 0xFF00) >> 8);        // 전문 길이 상위
            _header[8] = DUMMY;                                 // 데이터/CHK 와치독 타이머
            _header[9] = DUMMY;                                 // 데이터/CHK 와치독 타이머
            _header[10] = DUMMY;                                // 데이터/CHK 선택과 시각
            _header[11] = DUMMY;                                // 데이터/CHK 선택과 시각

            // The count field is 7, the standard body count for a request without data.
            _body[0] = (byte)(regNum & 0x00FF);              // Absort (Seg#0) --> 전송명령 char 수 (WORD LOW)
            _body[1] = (byte)((regNum & 0xFF00) >> 8);           // Absort (Seg#0) --> 전송명령 char 수 (WORD HIGH)
            _body[2] = MFC;                                   // Absort(MFC)  --> 항상 0x20
            _body[3] = 0x08;                            // Absort(SFC)  --> SFC코드
            _body[4] = 0x10;                        // Absort(CPU S.No) --> BaseCPU 번화 설정 한다 (고,보안 사용 안함)
            _body[5] = 0xfe;
            _body[6] = 0xfe;
            _body[7] = 0x0f;
            _body[8] = 0x0f;

            Buffer.BlockCopy(_header, 0, _send, 0, HEADER218_LENGTH);
            Buffer.BlockCopy(_body, 0, _send, HEADER218_LENGTH, MEMOBUS_LENGTH);

            int nRead = 0;
            // The send is outside the try, so a send exception propagates to the caller instead of
            // returning 0.
            if (m_Client.SendTo(_send, shSendLen, SocketFlags.None, m_remoteEP) != shSendLen)
            {
                return 0;
            }

            //receive
            try
            {
                nRead = m_Client.ReceiveFrom(_recv, DATA_MAX_SIZE, SocketFlags.None, ref m_remoteEP);
            }
            catch (SocketException ex)
            {
                Debug.Print("LoopBackTest --> " + ex.Message);
            }
            if (nRead <= 0)
            {
                return 0;
            }

            // Unlike the message functions, the ID advances after any received reply, before the
            // checks.
            m_nIDNumber++;

            if (_recv[12] == 0x04 && (_recv[15] == _recv[15] + 0x80))
            {
                int recvHdr = _recv[17];
                switch (recvHdr)
                {
                    case 0x01:
                        return 0;
                    case 0x02:
                        return 0;
                    case 0x03:
                        return 0;
                }
            }
            //응답check
            if (_recv[0] != MEMOBUS_RESP_CODE)
            {
                return 0;
            }

            if (_recv[14] != MFC)
            {
                return 0;
            }

            if (_recv[15] != _send[15])
            {
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// PC에 연결된 IP address 중 지정된 IP와 subnet이 같은 IP address를 얻는다.
        /// </summary>
        /// <param name="_ipAddress"></param>
        /// <returns></returns>
        internal string GetMyIP(string _ipAddress)
        {
            // The local host addresses are looked up before the input check, so that lookup runs
            // even for an empty argument.
            IPAddress[] addrs = Dns.GetHostAddresses(Dns.GetHostName());

            // Null or empty input returns "", which makes IPAddress.Parse throw inside Open.
            if (_ipAddress == null || _ipAddress == "")
            {
                return "";
            }

            // The prefix keeps everything up to and including the last dot, so an address a.b.c.d
            // gives "a.b.c.".
            var index = _ipAddress.LastIndexOf('.');
            var hostRange = _ipAddress.Substring(0, index + 1);
            foreach (IPAddress addr in addrs)
            {
                // Matches any local address whose text contains the prefix; the first match in
                // lookup order is returned, and "" if none matches.
                index = addr.ToString().IndexOf(hostRange);
                if (index > -1)
                {
                    Debug.Print("This IP: " + addr.ToString());
                    return addr.ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// Returns true only when one echo reply arrives within TIME_OUT with status Success.
        /// </summary>
        private bool PingTest(string _ipAddress)
        {
            System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();

            System.Net.NetworkInformation.PingOptions options = new System.Net.NetworkInformation.PingOptions();
            // DontFragment is set and the payload is four ASCII bytes; any exception from Send,
            // such as an unresolvable name, yields false.
            options.DontFragment = true;

            string data = "Test";
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);

            try
            {
                System.Net.NetworkInformation.PingReply reply = pingSender.Send(_ipAddress, TIME_OUT, buffer, options);
                Debug.Print(string.Format("PingTest-->{0}[{1}]", _ipAddress, reply.Status));

                return (reply.Status == System.Net.NetworkInformation.IPStatus.Success);
            }
            catch (Exception ex)
            {
                Debug.Print(ex.Message);
            }
            return false;
        }

        #region Private Utility Function
        /// <summary>
        /// 변수 2개의 값을 교체하는 함수
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="_lhs">대상 1</param>
        /// <param name="_rhs">대상 2</param>        
        void SWAP<T>(ref T _lhs, ref T _rhs)
        {
            // ReadReg and GetMemobusCommand use this on adjacent bytes to reverse the byte order
            // of 16-bit registers.
            T _Temp = _lhs;
            _lhs = _rhs;
            _rhs = _Temp;
        }


        /// <summary>
        /// bypass 통과 여부 판단 함수
        /// </summary>
        /// <param name="_data">통과할 변수</param>
        /// <param name="_loc">통과할 비트위치</param>
        /// <returns></returns>
        bool CHK_BIT(double _data, int _loc)
        {
            // Truncates _data to int and tests bit _loc: data 10 (binary 1010) at bit 1 gives
            // true, at bit 0 false.
            int lo = (1 << _loc);
            return ((int)_data & lo) == lo;
        }

        /// <summary>
        /// 32비트 형태로 되어 있는 데이터의 상위 바이트를 얻는다.
        /// </summary>
        /// <param name="_value">대상 32 비트 데이터 </param>
        /// <returns>상위 바이트 값 </returns>
        int HI_WORD(long _value)
        {
            // Arithmetic shift keeps the sign, so -1 gives -1 and 70000 gives 1.
            return (int)(_value >> 16);
        }

        /// <summary>
        /// 32비트 형태로 되어 있는 데이터의 하위 바이트를 얻는다.
        /// </summary>
        /// <param name="_value">대상 32 비트 데이터</param>
        /// <returns>하위 바이트 값</returns>
        int LO_WORD(long _value)
        {
            // Always 0..65535, e.g. -1 gives 65535 and 70000 gives 4464.
            return (int)_value & 0xFFFF;
        }

        /// <summary>
        /// 2개의 변수를 조합해서 32  비트 데이터를 만든다.
        /// </summary>
        /// <param name="_a">첫 번째 변수 </param>
        /// <param name="_b">두 번째 변수 </param>
        /// <returns>바이트 배열을 모은 32  비트 데이터 </returns>
        long MAKE_DWORD(int _a, int _b)
        {
            // Inverse of HI_WORD/LO_WORD for the values they produce: (1, 4464) gives 70000 and
            // (-1, 65535) gives -1.
            return (_a << 16 | _b);
        }
        #endregion

        /// <summary>
        /// Reports the endpoint stored by the last Open call.
        /// </summary>
        public string GetString()
        {
            return "IP=" + this.IP + ",PortNo=" + this.PortNo;
        }

        /// <summary>
        /// Returns 0 for text of two characters or fewer, and -1 only when a non-bit address fails
        /// to parse; callers treat a negative result as invalid.
        /// </summary>
        private short GetStartAddress(string _address)
        {
            short _second = 0;
            short _first = 0;
            if (_address.Length > 2)
            {
                switch (_address.Substring(0, 2).ToUpper())
                {
                    // Bit addresses end in one hex digit for the bit and have a decimal word
                    // number before it: "MB00012A" gives 12 * 16 + 10 = 202.
                    case "MB":
                    case "IB":
                        {
                            // A failed parse here leaves 0 rather than returning -1; a product
                            // beyond short wraps negative, e.g. word 2048 gives -32768, and is
                            // then rejected by callers.
                            short.TryParse(_address.Substring(2, _address.Length - 3), out _first);
                            short.TryParse(_address.Substring(_address.Length - 1, 1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out _second);
                            _first = (short)(_first * 16 + _second);
                            break;
                        }
                    default:
                        // Word addresses take everything after the two letters as decimal, e.g.
                        // "MW10" gives 10; a value outside short range returns -1.
                        if (!short.TryParse(_address.Substring(2, _address.Length - 2), out _first))
                        {
                            return -1;
                        }
                        break;
                }
            }
            return _first;
        }

        /// <summary>
        /// HOST Read
        /// </summary>
        /// <param name="_address"></param>
        /// <param name="_values"></param>
        /// <returns></returns>
        private int GetValueReg(string _address, ref string[] _values)
        {
            // Answers from the m_MWBuff cache only, without network traffic; returns 1 for MB, MW
            // and ML and -1 for any other prefix.
            int retVal = -1;
            int cnt = 0;
            short n = 0;
            short addr = 0;
            // Upper-cases the text and removes "@" characters before the prefix is read.
            _address = _address.ToUpper();
            cnt = _values.Length;
            _address = _address.Replace("@", "");
            switch (_address.Substring(0, 2))
            {
                case "MB":
                    // The word number and bit are parsed as in GetStartAddress but kept separate;
                    // the word indexes the cache directly.
                    short.TryParse(_address.Substring(2, _address.Length - 3), out addr);
                    short.TryParse(_address.Substring(_address.Length - 1, 1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out n);
                    // An uncached word is reported as the text of int.MinValue instead of a bit.
                    if (m_MWBuff[addr] == int.MinValue)
                    {
                        _values[0] = m_MWBuff[addr].ToString();
                    }
                    else
                    {
                        _values[0] = CHK_BIT(m_MWBuff[addr], n) ? "1" : "0";
                    }
                    retVal = 1;
                    break;
                case "MW":
                    short.TryParse(_address.Substring(2, _address.Length - 2), out addr);
                    // Fills one string per cached word starting at addr; an uncached entry yields
                    // the text of int.MinValue.
                    for (int ix = 0; ix < cnt; ix++)
                    {
                        _values[ix] = m_MWBuff[addr + ix].ToString();
                    }
                    retVal = 1;
                    break;
                case "ML":
                    short.TryParse(_address.Substring(2, _address.Length - 2), out addr);
                    for (int ix = 0; ix < cnt; ix++)
                    {
                        // Each long takes two cache entries, the low word at the even offset and
                        // the high word after it; if either half is uncached the result is the
                        // text of int.MinValue.
                        if (m_MWBuff[addr + ix * 2 + 1] == int.MinValue || m_MWBuff[addr + ix * 2] == int.MinValue)
                        {
                            _values[ix] = int.MinValue.ToString();
                        }
                        else
                        {
                            _values[ix] = MAKE_DWORD(m_MWBuff[addr + ix * 2 + 1], m_MWBuff[addr + ix * 2]).ToString();
                        }
                    }
                    retVal = 1;
                    break;
                default:
                    break;
            }
            return retVal;
        }


        /// <summary>
        /// Mirrors values into m_MWBuff after a successful read or write; arrays that are neither
        /// int[] nor ushort[], such as float[], leave the cache unchanged.
        /// </summary>
        private void SetValueReg<T>(short _dwStartAddr, params T[] _values)
        {
            int Count = _values.Length;
            if (_values is int[])
            {
                for (int i = 0; i < Count; i++)
                {
                    // Each int uses two entries, skipped when the pair would run past the cache:
                    // 70000 at address 4 stores 4464 at 4 and 1 at 5.
                    if (_dwStartAddr + i * 2 + 1 < m_MWBuff.Length)
                    {
                        long islong = Convert.ToInt32(_values[i]);
                        m_MWBuff[_dwStartAddr + i * 2] = LO_WORD(islong);
                        m_MWBuff[_dwStartAddr + i * 2 + 1] = HI_WORD(islong);
                    }
                }
            }

            if (_values is ushort[])
            {
                for (int i = 0; i < Count; i++)
                {
                    if (_dwStartAddr < m_MWBuff.Length)
                    {
                        m_MWBuff[_dwStartAddr] = Convert.ToInt32(_values[i]);
                    }
                }
            }
        }


        /// <summary>
        /// Read
        /// </summary>
        /// <param name="_address"> ex) MW10 </param>
        /// <param name="_values"> Read할 갯수만큼의 array </param>
        /// <returns></returns>
        public int GetValue(string _address, ref string[] _values)
        {
            // Returns -1 and leaves _values untouched if the instance is not open or the address
            // is invalid; otherwise _values is replaced by a new array with one string per
            // requested element.
            int retVal = -1;

            _address = _address.ToUpper();

            // "%" is removed only here; SetValue and SetTrg pass the text on as given.
            _address = _address.Replace("%", "");
            short addr = GetStartAddress(_address);

            if (IsOpen && addr >= 0)
            {
                ushort[] usData;
                int[] data;

                // The first two letters choose the memory area and command; the length of _values
                // is the element count.
                switch (_address.Substring(0, 2).ToUpper())
                {
                    case "MB":
                        usData = new ushort[_values.Length];
                        retVal = this.ReadReg(addr, MP_SFC.RD_MB, MP_DATA_TYPE.BIT, usData);
                        // Bit reads replace _values even when the read failed, leaving the default
                        // zeros.
                        _values = Array.ConvertAll(usData, val => val.ToString());
                        break;

                    case "MW":
                        usData = new ushort[_values.Length];
                        // Fewer than 16 words use a standard read and 16 or more an extended read:
                        // 15 words → RD_MW, 16 → EX_RD_MW.
                        if (usData.Length < 16)
                        {
                            retVal = this.ReadReg(addr, MP_SFC.RD_MW, MP_DATA_TYPE.WORD, usData);
                        }
                        else
                        {
                            retVal = this.ReadMReg_Ex(addr, MP_SFC.EX_RD_MW, MP_DATA_TYPE.WORD, usData);
                        }

                        // The cache and _values change only after a successful word read.
                        if (retVal > 0)
                        {
                            _values = Array.ConvertAll(usData, val => val.ToString());
                            SetValueReg(addr, usData);
                        }

                        break;

                    case "ML":
                        data = new int[_values.Length];
                        // Long reads switch between standard and extended at the same 16-element
                        // limit.
                        if (data.Length < 16)
                        {
                            retVal = this.ReadReg(addr, MP_SFC.RD_MW, MP_DATA_TYPE.LONG, data);
                        }
                        else
                        {
                            retVal = this.ReadMReg_Ex(addr, MP_SFC.EX_RD_MW, MP_DATA_TYPE.LONG, data);
                        }

                        if (retVal > 0)
                        {
                            _values = Array.ConvertAll(data, val => val.ToString());
                            SetValueReg(addr, data);
                        }
                        break;

                    case "MF":
                        float[] fData = new float[_values.Length];

                        // Float and input-word reads always use extended commands, whatever the
                        // count.
                        retVal = this.ReadMReg_Ex(addr, MP_SFC.EX_RD_MW, MP_DATA_TYPE.FLOAT, fData);

                        // "f" formats with two decimals in the current culture, e.g. 1.5 becomes
                        // "1.50"; the array is replaced even after a failed read.
                        _values = Array.ConvertAll(fData, val => val.ToString("f"));
                        break;

                    case "IB":
                        usData = new ushort[_values.Length];

                        retVal = this.ReadReg(addr, MP_SFC.RD_IB, MP_DATA_TYPE.BIT, usData);
                        _values = Array.ConvertAll(usData, val => val.ToString());
                        break;

                    case "IW":
                        usData = new ushort[_values.Length];

                        retVal = this.ReadMReg_Ex(addr, MP_SFC.EX_RD_IW, MP_DATA_TYPE.WORD, usData);
                        _values = Array.ConvertAll(usData, val => val.ToString());
                        break;

                    case "IL":
                        uint[] uData = new uint[_values.Length];

                        retVal = this.ReadMReg_Ex(addr, MP_SFC.EX_RD_IW, MP_DATA_TYPE.LONG, uData);
                        _values = Array.ConvertAll(uData, val => val.ToString());
                        break;

                    case "IF":
                        fData = new float[_values.Length];

                        retVal = this.ReadMReg_Ex(addr, MP_SFC.EX_RD_IW, MP_DATA_TYPE.FLOAT, fData);

                        _values = Array.ConvertAll(fData, val => val.ToString("f"));
                        break;
                    // An unsupported prefix returns -1 at once.
                    default:
                        Debug.Print(_address + " Memory type is not supported!!");
                        Array.ForEach(_values, val => val = "0");
                        return -1;
                }

                // Success also requires a non-empty array, so a zero-length request returns -1.
                retVal = retVal > 0 && _values.Length > 0 ? 1 : -1;
            }

            return retVal;
        }

        /// <summary>
        /// Requires an open instance, at least one value and a non-negative address; otherwise -1
        /// is returned without any traffic.
        /// </summary>
        public int SetValue(string _address, params string[] _values)
        {
            int retVal = -1;

            int tmpInt = 0;
            ushort tmpShort = 0;
            float tmpfloat = 0;

            _address = _address.ToUpper();
            short addr = GetStartAddress(_address);

            if (IsOpen && _values.Length > 0 && addr >= 0)
            {
                switch (_address.Substring(0, 2))
                {
                    case "MB":
                        // Any text other than exactly "0" writes 1, including "" and "false".
                        ushort[] ch = Array.ConvertAll(_values, val => val != "0" ? (ushort)1 : (ushort)0);
                        retVal = this.WriteReg(addr, MP_SFC.WR_MB, MP_DATA_TYPE.BIT, ch);
                        break;

                    case "MW":
                        // Text that is not a valid ushort writes 0, e.g. "-1" or "70000".
                        ushort[] wData = Array.ConvertAll(_values, val => ushort.TryParse(val, out tmpShort) ? tmpShort : (ushort)0);
                        // Word, long and float writes always use the extended command, whatever
                        // the count.
                        retVal = this.WriteMReg_Ex(addr, MP_SFC.EX_WR_MW, MP_DATA_TYPE.WORD, wData);

                        // The cache is updated only after a successful write.
                        if (retVal > 0)
                        {
                            SetValueReg(addr, wData);
                        }
                        break;
                    case "ML":
                        // Text that fails int parsing writes 0.
                        int[] dwData = Array.ConvertAll(_values, val => int.TryParse(val, out tmpInt) ? tmpInt : 0);
                        retVal = this.WriteMReg_Ex(addr, MP_SFC.EX_WR_MW, MP_DATA_TYPE.LONG, dwData);

                        if (retVal > 0)
                        {
                            SetValueReg(addr, dwData);
                        }
                        break;
                    case "MF":
                        // Float writes do not touch the cache, so GetValueReg keeps the earlier
                        // contents for these addresses.
                        float[] fData = Array.ConvertAll(_values, val => float.TryParse(val, out tmpfloat) ? tmpfloat : 0);
                        retVal = this.WriteMReg_Ex(addr, MP_SFC.EX_WR_MW, MP_DATA_TYPE.FLOAT, fData);
                        break;
                    // An unsupported prefix leaves the result at -1.
                    default:
                        Debug.Print(_address + " Memory type is not supported!!");
                        break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Pulses a single MB bit: writes 1, waits 200 ms, then writes 0, blocking the caller for
        /// the whole sequence.
        /// </summary>
        public int SetTrg(string _address)
        {
            int retVal = -1;
            _address = _address.ToUpper();
            short addr = GetStartAddress(_address);

            if (IsOpen && addr >= 0)
            {
                switch (_address.Substring(0, 2).ToUpper())
                {
                    case "MB":
                        retVal = this.WriteReg(addr, MP_SFC.WR_MB, MP_DATA_TYPE.BIT, new ushort[] { 1 });
                        System.Threading.Thread.Sleep(200);
                        // The 0 is written even if the 1 failed, and the result is the smaller of
                        // the two, so either failure gives -1.
                        retVal = Math.Min(retVal, this.WriteReg(addr, MP_SFC.WR_MB, MP_DATA_TYPE.BIT, new ushort[] { 0 }));
                        break;

                    // Any prefix other than MB is rejected with -1.
                    default:
                        Debug.Print(_address + " Memory type is not supported!!");
                        break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// _idx is ignored; every call returns a new instance.
        /// </summary>
        public System.Windows.Forms.Form SettingForm(int _idx)
        {
            return new FrmYeExMemoBus();
        }

    }

}
