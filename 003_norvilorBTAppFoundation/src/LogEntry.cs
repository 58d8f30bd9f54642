using NLog;

namespace norvilor.BTApp.Foundation {
  public class LogEntry {
    public LogLevel Severity { get; }
    public string CallerMemberName { get; }
    public int CallerLineNumber { get; }
    public string Message { get; }

    public LogEntry(string msg, LogLevel severity, string callerMemberName, int callerLineNumber) {
      Message = msg;
      Severity = severity;
      CallerMemberName = callerMemberName;
      CallerLineNumber = callerLineNumber;
    }

    /// <summary>
    /// Produces e.g. "Connect (Line 42)|message" for the log layout.
    /// </summary>
    public override string ToString() {
      var line = "(Line " + CallerLineNumber + ")";

      return CallerMemberName + " " + line + "|" + Message;
    }
  }
}
