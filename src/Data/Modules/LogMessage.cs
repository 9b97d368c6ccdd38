/*
 * Holds one immutable log record: its type, its raw text, an optional message and header meant for
 * display, and a hidden flag. The first constructor fills all of these, while the second leaves
 * message and header empty.
 */
using System;

namespace FenroTor.Data.Modules
{
    public readonly struct LogMessage
    {
        private readonly LogTypes _logType;
        private readonly string _logData;

        private readonly string _messageToShow;
        private readonly string _messageHeader;

        private readonly bool _hidden;

        public LogMessage(LogTypes p_LogType, string p_Data, string p_Msg, string p_Header, bool p_Hidden)
        {
            _logType = p_LogType;
            _logData = p_Data;
            _messageToShow = p_Msg;
            _messageHeader = p_Header;
            _hidden = p_Hidden;
        }
        // AddHeaderTime and batchIt need no work of their own: the Logger stamps the time on
        // every line and queues every line for its next save.
        public LogMessage(LogTypes p_LogType, string p_Data, bool p_Hidden = false, bool AddHeaderTime = false, bool batchIt = false)
        {
            _logType = p_LogType;
            _logData = p_Data;
            _messageToShow = "";
            _messageHeader = "";
            _hidden = p_Hidden;
        }
        public LogTypes GetLogType() => _logType;
        public string GetLogData() => _logData;
        public string GetMessage() => _messageToShow;
        public string GetHeader() => _messageHeader;

        public override string ToString()
        {
            // The timestamp is taken from the local clock when ToString is called, not when the
            // record was created.
            string timeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            return $"[{timeStamp}][{_logType}] {_logData}";
        }

        public bool IsAvailableToShow()
        {
            // Only records from the first constructor that are not hidden and have a non-empty
            // message and header can be shown; records from the second constructor never qualify.
            return !_hidden && !string.IsNullOrEmpty(_messageToShow) && !string.IsNullOrEmpty(_messageHeader);
        }
    }
}
