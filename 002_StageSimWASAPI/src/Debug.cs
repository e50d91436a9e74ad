/*
 * Writes messages to the console, prefixing warnings with [WARN] and errors with [ERR]; Log adds
 * no prefix.
 */
using System;

namespace StageSimWASAPI
{
    public static class Debug
    {
        public static void Log(object msg) => Console.WriteLine(msg);
        public static void LogWarning(object msg) => Console.WriteLine("[WARN] " + msg);
        public static void LogError(object msg) => Console.WriteLine("[ERR] " + msg);
    }
}
