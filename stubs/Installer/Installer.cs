// Stand-in for the software's installer: the downloads server replacement hands this program out
// as the file of each catalogue entry. When started, it records that it ran: a line on standard
// output and a line naming its own path in installer-ran.txt beside itself.
using System;
using System.IO;

namespace Installer
{
    internal static class Program
    {
        private static void Main()
        {
            string path = typeof(Program).Assembly.Location;
            Console.WriteLine("installer stand-in ran: " + path);
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(path), "installer-ran.txt"), path + Environment.NewLine);
        }
    }
}
