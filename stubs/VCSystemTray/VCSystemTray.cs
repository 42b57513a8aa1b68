// Stand-in for the tray program vcsystemtray.exe: says which request it got and exits 0.
using System;

static class VCSystemTray
{
    static int Main(string[] args)
    {
        foreach (string request in args)
            Console.WriteLine(request == "-selfmanualupdate" ? "VCSystemTray: checking for a PELVOVAN Care update" : "VCSystemTray: unknown request " + request);
        return 0;
    }
}
