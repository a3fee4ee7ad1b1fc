// Stand-in for the USB port switch's command line tool USBswitchCmd.exe (the switch and its tool
// are not here). "USBswitchCmd -n SERIAL 0|1" records in USBswitchCmd.log in the working directory
// that the port of that switch was connected (0) or disconnected (1).
using System;
using System.IO;

public static class USBswitchCmd
{
    public static int Main(string[] p_Args)
    {
        if (p_Args.Length != 3 || p_Args[0] != "-n" || (p_Args[2] != "0" && p_Args[2] != "1"))
        {
            Console.Error.WriteLine("usage: USBswitchCmd -n SERIAL 0|1");
            return 1;
        }
        File.AppendAllText("USBswitchCmd.log", p_Args[1] + (p_Args[2] == "0" ? " connected" : " disconnected") + Environment.NewLine);
        return 0;
    }
}
