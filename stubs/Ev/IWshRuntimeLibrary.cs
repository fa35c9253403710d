// Stand-in for IWshRuntimeLibrary (Windows Script Host COM library, used to create shell shortcuts).
// There is no Windows shell here: Save writes the shortcut's fields as "name=value" lines to its file.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Description { get; set; }
        string Arguments { get; set; }
        string Hotkey { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink) => new Shortcut { FullName = pathLink };

        private class Shortcut : IWshShortcut
        {
            public string FullName;
            public string TargetPath { get; set; }
            public string Description { get; set; }
            public string Arguments { get; set; }
            public string Hotkey { get; set; }
            public string WorkingDirectory { get; set; }

            public void Save() => File.WriteAllLines(FullName, new[] { "TargetPath=" + TargetPath, "Description=" + Description,
                "Arguments=" + Arguments, "Hotkey=" + Hotkey, "WorkingDirectory=" + WorkingDirectory });
        }
    }
}
