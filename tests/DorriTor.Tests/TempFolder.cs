using System;
using System.IO;

namespace DorriTor.Tests
{
    /// <summary>
    /// A new folder under the system's temporary folder, removed when disposed.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorritor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        /// <summary>
        /// The program's log for a DebugLog of this folder. DebugLog joins its folder and file
        /// name with a backslash, which on Linux names a file beside the folder.
        /// </summary>
        public string LogFile
        {
            get { return Path + "\\dorritor.debug.log"; }
        }

        public string File(string a_name)
        {
            return System.IO.Path.Combine(Path, a_name);
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Path, true);
                System.IO.File.Delete(LogFile);
            }
            catch (IOException)
            {
            }
        }
    }
}
