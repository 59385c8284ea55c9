/*
 * Exercises reads and writes through YeExMemoBus against the fixture's controller. xUnit creates
 * the class afresh for each test, so every test gets its own UDP bus, opened in the constructor
 * and closed in Dispose. Written values are checked by reading them back, and inputs against the
 * values PlcFixture started the controller with.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace HMI.Device.Yaskawa.ExMemo.Tests
{
    /// <summary>
    /// 대역 컨트롤러에 UDP로 연결한 버스로 읽기/쓰기 작업을 확인한다.
    /// </summary>
    [Collection("Plc")]
    public class ReadWriteTests : IDisposable
    {
        private YeExMemoBus m_Bus = new YeExMemoBus();

        public ReadWriteTests()
        {
            Assert.True(m_Bus.Open(PlcFixture.PLC_IP, PlcFixture.PORT_NO));
        }

        public void Dispose()
        {
            m_Bus.Close();
        }

        /// <summary>
        /// The count reaches GetValue only as the length of the array, and a result other than 1
        /// fails the test here.
        /// </summary>
        private static string[] Read(YeExMemoBus _bus, string _address, int _count)
        {
            string[] values = new string[_count];
            Assert.Equal(1, _bus.GetValue(_address, ref values));
            return values;
        }

        [Fact]
        public void MW_WrittenValuesReadBack_StandardAndExtendedRead()
        {
            // 65535 checks that the top of the unsigned 16-bit range comes back unchanged.
            string[] three = { "1", "2", "65535" };
            string[] twenty = Enumerable.Range(1, 20).Select(i => (i * 1000).ToString()).ToArray();

            Assert.Equal(1, m_Bus.SetValue("MW00100", three));
            Assert.Equal(1, m_Bus.SetValue("MW00200", twenty));

            Assert.Equal(three, Read(m_Bus, "MW00100", 3));
            Assert.Equal(twenty, Read(m_Bus, "MW00200", 20));
        }

        [Fact]
        public void ML_MF_WrittenValuesReadBack()
        {
            Assert.Equal(1, m_Bus.SetValue("ML00300", "-5", "100000"));
            Assert.Equal(1, m_Bus.SetValue("MF00400", "1.5", "-2.25"));

            Assert.Equal(new[] { "-5", "100000" }, Read(m_Bus, "ML00300", 2));
            // Floats are compared as parsed numbers, so the text format GetValue gives them does
            // not matter.
            Assert.Equal(new[] { 1.5f, -2.25f }, Read(m_Bus, "MF00400", 2).Select(float.Parse));
        }

        [Fact]
        public void MB_WrittenCoilsReadBack_SetTrgPulsesCoil()
        {
            // Ten coils need two bytes of coil data, since bits are packed eight to a byte.
            string[] coils = { "1", "0", "1", "1", "0", "0", "1", "1", "1", "1" };

            Assert.Equal(1, m_Bus.SetValue("MB000100", coils));
            Assert.Equal(coils, Read(m_Bus, "MB000100", 10));

            // The test expects the coil to read 0 after a trigger, and SetTrg to refuse a word
            // address with -1.
            Assert.Equal(1, m_Bus.SetTrg("MB000200"));
            Assert.Equal(new[] { "0" }, Read(m_Bus, "MB000200", 1));
            Assert.Equal(-1, m_Bus.SetTrg("MW00010"));
        }

        [Fact]
        public void Inputs_ReadAsStarted()
        {
            // In the bit check below, bits 8 to 15 of 0xA005 (1010 0000 0000 0101) read low to
            // high as 0,0,0,0,0,1,0,1, and bits 0 to 3 of 0x0003 read as 1,1,0,0.
            Assert.Equal(new[] { "1234", "5" }, Read(m_Bus, "IW00010", 2));
            Assert.Equal(new[] { "100000" }, Read(m_Bus, "IL00020", 1));
            Assert.Equal(new[] { 1.5f, -2.25f }, Read(m_Bus, "IF00030", 2).Select(float.Parse));
            // IW00040 = 0xA005 의 8~15 비트, IW00041 = 0x0003 의 0~3 비트
            Assert.Equal(new[] { "0", "0", "0", "0", "0", "1", "0", "1", "1", "1", "0", "0" }, Read(m_Bus, "IB000408", 12));
        }

        [Fact]
        public void Tcp_WrittenValuesReadBack()
        {
            YeExMemoBus bus = new YeExMemoBus();
            // Closing in finally keeps a failed assertion from leaving the TCP connection open.
            try
            {
                Assert.True(bus.Open(ProtocolType.Tcp, PlcFixture.PLC_IP, PlcFixture.PORT_NO));
                Assert.Equal(1, bus.SetValue("MW00500", "11", "22"));
                Assert.Equal(new[] { "11", "22" }, Read(bus, "MW00500", 2));
            }
            finally
            {
                bus.Close();
            }
        }

        [Fact]
        public void UnsupportedOrBadAddress_AndNotOpen_ReturnMinusOne()
        {
            string[] values = new string[1];
            // MX is not an accepted type, an IW input cannot be written, and "abc" is not a
            // number, so each call gives -1. A bus that was never opened also gives -1.
            Assert.Equal(-1, m_Bus.GetValue("MX00010", ref values));
            Assert.Equal(-1, m_Bus.SetValue("IW00010", "1"));
            Assert.Equal(-1, m_Bus.GetValue("MWabc", ref values));
            Assert.Equal(-1, m_Bus.SetValue("MWabc", "1"));

            YeExMemoBus closed = new YeExMemoBus();
            Assert.Equal(-1, closed.GetValue("MW00010", ref values));
            Assert.Equal(-1, closed.SetValue("MW00010", "1"));
        }

        [Fact]
        public void Read_WithNoAnswer_ReturnsMinusOne()
        {
            YeExMemoBus silent = new YeExMemoBus();
            string[] values = new string[1];
            // The test expects a UDP open to succeed with nothing answering on port+1, so the
            // failure shows only when GetValue gets no reply.
            Assert.True(silent.Open(PlcFixture.PLC_IP, PlcFixture.PORT_NO + 1));
            Assert.Equal(-1, silent.GetValue("MW00010", ref values));
            silent.Close();
        }
    }
}
