/*
 * Appends numbered, timestamped lines to dorritor.debug.log in a given directory. Add filters
 * messages by LogLevel and writes the header once per instance. It also escapes newlines, masks a
 * password= value and prefixes the caller's file, line and method before calling AddLine. AddLine
 * reopens the file for every line, and its write failures are silently ignored.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace DorriTor
{
    public class DebugLog
    {
        /// <summary>
        /// Severity codes for Add; its switch matches the literals 0, 1 and 2, so these values must
        /// stay as they are.
        /// </summary>
        public static int Normal = 0;
        public static int Warning = 1;
        public static int Error = 2;

        public DebugLog(string a_directory)
        {
            StopWatch = new Stopwatch();
            StopWatch.Start();
            Count = 0;
            Directory = a_directory;
        }

        public void Header()
        {
            HeaderAdded = true;

            var selterenVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            AddLine("Selteren Server log file");
            AddLine("------------------------------");
            AddLine("Date: " + DateTime.Now);
            AddLine("Version: " + selterenVersion);
            AddLine("------------------------------");
        }

        public void Add(int a_type, string a_string)
        {
            // LogLevel 1 keeps only errors and 2 keeps errors and warnings; any other value,
            // including the default 0, keeps everything.
            if (LogLevel == 1 && a_type != DebugLog.Error)
                return;

             if (LogLevel == 2 && a_type != DebugLog.Error && a_type != DebugLog.Warning)
                return;

            if (!HeaderAdded)
                Header();

            string typeStr;
            switch (a_type)
            {
                case 2:
                    typeStr = "ERROR";
                    break;
                case 1:
                    typeStr = "WARNING";
                    break;
                case 0:
                    typeStr = "NORMAL";
                    break;
                default:
                    typeStr = "";
                    break;
            }

            a_string = a_string.Replace("\n", "\\n");
            

            // Only the first "password=" is masked, up to the next "&" or the end:
            // "user=a&password=abc&x=1" becomes "user=a&password=***&x=1".
            var passwordSlot = a_string.IndexOf("password=");
            if (passwordSlot != -1)
            {
                passwordSlot = passwordSlot + "password=".Length;
                var strBldr = new StringBuilder(a_string);
                var passwordEnd = a_string.IndexOf("&", passwordSlot); 
                if (passwordEnd != -1)
                {
                    for (var i = passwordSlot; i < passwordEnd; i++)
                    {
                        strBldr[i] = '*';
                    }
                }
                else
                {
                    for (var i = passwordSlot; i < strBldr.Length; i++)
                    {
                        strBldr[i] = '*';
                    }
                }
                a_string = strBldr.ToString();
            }

            var trace = new StackTrace(true);
            if (trace != null)
            {
                // Frame 1 is whoever called Add, since frame 0 is Add itself.
                var frame = trace.GetFrame(1);
                if (frame != null)
                {
                    var fileName = frame.GetFileName();
                    if (fileName != null)
                    {
                        // Only backslash separators are stripped, leaving the bare file name.
                        int index = fileName.LastIndexOf("\\");
                        if (index != -1)
                        {
                            fileName = fileName.Substring(index + 1);
                        }
                    }
                    else
                        fileName = "";
                    var str = fileName + ":" + frame.GetFileLineNumber() + " ::" + frame.GetMethod().Name + ": ";

                    AddLine(typeStr + " : " + str + a_string);
                }
            }
        }

        public void AddLine(string a_string)
        {
            try
            {
                StreamWriter sw = null;

                string path = Directory + "\\dorritor.debug.log";
                // On the first write per instance, three blank lines separate this run from
                // earlier content in an existing file.
                if (!GapAdded)
                {
                    GapAdded = true;
                    if (File.Exists(path))
                    {
                        using (sw = File.AppendText(path))
                        {
                            sw.WriteLine("");
                            sw.WriteLine("");
                            sw.WriteLine("");
                            sw.Flush();
                        }
                    }
                }

                double time = (double)StopWatch.ElapsedMilliseconds / 1000;
                string timeStr = (Count++).ToString("00000000") + "\t" + time.ToString("0.00000000") + "\t";
                using (sw = File.AppendText(path))
                {
                    sw.WriteLine(timeStr + a_string);
                    sw.Flush();
                }
            }
            catch { }
        }

        public Stopwatch StopWatch { get; set; }

        public FileStream FileStream { get; set; }

        public int LogLevel { get; set; }

        public int Count { get; set; }

        public string Directory { get; set; }

        public bool HeaderAdded { get; set; }

        public bool GapAdded { get; set; }
    }

    // 0 = Normal
    // 1 = Warning
    // 2 = Error
}
