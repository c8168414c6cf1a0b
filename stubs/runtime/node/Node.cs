// Stand-in for the bundled Node runtime (runtime/node.exe): replaces this process with the
// machine's own node and the same arguments, so the process id, kill, environment and pipes that
// the caller holds are node's own.
using System;
using System.Runtime.InteropServices;

internal static class Node
{
    [DllImport("libc", SetLastError = true)]
    private static extern int execvp(string file, string[] argv);

    private static int Main(string[] args)
    {
        // argv ends with a null entry, as execvp expects.
        var argv = new string[args.Length + 2];
        argv[0] = "node";
        args.CopyTo(argv, 1);
        execvp("node", argv);
        Console.Error.WriteLine("node could not be started (error " + Marshal.GetLastWin32Error() + ").");
        return 127;
    }
}
