/*
 * Reads flag and value pairs from the command line into static fields, then runs the main window
 * on a new DemoViewModel until it closes.
 */
using System;
using System.Windows.Forms;

namespace iPackAccessDemoClient
{
    /// <summary>
    /// The start. Options: -server ADDRESS -port N -block "BLOCK NAME" -savelog true|false
    /// -startlogging true|false -windump true|false -windumpinterface NAME
    /// </summary>
    public static class App
    {
        public static string Server;
        public static string Port;
        public static string BlockType;
        /// <summary>
        /// Nullable flags stay null when their option is absent, so an option that was not given
        /// differs from false.
        /// </summary>
        public static bool? SaveLog;
        public static bool? StartLogging;
        public static bool? WinDump;
        public static string WinDumpInterface;

        [STAThread]
        public static void Main(string[] args)
        {
            // A trailing flag with no value is dropped, and a pair with an unknown flag is skipped
            // whole.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i].ToLowerInvariant())
                {
                    case "-server": Server = value; break;
                    case "-port": Port = value; break;
                    case "-block": BlockType = value; break;
                    // bool.Parse takes only true or false, in any case; any other text throws
                    // before the window opens.
                    case "-savelog": SaveLog = bool.Parse(value); break;
                    case "-startlogging": StartLogging = bool.Parse(value); break;
                    case "-windump": WinDump = bool.Parse(value); break;
                    case "-windumpinterface": WinDumpInterface = value; break;
                }
            }
            Application.EnableVisualStyles();
            Application.Run(new MainWindow(new DemoViewModel()));
        }
    }
}
