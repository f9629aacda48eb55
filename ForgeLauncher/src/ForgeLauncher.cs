using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class ForgeLauncher
{
  // Whether this is the console run ("--print"). Otherwise there is no console to write to,
  // so messages go to a dialog.
  private static bool printing;

  private static string Quote(string s)
  {
    // Wraps the text in quotes so a path with spaces stays one argument. Trailing backslashes are
    // doubled so they do not escape the closing quote.
    return "\"" + s + new string('\\', s.Length - s.TrimEnd('\\').Length) + "\"";
  }

  private static void Stop(string text)
  {
    if (printing) Console.WriteLine(text);
    else MessageBox.Show(text, "FORGE 3D", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    // Exits here, so callers never go on past a failed check.
    Environment.Exit(1);
  }

  [STAThread]
  private static void Main(string[] args)
  {
    printing = args.Length > 0 && args[0] == "--print";
    string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    string appFolder = Path.Combine(installDir, "app");
    string node = Path.Combine(installDir, "node.exe");

    if (!File.Exists(Path.Combine(appFolder, "server.js")))
      Stop("FORGE 3D is not all here.\n\nIt looks for its \"app\" folder beside this file, and it is not there. Run the FORGE 3D installer again.\n\nLooked in:\n" + installDir);
    if (!File.Exists(node))
      Stop("FORGE 3D cannot start: node.exe is missing from\n" + installDir + "\n\nRun the FORGE 3D installer again to put it back.");

    string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FORGE\\data");
    try
    {
      string installedJson = File.ReadAllText(Path.Combine(installDir, "installed.json"));
      // Takes the "data" value from installed.json, allowing escaped characters inside it such as
      // \" or \\, so the match does not end early at an escaped quote.
      Match m = Regex.Match(installedJson, "\"data\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
      // Undoes only the \", \\ and \/ escapes. For example, "C:\\Models" becomes C:\Models.
      if (m.Success) dataDir = Regex.Replace(m.Groups[1].Value, "\\\\([\"\\\\/])", "$1");
    }
    catch (Exception) { } // no readable installed.json: keep the default

    string logDir = null;
    // The log goes beside the data folder, in its parent. GetDirectoryName throws on bad path
    // characters, and a drive root gives null, which makes Combine throw. Both cases end up in
    // Stop.
    try { logDir = Path.Combine(Path.GetDirectoryName(dataDir), "server.log"); }
    catch (Exception) { Stop("FORGE 3D cannot start: the place for its models in installed.json is not a folder Windows can use:\n" + dataDir + "\n\nRun the FORGE 3D installer again to set it."); }

    string serverArgs = Quote(Path.Combine(appFolder, "server.js"))
                      + " --data=" + Quote(dataDir)
                      + " --log=" + Quote(logDir)
                      + " --quit-when-idle=3";

    string browserArgs = Quote(Path.Combine(appFolder, "open-window.mjs"));

    // The console run only prints both command lines. It creates no folder and starts nothing.
    if (args.Length > 0 && args[0] == "--print")
    {
      Console.WriteLine(Quote(node) + " " + serverArgs);
      Console.WriteLine(Quote(node) + " " + browserArgs);
      return;
    }
    // Before the server reads it, for a data folder that has not been made yet.
    try { Directory.CreateDirectory(dataDir); } catch (Exception) { }

    // The server starts before the window script.
    Start(node, serverArgs, appFolder);
    Start(node, browserArgs, appFolder);
  }

  // UseShellExecute = false and CreateNoWindow: no console window opens beside the started program.
  private static void Start(string file, string arguments, string workingDirectory)
  {
    var info = new ProcessStartInfo();
    info.FileName = file;
    info.Arguments = arguments;
    info.UseShellExecute = false;
    info.CreateNoWindow = true;
    info.WindowStyle = ProcessWindowStyle.Hidden;
    info.WorkingDirectory = workingDirectory;
    Process.Start(info);
  }
}
