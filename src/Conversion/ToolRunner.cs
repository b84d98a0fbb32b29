using System.Diagnostics;
using System.Text.RegularExpressions;

namespace CreativeTools.Conversion
{
  public static class ToolRunner
  {
    /// <summary>
    /// Runs an external tool without a shell or a window and waits for it. A non-zero exit code
    /// throws InvalidOperationException with the tool's error output.
    /// </summary>
    public static void Run(string fileName, params string[] args)
    {
      var startInfo = new ProcessStartInfo(fileName, string.Join(" ", args.Select(Quote)))
      {
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardError = true,
      };

      using var process = Process.Start(startInfo)!;
      var errorOutput = process.StandardError.ReadToEnd();
      process.WaitForExit();
      if (process.ExitCode != 0)
      {
        throw new InvalidOperationException($"{fileName}が失敗しました（終了コード{process.ExitCode}）: {errorOutput.Trim()}");
      }
    }

    // Each argument is put in quotes. Backslashes before a quote, or at the end, are doubled and
    // inner quotes escaped, so the tool gets the argument back unchanged.
    private static string Quote(string arg)
    {
      var escaped = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
      return "\"" + Regex.Replace(escaped, @"(\\+)$", "$1$1") + "\"";
    }
  }
}
