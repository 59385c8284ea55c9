/*
 * Drives the settings form returned by YeExMemoBus.SettingForm. ClickTest fills the IP and port
 * boxes by their designer names, clicks Test and returns the result label. The label shows a
 * failure for an empty IP, and against the controller shows whether a loopback answer came back.
 */
using System.Windows.Forms;
using Xunit;

namespace HMI.Device.Yaskawa.ExMemo.Tests
{
    [Collection("Plc")]
    public class SettingFormTests
    {
        /// <summary>
        /// 설정 화면의 Test 버튼을 눌러 결과 라벨을 얻는다.
        /// </summary>
        internal static string ClickTest(string _ip, string _portNo)
        {
            using (Form form = new YeExMemoBus().SettingForm(0))
            {
                // Show makes the button visible, which PerformClick needs before it raises Click.
                form.Show();
                form.Controls["txtIP"].Text = _ip;
                form.Controls["txtPortNo"].Text = _portNo;
                ((Button)form.Controls["btnTest"]).PerformClick();
                return form.Controls["lblResult"].Text;
            }
        }

        [Fact]
        public void Test_WithEmptyIP_ReportsFailure()
        {
            Assert.Equal("연결 실패", ClickTest("", "10001"));
        }

        [Fact]
        public void Test_AgainstController_ReportsLoopBackAnswer()
        {
            Assert.Equal("루프백 응답 수신: IP=10.77.0.2,PortNo=10051", ClickTest(PlcFixture.PLC_IP, PlcFixture.PORT_NO.ToString()));
            Assert.Equal("루프백 응답 없음: IP=10.77.0.2,PortNo=10052", ClickTest(PlcFixture.PLC_IP, (PlcFixture.PORT_NO + 1).ToString()));
        }
    }
}
