using System;
using System.IO;
using Flexiquote.ErrorLog.Logs;

namespace Flexiquote.ErrorLog
{
    // Appends one time-stamped line a message to the file FileName in the folder FileLocation.
    public class Logger
    {
        public string FileLocation { get; set; }
        public string FileName { get; set; }

        public void RecordMessage(string message, Log.MessageType type)
        {
            File.AppendAllText(Path.Combine(FileLocation, FileName), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + type + ": " + message + Environment.NewLine);
        }
    }
}

namespace Flexiquote.ErrorLog.Logs
{
    public class Log
    {
        public enum MessageType { Normal, Error }
    }
}
