using System.IO;

namespace Telverel.Helper {
  /// <summary>
  /// Small file tasks shared by the helpers.
  /// </summary>
  public static class TaskHelper {
    public static void WriteToFile(string file, string text, bool append) {
      if(append) {
        File.AppendAllText(file, text);
      } else {
        File.WriteAllText(file, text);
      }
    }
  }
}
