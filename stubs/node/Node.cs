// Stand-in for the Windows node.exe: runs this machine's node with the same arguments.
internal static class Node
{
    static int Main(string[] args)
    {
        // Mono splits Arguments as a shell does: inside double quotes only \\ and \" are escapes.
        string arguments = string.Join(" ", System.Array.ConvertAll(args,
            a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));
        var psi = new System.Diagnostics.ProcessStartInfo("node", arguments);
        psi.UseShellExecute = false;
        using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
