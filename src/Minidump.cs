/*
 * Writes a crash dump when the process has an unhandled exception. Creating an instance hooks the
 * static handler into the current AppDomain, so no dump is written until one is constructed. Each
 * extra instance adds the handler again. The handler creates the crash folder tree, writes a
 * normal minidump through dbghelp for the current process and thread, and then tells the user
 * where the file is.
 */
using System;
using System.IO;
using System.Security;
using System.Runtime.InteropServices;
using System.Windows;

namespace DorriTor
{
    class Minidump
    {
        /// <summary>
        /// Native entry points used by the handler to write the dump and to identify the current
        /// process and thread.
        /// </summary>
        [DllImport("Dbghelp.dll")]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint ProcessId, IntPtr hFile, int DumpType, ref MINIDUMP_EXCEPTION_INFORMATION ExceptionParam, IntPtr UserStreamParam, IntPtr CallbackParam);

        [DllImport ("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport ("kernel32.dll")]
        private static extern uint GetCurrentProcessId();

        [DllImport ("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
 
        [StructLayout(LayoutKind.Sequential, Pack = 4)]  // Pack=4 is important! So it works also for x64!
        public struct MINIDUMP_EXCEPTION_INFORMATION 
        {
            public uint ThreadId;
            public IntPtr ExceptionPointers;
            public int ClientPointers;
        }
 
        /// <summary>
        /// Dump type zero asks dbghelp for a normal minidump.
        /// </summary>
        private static readonly int MiniDumpNormal = 0x00000000;

        public Minidump()
        {
            // registration
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(AppDomainUnhandledException);
        }


        private static void AppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Dumps go under the common application data folder in "Selteren Server\logs\crashes",
            // each folder created if missing.
            string basePath = System.IO.Path.Combine(Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData), "Selteren Server\\");
            string logPath = System.IO.Path.Combine(basePath, "logs\\");
            string crashPath = System.IO.Path.Combine(logPath, "crashes\\");

            Directory.CreateDirectory(basePath);
            Directory.CreateDirectory(logPath);
            Directory.CreateDirectory(crashPath);

            // The file name ends in a local day.month.year.hour.minute.second stamp; two crashes
            // in the same second map to one name, and FileMode.Create overwrites it.
            string DumpFilePath = crashPath + "dorritor.exe_" + DateTime.Now.ToString("dd.MM.yyyy.HH.mm.ss") + ".dmp";
            FileStream FileStreamObj = new FileStream(DumpFilePath, FileMode.Create);

            using (FileStreamObj)
            {
                MINIDUMP_EXCEPTION_INFORMATION MiniDumpExceptionInformation;

                MiniDumpExceptionInformation.ThreadId = GetCurrentThreadId();
                // Pointers come from the exception now being handled; ClientPointers set to 1 says
                // they lie in the dumped process's own memory.
                MiniDumpExceptionInformation.ExceptionPointers = Marshal.GetExceptionPointers();
                MiniDumpExceptionInformation.ClientPointers = 1;

                // The result is not checked, so the message box is shown whether or not the dump
                // was written.
                MiniDumpWriteDump (GetCurrentProcess(), 
                                   GetCurrentProcessId(), 
                                   FileStreamObj.SafeFileHandle.DangerousGetHandle(), 
                                   MiniDumpNormal, 
                                   ref MiniDumpExceptionInformation, 
                                   IntPtr.Zero, 
                                   IntPtr.Zero);

                MessageBox.Show("The DorriTor has crashed.\r\n\r\nException information can be found in " + DumpFilePath + ".", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
