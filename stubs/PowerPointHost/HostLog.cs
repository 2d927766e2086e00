// Stand-in host (plays PowerPoint): writes every add-in callback and every error to the console and PowerPointHost.log.
using System;
using System.IO;
using System.Reflection;

namespace PowerPointHost
{
    public static class HostLog
    {
        static readonly object Gate = new object();
        static StreamWriter _file;

        public static string FilePath { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PowerPointHost.log");

        public static int ErrorCount { get; private set; }

        public static void Write(string line)
        {
            line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + line;
            lock (Gate)
            {
                Console.WriteLine(line);
                try
                {
                    _file = _file ?? new StreamWriter(FilePath, true) { AutoFlush = true };
                    _file.WriteLine(line);
                }
                catch (IOException) { }
            }
        }

        // Full type and message of the exception and of each inner one, then its stack.
        public static void Error(string where, Exception ex)
        {
            ErrorCount++;
            if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            var text = "ERROR in " + where + ": ";
            for (var e = ex; e != null; e = e.InnerException)
                text += (e == ex ? "" : " ---> ") + e.GetType().FullName + ": " + e.Message;
            Write(text + Environment.NewLine + ex.StackTrace);
        }
    }
}
