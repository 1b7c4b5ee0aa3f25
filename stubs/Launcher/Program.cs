// Stand-in for the Android device: the Launcher's entry point. It switches the phone on (the app starts), prints the
// screen, then reads one command a line from stdin and prints what the phone shows after it, until quit or end of input.
using System;
using System.Text;

namespace Launcher
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            Phone aPhone;
            try
            {
                aPhone = Phone.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("the app did not start: " + ex);
                return 1;
            }
            using (aPhone)
            {
                Console.Write(aPhone.StartOutput);
                string sLine;
                while ((sLine = Console.ReadLine()) != null)
                {
                    if (sLine.Trim().Length == 0)
                    {
                        continue;
                    }
                    Console.WriteLine("> " + sLine.Trim());
                    Console.Write(aPhone.Run(sLine));
                    if (sLine.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                }
            }
            return 0;
        }
    }
}
