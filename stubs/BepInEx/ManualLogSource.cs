// Stand-in for BepInEx 5's ManualLogSource (BepInEx.Logging): lines to the console and to
// <BepInExRootPath>/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object Gate = new object();
        internal string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// BepInEx's source only raises an event for its listeners; here each line goes straight to
        /// the console and the file.
        /// </summary>
        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (Gate)
            {
                Console.WriteLine(line);
                if (Paths.BepInExRootPath == null) return;
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}
