// Stand-in for the phone's tracing library (Lumia.TracingLib), which this machine lacks: Tracer
// writes each line, prefixed with AppName, to the .NET trace output (System.Diagnostics.Trace).
using System;
using System.Diagnostics;

namespace Lumia.TracingLib
{
    public static class Tracer
    {
        /// <summary>
        /// Prefix of every line; the app sets it at start.
        /// </summary>
        public static string AppName { get; set; }

        public static void Enter(string method)
        {
            Write("Enter " + method);
        }

        public static void Exit(string method)
        {
            Write("Exit " + method);
        }

        public static void Print(string text)
        {
            Write(text);
        }

        public static void CriticalPrint(string text)
        {
            Write("CRITICAL " + text);
        }

        public static void Error(Exception e)
        {
            Write("ERROR " + e);
        }

        private static void Write(string line)
        {
            Trace.WriteLine(AppName + ": " + line);
        }
    }
}
