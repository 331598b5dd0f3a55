/*
 * Drives one label through a full cycle from the command line. It takes the port and optional
 * addresses, name and counts from the arguments, switches the LCD to work mode and lights it. It
 * then sends the name and the quantity and turns the light off. It returns 0 on success and 1 when
 * the port is missing or any step throws LCDTagException.
 */
using System;
using JALMENO.LCDTag;

namespace JALMENO.LCDTag.Example
{
    /// <summary>
    /// 用法: Example.exe 串口 [拣货器地址=1] [液晶地址=0] [品名=可口可乐（500ml）] [件=12] [条=5]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("用法: Example.exe 串口 [拣货器地址] [液晶地址] [品名] [件] [条]");
                return 1;
            }
            string port = args[0];
            // The optional arguments are positional, so a name can only be given after both
            // addresses; non-numeric text makes int.Parse throw here, before the try.
            int pickAddr = args.Length > 1 ? int.Parse(args[1]) : 1;
            int lcdAddr = args.Length > 2 ? int.Parse(args[2]) : 0;
            string name = args.Length > 3 ? args[3] : "可口可乐（500ml）";
            int pieces = args.Length > 4 ? int.Parse(args[4]) : 12;
            int bars = args.Length > 5 ? int.Parse(args[5]) : 5;

            // 库的日志（含十六进制数据帧）输出到控制台
            log4net.Config.BasicConfigurator.Configure();

            LCDTagAPI api = new LCDTagAPI();
            try
            {
                api.SetModeWork(port, pickAddr, lcdAddr);
                api.OpenLight(port, pickAddr, lcdAddr);
                api.UpdateName(port, pickAddr, lcdAddr, name);
                api.UpdateQuantity(port, pickAddr, lcdAddr, pieces, bars);
                api.CloseLight(port, pickAddr, lcdAddr);
                return 0;
            }
            catch (LCDTagException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                // Runs after success and after a caught failure alike, so ports the API opened for
                // these name-based calls are closed before Main returns.
                api.CloseAllPort();
            }
        }
    }
}
