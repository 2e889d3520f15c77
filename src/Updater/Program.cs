/*
 * Blocks until one update pass finishes, reading the embedded Updater.Config.json resource.
 */
using Updater.Library;

namespace Updater
{
    class Program
    {        
        static void Main(string[] args)
        {
            AutoUpdaterMain.Update(typeof(Program), "Updater.Config.json").Wait();
        }
    }
}
