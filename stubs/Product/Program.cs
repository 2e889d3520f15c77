// Stand-in for the product that Updater installs and launches: it says that it started, and from where,
// on its console and in started.txt beside itself.
using System;
using System.IO;

namespace Product
{
    class Program
    {
        static void Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string message = $"Product started from {folder}";
            File.WriteAllText(Path.Combine(folder, "started.txt"), message);
            Console.WriteLine(message);
        }
    }
}
