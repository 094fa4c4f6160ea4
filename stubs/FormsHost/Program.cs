// Stand-in for the device's Xamarin.Forms platform (headless, text screen): starts the app on a
// machine without a phone and reads one command a line from stdin (see README.md).
using System;
using System.Text;

namespace FormsHost
{
    public static class Program
    {
        public static int Main()
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            Host host;
            try
            {
                host = Host.Start(Console.Out);
            }
            catch (Exception e)
            {
                Console.WriteLine("! the app did not start: " + e);
                return 1;
            }
            string line;
            while (!host.IsStopped && (line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit")
                    break;
                host.Command(line);
            }
            host.Stop();
            return 0;
        }
    }
}
