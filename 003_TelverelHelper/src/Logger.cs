using System;
using System.Linq;
using System.Text;
using Telverel.Helper;
using System.Runtime.CompilerServices;



namespace Telverel.Helper {
  /// <summary>
  /// Used to help with making sure that everything is logged.
  /// </summary>
  internal static class Logger {
    public static bool EnableLogging { get; set; }
    public static string LoggingFile { get; set; }

    public static void LogMethodEntry(string message = "", [CallerMemberName] string method = "") {
      if(EnableLogging == true) {
        var sb = new StringBuilder();
        sb.AppendLine();
        sb.AppendFormat("== START: [{0}] - {1} ==", method, DateTime.Now.ToString());
        if(!string.IsNullOrWhiteSpace(message)) {
          sb.AppendLine();
          sb.Append(message);
        }
        sb.AppendLine();
        TaskHelper.WriteToFile(LoggingFile, sb.ToString(), true);
      }
    }

    public static void LogMethodExit(string message = "", [CallerMemberName] string method = "") {
      if(EnableLogging == true) {
        var sb = new StringBuilder();
        if(!string.IsNullOrWhiteSpace(message)) {
          sb.AppendLine();
          sb.Append(message);
        }
        sb.AppendLine();
        sb.AppendFormat("== END: [{0}] - {1} ==", method, DateTime.Now.ToString());
        TaskHelper.WriteToFile(LoggingFile, sb.ToString(), true);
      }
    }

    public static void Log(string message, [CallerMemberName] string method = "") {
      if(EnableLogging == true) {
        var sb = new StringBuilder();
        if(!string.IsNullOrWhiteSpace(message)) {
          sb.AppendLine();
          sb.AppendFormat("[{0}]: {1}", method, message);
          sb.AppendLine();
        }
        TaskHelper.WriteToFile(LoggingFile, sb.ToString(), true);
      }
    }
  }
}
