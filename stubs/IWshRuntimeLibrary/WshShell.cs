// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary): Windows' shell is not here,
// so a shortcut is saved as a short text file naming its target, working folder, icon and description.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string WorkingDirectory { get; set; }
        string TargetPath { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new Shortcut(pathLink);
        }

        private class Shortcut : IWshShortcut
        {
            private readonly string _pathLink;

            public Shortcut(string pathLink)
            {
                _pathLink = pathLink;
            }

            public string Description { get; set; }
            public string WorkingDirectory { get; set; }
            public string TargetPath { get; set; }
            public string IconLocation { get; set; }

            public void Save()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_pathLink));
                // This writes plain text, where Windows Script Host saves a binary .lnk shortcut.
                File.WriteAllText(_pathLink,
                    $"TargetPath={TargetPath}\nWorkingDirectory={WorkingDirectory}\nIconLocation={IconLocation}\nDescription={Description}\n");
            }
        }
    }
}
