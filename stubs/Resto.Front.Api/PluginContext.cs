// Stand-in for the point-of-sale host's Front API V8 (not the vendor's code): the plug-in's entry
// points. The host (example/ or a test) sets PluginContext before it creates the plug-in.
using System;
using System.IO;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static OperationService Operations { get; set; }
        public static Log Log { get; set; }
        public static Integration Integration { get; set; }
    }

    /// <summary>The host's log: one line per message on the writer that the host gives.</summary>
    public sealed class Log
    {
        private readonly TextWriter writer;

        public Log(TextWriter writer)
        {
            this.writer = writer;
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

        private void Write(string level, string message)
        {
            lock (writer)
            {
                writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
                writer.Flush();
            }
        }
    }

    public sealed class Integration
    {
        private readonly string configsDirectoryPath;

        public Integration(string configsDirectoryPath)
        {
            this.configsDirectoryPath = configsDirectoryPath;
        }

        public string GetConfigsDirectoryPath() => configsDirectoryPath;
    }
}
