/*
 * Checks that YeExMemoBus opens and closes against the shared controller. A UDP open reports
 * IsOpen and its GetString text, and raises a Completed event for connect and then for disconnect.
 * A failed TCP open leaves the same instance able to open again.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using Xunit;

namespace HMI.Device.Yaskawa.ExMemo.Tests
{
    [Collection("Plc")]
    public class ConnectionTests
    {
        [Fact]
        public void Open_Udp_ConnectsAndCloseDisconnects()
        {
            YeExMemoBus bus = new YeExMemoBus();
            List<object> ops = new List<object>();
            // Each Completed event adds its UserToken, so the list keeps the operation kinds in
            // the order they were raised.
            bus.Completed += (sender, e) => ops.Add(e.UserToken);

            Assert.True(bus.Open(PlcFixture.PLC_IP, PlcFixture.PORT_NO));
            Assert.True(bus.IsOpen);
            Assert.Equal("IP=10.77.0.2,PortNo=10051", bus.GetString());
            bus.Close();

            Assert.False(bus.IsOpen);
            Assert.Equal(new object[] { SocketAsyncOperation.Connect, SocketAsyncOperation.Disconnect }, ops);
            Assert.False(new YeExMemoBus().Open("10.77.0.9", PlcFixture.PORT_NO));
        }

        [Fact]
        public void Open_AfterRefusedTcpOpen_OpensAgain()
        {
            YeExMemoBus bus = new YeExMemoBus();
            Assert.False(bus.Open(ProtocolType.Tcp, PlcFixture.PLC_IP, PlcFixture.PORT_NO + 1));
            Assert.True(bus.Open(ProtocolType.Tcp, PlcFixture.PLC_IP, PlcFixture.PORT_NO));
            bus.Close();
        }
    }
}
