// Stand-in for the host program (not this project's code): opens one table of a Firebird
// database and shows the plug-ins' forms for it.
using System;
using System.Windows.Forms;

namespace EvreMex.Host
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: EvreMex.Host.exe DATABASE TABLE");
                return 2;
            }
            Application.EnableVisualStyles();
            Application.Run(new HostForm(args[0], args[1]));
            return 0;
        }
    }
}
