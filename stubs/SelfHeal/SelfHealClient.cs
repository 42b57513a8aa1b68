// Stand-in for the SelfHeal update engine's client. The update server's answer is stood in by the folder that
// SELFHEAL_CATALOG names (unset: the server is out of reach): <language>.txt holds one pending patch a line,
// its name, then the word critical for a critical one.
using System;
using System.IO;
using System.Linq;

namespace SelfHeal
{
    public enum Priority { All, Critical }

    public class Patch
    {
        public string Name;
        public bool Critical;

        public override string ToString()
        {
            return Critical ? Name + " critical" : Name;
        }
    }

    public class SelfHealClient
    {
        string _language = string.Empty;

        public void SetLanguage(string language)
        {
            _language = language;
        }

        public Patch[] GetPatchesByPriority(Priority priority)
        {
            string file = CatalogFile(_language + ".txt");
            if (file == null || !File.Exists(file))
                return new Patch[0];
            return File.ReadAllLines(file)
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(words => words.Length > 0)
                .Select(words => new Patch { Name = words[0], Critical = words.Contains("critical") })
                .Where(patch => priority == Priority.All || patch.Critical)
                .ToArray();
        }

        internal static string CatalogFile(string name)
        {
            string folder = Environment.GetEnvironmentVariable("SELFHEAL_CATALOG");
            return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, name);
        }
    }
}
