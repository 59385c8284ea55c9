// 대역(stand-in): Yaskawa MP 컨트롤러의 Ethernet(218IF) 포트를 흉내 내는 시험용 프로그램이다. 실제 장치가 아니다.
// YeExMemoBus가 보내는 MEMOBUS / Ex.MEMOBUS 요청에 M 레지스터(MW), 입력 레지스터(IW) 메모리로 응답한다.
// 사용법: MemobusPlc <port> [IWnnnnn=v1,v2,...]...
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HMI.Device.Yaskawa.ExMemo.Stubs
{
    class MemobusPlc
    {
        const int HEADER218_LENGTH = 12;
        const int MEMOBUS_RESP_CODE = 0x19;

        #region Member Variable
        static ushort[] m_MW = new ushort[65536];   // M 레지스터 (MB n = MW n/16 의 n%16 비트)
        static ushort[] m_IW = new ushort[65536];   // 입력 레지스터 (IB n = IW n/16 의 n%16 비트)
        static object m_Lock = new object();
        #endregion

        static void Main(string[] args)
        {
            int nPort = int.Parse(args[0]);

            for (int i = 1; i < args.Length; i++)
            {
                string[] item = args[i].Split('=');
                int addr = int.Parse(item[0].Substring(2));
                foreach (string val in item[1].Split(','))
                {
                    m_IW[addr++] = ushort.Parse(val);
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Any, nPort);
            listener.Start();
            new Thread(() => AcceptTcp(listener)) { IsBackground = true }.Start();

            Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udp.Bind(new IPEndPoint(IPAddress.Any, nPort));
            Console.WriteLine("MemobusPlc listening on UDP/TCP port " + nPort);

            byte[] buf = new byte[65536];
            while (true)
            {
                EndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
                int nRead = udp.ReceiveFrom(buf, ref remoteEP);
                byte[] resp = Answer(buf, nRead);
                if (resp != null)
                {
                    udp.SendTo(resp, remoteEP);
                }
            }
        }

        /// <summary>
        /// TCP 연결을 받아 연결마다 스레드로 처리한다.
        /// </summary>
        static void AcceptTcp(TcpListener _listener)
        {
            while (true)
            {
                Socket client = _listener.AcceptSocket();
                new Thread(() => ServeTcp(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// TCP 연결 하나를 처리한다. 요청은 218 헤더의 전문 길이로 나눈다.
        /// </summary>
        static void ServeTcp(Socket _client)
        {
            byte[] buf = new byte[65536];
            try
            {
                while (ReadFull(_client, buf, 0, HEADER218_LENGTH))
                {
                    int nLength = buf[6] | (buf[7] << 8);
                    if (!ReadFull(_client, buf, HEADER218_LENGTH, nLength - HEADER218_LENGTH))
                    {
                        break;
                    }
                    byte[] resp = Answer(buf, nLength);
                    if (resp != null)
                    {
                        _client.Send(resp);
                    }
                }
            }
            catch (SocketException ex)
            {
                Console.WriteLine("TCP: " + ex.Message);
            }
            _client.Close();
        }

        static bool ReadFull(Socket _client, byte[] _buf, int _offset, int _count)
        {
            while (_count > 0)
            {
                int nRead = _client.Receive(_buf, _offset, _count, SocketFlags.None);
                if (nRead <= 0) return false;
                _offset += nRead;
                _count -= nRead;
            }
            return true;
        }

        /// <summary>
        /// 요청 프레임에 대한 응답 프레임을 메모리에서 만든다.
        /// </summary>
        /// <param name="_req">요청 (218 헤더 + MEMOBUS)</param>
        /// <param name="_len">요청 길이</param>
        /// <returns>응답 프레임, 지원하지 않는 함수이면 null</returns>
        static byte[] Answer(byte[] _req, int _len)
        {
            byte sfc = _req[15];
            int addr, count;
            byte[] resp;

            lock (m_Lock)
            {
                switch (sfc)
                {
                    case 0x01:      // 코일 읽기 (MB)
                    case 0x02:      // 입력 비트 읽기 (IB)
                        addr = (_req[17] << 8) | _req[18];
                        count = (_req[19] << 8) | _req[20];
                        resp = NewResp(_req, 17, 17 + (count + 7) / 8);
                        for (int i = 0; i < count; i++)
                        {
                            if (GetBit(sfc == 0x01 ? m_MW : m_IW, addr + i))
                            {
                                resp[17 + i / 8] |= (byte)(1 << (i % 8));
                            }
                        }
                        break;
                    case 0x03:      // MW 읽기
                    case 0x04:      // IW 읽기
                        addr = (_req[17] << 8) | _req[18];
                        count = (_req[19] << 8) | _req[20];
                        resp = NewResp(_req, 17, 17 + count * 2);
                        for (int i = 0; i < count; i++)
                        {
                            ushort val = (sfc == 0x03 ? m_MW : m_IW)[addr + i];
                            resp[17 + i * 2] = (byte)(val >> 8);
                            resp[18 + i * 2] = (byte)val;
                        }
                        break;
                    case 0x0F:      // 코일 쓰기 (MB)
                        addr = (_req[17] << 8) | _req[18];
                        count = (_req[19] << 8) | _req[20];
                        resp = NewResp(_req, 21, 21);
                        for (int i = 0; i < count; i++)
                        {
                            int bit = addr + i;
                            bool on = (_req[21 + i / 8] & (1 << (i % 8))) != 0;
                            m_MW[bit / 16] = (ushort)(on ? m_MW[bit / 16] | (1 << (bit % 16)) : m_MW[bit / 16] & ~(1 << (bit % 16)));
                        }
                        break;
                    case 0x09:      // MW 읽기 (확장)
                    case 0x0A:      // IW 읽기 (확장)
                        addr = _req[18] | (_req[19] << 8);
                        count = _req[20] | (_req[21] << 8);
                        resp = NewResp(_req, 18, 20 + count * 2);
                        resp[18] = (byte)count;
                        resp[19] = (byte)(count >> 8);
                        Buffer.BlockCopy(sfc == 0x09 ? m_MW : m_IW, addr * 2, resp, 20, count * 2);
                        break;
                    case 0x0B:      // MW 쓰기 (확장)
                        addr = _req[18] | (_req[19] << 8);
                        count = _req[20] | (_req[21] << 8);
                        resp = NewResp(_req, 22, 22);
                        Buffer.BlockCopy(_req, 22, m_MW, addr * 2, count * 2);
                        break;
                    case 0x08:      // 루프백
                        addr = count = 0;
                        resp = NewResp(_req, _len, _len);
                        break;
                    default:
                        Console.WriteLine(string.Format("SFC={0:X2} not supported", sfc));
                        return null;
                }
                Console.WriteLine(string.Format("SFC={0:X2} addr={1} count={2}{3}", sfc, addr, count, Written(_req, sfc, count)));
            }
            return resp;
        }

        /// <summary>
        /// 요청의 앞부분을 복사하고 응답 코드와 길이를 채운 응답 버퍼를 만든다.
        /// </summary>
        static byte[] NewResp(byte[] _req, int _copyLen, int _respLen)
        {
            byte[] resp = new byte[_respLen];
            Buffer.BlockCopy(_req, 0, resp, 0, _copyLen);
            resp[0] = MEMOBUS_RESP_CODE;
            resp[6] = (byte)_respLen;
            resp[7] = (byte)(_respLen >> 8);
            resp[12] = (byte)(_respLen - 14);
            resp[13] = (byte)((_respLen - 14) >> 8);
            return resp;
        }

        static bool GetBit(ushort[] _mem, int _bit)
        {
            return (_mem[_bit / 16] & (1 << (_bit % 16))) != 0;
        }

        /// <summary>
        /// 쓰기 요청의 값을 출력용 문자열로 만든다.
        /// </summary>
        static string Written(byte[] _req, byte _sfc, int _count)
        {
            string[] values = new string[_count];
            for (int i = 0; i < _count; i++)
            {
                if (_sfc == 0x0F) values[i] = ((_req[21 + i / 8] >> (i % 8)) & 1).ToString();
                else if (_sfc == 0x0B) values[i] = BitConverter.ToUInt16(_req, 22 + i * 2).ToString();
                else return "";
            }
            return " values=" + string.Join(",", values);
        }
    }
}
