/*
 * Drives a YeExMemoBus from the command line. It opens the bus at the given address and port,
 * using TCP only when the third argument is "tcp". It then runs each remaining argument in order
 * as a write, read, trigger or settings-dialog command, and finally closes the bus. Every
 * Completed event prints its user token and the bus's current string.
 */
using System;
using System.Net.Sockets;

namespace HMI.Device.Yaskawa.ExMemo.Example
{
    /// <summary>
    /// YeExMemoBus 사용 예제
    /// 사용법: YeExMemoBusExample &lt;ip&gt; &lt;port&gt; [tcp] &lt;command&gt;...
    ///   ADDR=v1,v2,... : SetValue,  ADDR:n : GetValue n개,  trg:ADDR : SetTrg,  form : SettingForm(0)
    /// </summary>
    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: YeExMemoBusExample <ip> <port> [tcp] <command>...");
                return 1;
            }

            YeExMemoBus bus = new YeExMemoBus();
            bus.Completed += (sender, e) => Console.WriteLine("Completed: " + e.UserToken + " " + bus.GetString());

            // Commands start at index 2, or at 3 when "tcp" is consumed, so in "host 5000 tcp
            // D100:4" the first command is D100:4.
            int idx = 2;
            bool bOpen;
            if (args.Length > 2 && args[2] == "tcp")
            {
                idx++;
                bOpen = bus.Open(ProtocolType.Tcp, args[0], int.Parse(args[1]));
            }
            else
            {
                bOpen = bus.Open(args[0], int.Parse(args[1]));
            }
            // The result is only printed, so commands still run when Open returned false.
            Console.WriteLine("Open: " + bOpen);

            for (; idx < args.Length; idx++)
            {
                string cmd = args[idx];
                if (cmd == "form")
                {
                    bus.SettingForm(0).ShowDialog();
                }
                else if (cmd.StartsWith("trg:"))
                {
                    Console.WriteLine(cmd.Substring(4) + " SetTrg: " + bus.SetTrg(cmd.Substring(4)));
                }
                else if (cmd.Contains("="))
                {
                    // "D10=1,2" gives address D10 and the values {"1","2"}.
                    string[] item = cmd.Split('=');
                    Console.WriteLine(item[0] + " SetValue: " + bus.SetValue(item[0], item[1].Split(',')));
                }
                else
                {
                    string[] item = cmd.Split(':');
                    // "D10:3" allocates three slots, which GetValue fills through ref.
                    string[] values = new string[int.Parse(item[1])];
                    int retVal = bus.GetValue(item[0], ref values);
                    Console.WriteLine(item[0] + " GetValue: " + retVal + " " + string.Join(",", values));
                }
            }

            bus.Close();
            return 0;
        }
    }
}
