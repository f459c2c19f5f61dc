// Stand-in for the loader (BepInEx): a log source that writes one line per message to standard output.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        public void LogDebug(object data) => Write("Debug  ", data);
        public void LogMessage(object data) => Write("Message", data);

        private void Write(string level, object data) => System.Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}
