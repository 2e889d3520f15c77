using Updater.Library;

namespace Updater
{
    class Program
    {        
        static void Main(string[] args)
        {
            var res = AutoUpdaterMain.Update(typeof(Program), "Updater.Config.json").Result;
        }
    }
}
