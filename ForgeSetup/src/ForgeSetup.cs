/// <summary>
/// Unpacks a zip carried as an embedded resource into a temp folder named after this process, then
/// runs the bundled node.exe on install.mjs and, only if that exits with 0, on light-mark.mjs,
/// forwarding the user's own arguments to both. Main drives that flow, and Run starts each child in
/// the temp folder and waits for it. Done deletes the folder and decides whether to pause before
/// handing back the exit code. Quote and Join build node's command line, with Join dropping
/// --no-pause, which only this program reads. Every return in Main goes through Done, so the folder
/// is removed whether setup succeeds or fails.
/// </summary>
internal static class ForgeSetup
{
    const string Name = "FORGE 3D Light";

    static int Main(string[] args)
    {
        System.Console.Title = "Install " + Name;
        // The flag may appear anywhere among the arguments; it only stops Done from pausing.
        bool quiet = System.Array.IndexOf(args, "--no-pause") >= 0;
        // Join yields either an empty string or one that starts with a space, so it can be
        // appended straight after a script path.
        string passed = Join(args);

        // The trick of an installer: ship node.exe and the installer in one file, unpack both,
        // and let node do the work. Nothing to install before running this file, and no .zip left behind.
        string root = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            "FORGE3D-Setup-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        // Starts as failure so that an exception before any child runs still ends with a nonzero
        // code.
        int code = 1;
        try
        {
            System.Console.WriteLine();
            System.Console.WriteLine("  Unpacking " + Name + "...");
            // A folder left behind by an earlier process that had the same id is cleared first.
            if (System.IO.Directory.Exists(root)) System.IO.Directory.Delete(root, true);
            System.IO.Directory.CreateDirectory(root);

            using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream("payload.zip"))
            {
                if (stream == null)
                {
                    System.Console.WriteLine("  This setup file is not whole: it carries no installer. Download it again.");
                    return Done(1, quiet, root);
                }
                using (var archive = new System.IO.Compression.ZipArchive(stream,
                    System.IO.Compression.ZipArchiveMode.Read))
                {
                    // ZipFile.ExtractToDirectory refuses a folder that already contains one of its
                    // entries, so unpack by hand. A zip entry can never climb out of this folder.
                    string prefix = System.IO.Path.GetFullPath(root) + System.IO.Path.DirectorySeparatorChar;
                    foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
                    {
                        string target = System.IO.Path.GetFullPath(
                            System.IO.Path.Combine(root, entry.FullName.Replace('/', System.IO.Path.DirectorySeparatorChar)));
                        // Entries outside root are skipped silently rather than failing setup; the
                        // trailing separator in prefix keeps a sibling such as FORGE3D-Setup-12x
                        // from matching FORGE3D-Setup-12.
                        if (!target.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)) continue;
                        // Zip directory entries end with "/" and only create folders.
                        if (entry.FullName.EndsWith("/"))
                        {
                            System.IO.Directory.CreateDirectory(target);
                            continue;
                        }
                        // Parent folders are made here because a zip may list a file without a
                        // separate entry for its folder; the true argument overwrites any existing
                        // file.
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                        System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, target, true);
                    }
                }
            }

            string payload = System.IO.Path.Combine(root, "payload");
            string node = System.IO.Path.Combine(payload, "node.exe");
            if (!System.IO.File.Exists(node))
            {
                System.Console.WriteLine("  This setup file is not whole: node.exe is missing from it. Download it again.");
                return Done(1, quiet, root);
            }

            // install.mjs gets --no-start ahead of the forwarded arguments; if light-mark.mjs
            // runs, its exit code becomes this program's.
            code = Run(node, Quote(System.IO.Path.Combine(payload, "install.mjs")) + " --no-start" + passed, root);
            if (code == 0) code = Run(node, Quote(System.IO.Path.Combine(payload, "light-mark.mjs")) + passed, root);
        }
        catch (System.Exception exc)
        {
            System.Console.WriteLine("  " + Name + " could not be unpacked: " + exc.Message);
            code = 1;
        }

        if (code != 0)
        {
            System.Console.WriteLine("  " + Name + " was not installed. The reason is above.");
            System.Console.WriteLine();
        }
        return Done(code, quiet, root);
    }

    static int Run(string file, string arguments, string dir)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(file, arguments);
        // Without the shell, node.exe starts directly and writes into this same console window.
        psi.UseShellExecute = false;
        psi.WorkingDirectory = dir;
        using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
        {
            // Blocks until the child ends, and its exit code is returned unchanged.
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    static int Done(int code, bool quiet, string root)
    {
        // A folder that cannot be deleted, for example while a file in it is still in use, is
        // ignored so cleanup never changes the exit code.
        try { if (System.IO.Directory.Exists(root)) System.IO.Directory.Delete(root, true); }
        catch (System.Exception) { }

        if (!quiet)
        {
            // On success the window stays open for four seconds; on failure it waits for Enter so
            // the message can be read.
            if (code == 0) System.Threading.Thread.Sleep(4000);
            else
            {
                System.Console.WriteLine("  Press Enter to close this window.");
                System.Console.ReadLine();
            }
        }
        return code;
    }

    static string Quote(string s)
    {
        // Backslashes are held back until the next character decides them: they are doubled and
        // given one more before a quote, and doubled at the end before the closing quote. So a\"b
        // becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\".
        var sb = new System.Text.StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in s)
        {
            if (ch == '\\') { slashes++; continue; }
            sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
            slashes = 0;
            sb.Append(ch);
        }
        sb.Append('\\', slashes * 2);
        return sb.Append('"').ToString();
    }

    static string Join(string[] args)
    {
        string joined = "";
        // Every kept argument is quoted, even plain ones, so spaces and quotes reach node's
        // arguments intact.
        foreach (string a in args) if (a != "--no-pause") joined += " " + Quote(a);
        return joined;
    }
}
