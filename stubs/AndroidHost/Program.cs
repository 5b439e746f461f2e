// The program a user starts here: it plays the phone (see Phone) and reads typed commands on standard input.
using System;

namespace AndroidHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            string data = null, device = "camera";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else if (args[i] == "--device" && i + 1 < args.Length) device = args[++i];
                else { Console.Error.WriteLine("usage: AndroidHost [--data <folder>] [--device honeywell|zebra|camera]\n\n" + Phone.Help); return 2; }
            }
            Phone phone;
            try { phone = Phone.Boot(data, device); }
            catch (Exception ex) { Console.Error.WriteLine("The phone did not start: " + ex.Message); return 1; }
            Console.WriteLine(phone.Screen());
            using (phone)
            {
                bool echo = Console.IsInputRedirected;
                while (!phone.IsOff)
                {
                    if (!echo) Console.Write("> ");
                    string line = Console.ReadLine();
                    if (line == null) break;
                    if (echo) Console.WriteLine("> " + line);
                    Console.WriteLine(phone.Run(line));
                }
            }
            return 0;
        }
    }
}
