using System;
using System.IO;

namespace RenviNo.SyrvePOS.SmartKitchenScreenPlugin
{
    /// <summary>
    /// Time-stamped lines in a debug log file beside the config file, written only while Enabled
    /// (set from Config.data.DebugMode); until then every call writes nothing.
    /// </summary>
    internal static class PluginDebugLog
    {
        private const string LogFileName = "SmartKitchenScreen.debug.log";
        private static readonly object sync = new object();

        public static bool Enabled { get; set; }

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

        private static void Write(string level, string message)
        {
            if (!Enabled)
            {
                return;
            }

            var path = Path.Combine(Resto.Front.Api.PluginContext.Integration.GetConfigsDirectoryPath(), LogFileName);
            lock (sync)
            {
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
    }
}
