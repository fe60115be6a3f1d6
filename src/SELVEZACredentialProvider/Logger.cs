/*
 * Static logger that prints each line to the console and appends it to a log file under the common
 * application data folder. It also records any unhandled exception of the app domain.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;


namespace SELVEZA.CredentialProvider
{
    public static class Logger
    {
        /// <summary>
        /// Registers event handlers.
        /// </summary>
        static Logger()
        {
            // Runs once before the first Write. Errors while logging the crash are swallowed so
            // the handler cannot throw again.
            AppDomain.CurrentDomain.UnhandledException += (o, s) => { try { Write(s.ExceptionObject.ToString()); } catch (Exception) { } };
        }

        /// <summary>
        /// Writes a line to the log file. Prepends the date, the current caller and the session id, too.
        /// </summary>
        public static void Write(String line = null, String caller = null)
        {
            if (string.IsNullOrWhiteSpace(caller))
            {
                // Frame 0 is Write itself, so frame 1 is its caller: a call from Foo.Bar logs
                // C:Foo.Bar.
                var method = new StackTrace().GetFrame(1).GetMethod();
                caller = method.DeclaringType?.Name + "." + method.Name;
            }

            var p = Process.GetCurrentProcess();
            var log = string.Format("[{0}] S:{1} P:{2} C:{3}", DateTime.Now.ToString("s"), p.SessionId, p.Id, caller);

            if (!string.IsNullOrWhiteSpace(line))
            {
                log += ": " + line;
            }

            Console.WriteLine(log);

            String path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SELVEZA", "SELVEZA.VPN.client.log");

            try
            {
                // If the folder is missing or the file is locked, the error is ignored and the
                // line reaches only the console.
                File.AppendAllText(path, log + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
