// Stand-in for the updater SelfHealUpdate.exe: "manual+<region>" or "silence+<region>" installs every pending patch
// of the region (moves them from <region>.txt to installed.txt in the catalog), prints them and exits with their count.
using System;
using System.IO;
using System.Linq;

namespace SelfHeal
{
    static class SelfHealUpdate
    {
        static int Main(string[] args)
        {
            string region = args.Length == 0 ? string.Empty : args[0].Substring(args[0].IndexOf('+') + 1);
            SelfHealClient client = new SelfHealClient();
            client.SetLanguage(region);
            Patch[] patches = client.GetPatchesByPriority(Priority.All);
            if (patches.Length > 0)
            {
                File.AppendAllLines(SelfHealClient.CatalogFile("installed.txt"), patches.Select(patch => patch.ToString()));
                File.WriteAllText(SelfHealClient.CatalogFile(region + ".txt"), string.Empty);
            }
            foreach (Patch patch in patches)
                Console.WriteLine("Installed " + patch);
            return patches.Length;
        }
    }
}
