// Stand-in for node.exe inside the portable Node zip served by serve.sh: runs this machine's
// node with the same arguments and passes on its output and exit code. It is managed code
// because the zip extraction drops the run bit and Mono runs a managed .exe without it.
using System.Diagnostics;
using System.Text;

static class NodeShim
{
    static int Main(string[] args)
    {
        StringBuilder line = new StringBuilder();
        foreach (string a in args)
            line.Append(line.Length > 0 ? " " : "").Append('"').Append(a.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');
        using (Process p = Process.Start(new ProcessStartInfo("node", line.ToString()) { UseShellExecute = false }))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
