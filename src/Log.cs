/*
 * Writes through the plugin's BepInEx log source. Guard runs a step and keeps its exception from
 * spreading; Once and Guard log an exception only the first time for each label, so a step that
 * fails every frame does not flood the log. Debug lines appear only while DebugEnabled says so.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace Wings
{
    internal static class Log
    {
        public static ManualLogSource Source;
        public static Func<bool> DebugEnabled = () => false;
        private static readonly HashSet<string> Logged = new HashSet<string>();

        public static void Info(string message) => Source?.LogInfo(message);

        public static void Error(string message) => Source?.LogError(message);

        public static void Debug(string message)
        {
            if (DebugEnabled())
            {
                Source?.LogDebug(message);
            }
        }

        public static void Once(string label, Exception ex)
        {
            if (Logged.Add(label))
            {
                Error(label + ": " + ex);
            }
        }

        public static void Guard(string label, Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                Once(label, ex);
            }
        }
    }
}
