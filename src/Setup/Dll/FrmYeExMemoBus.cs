/*
 * Settings dialog whose test button checks a connection. It parses the port, opens a new
 * YeExMemoBus with the entered IP, runs a loopback test and shows the outcome together with the
 * bus string.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace HMI.Device.Yaskawa.ExMemo
{
    /// <summary>
    /// YeExMemoBus 드라이버 설정 화면 (IP, 포트번호, 루프백 테스트)
    /// </summary>
    public partial class FrmYeExMemoBus : Form
    {
        #region Constructors
        /// <summary>
        /// 생성자
        /// </summary>
        public FrmYeExMemoBus()
        {
            InitializeComponent();
        }
        #endregion

        /// <summary>
        /// 입력한 IP, 포트번호로 연결하고 루프백 응답을 확인한다.
        /// </summary>
        private void btnTest_Click(object sender, EventArgs e)
        {
            YeExMemoBus bus = new YeExMemoBus();
            int nPort;

            try
            {
                // A non-numeric port stops the condition before Open is called, so the failure
                // text is shown.
                if (int.TryParse(txtPortNo.Text, out nPort) && bus.Open(txtIP.Text, nPort))
                {
                    // Only a return value of 1 counts as a received reply.
                    lblResult.Text = (bus.LoopBackTest() == 1 ? "루프백 응답 수신: " : "루프백 응답 없음: ") + bus.GetString();
                }
                else
                {
                    lblResult.Text = "연결 실패";
                }
            }
            catch (Exception ex)
            {
                Debug.Print("LoopBackTest --> " + ex.Message);
                lblResult.Text = "연결 실패";
            }
            finally
            {
                // The bus is closed on every path, including a failed parse or a thrown exception.
                bus.Close();
            }
        }
    }
}
