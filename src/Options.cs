/*
 * Turns the updater's command-line arguments into an Options object whose string and integer
 * settings keep their defaults unless a matching flag supplies a value; also declares a record
 * pairing a full and relative path with a directory flag.
 */
namespace PoeAutoPricerUpdater
{
    internal sealed class Options
    {
        public int    ParentPid;
        public string Root            = "";
        public string Zip             = "";
        public string ExeName         = "PoeAutoPricerMVP.exe";
        public string PackageKind     = "full";
        public string DeleteList      = "";
        public string FromVersion     = "";
        public string ToVersion       = "";
        public string Mandatory       = "0";
        public int    StartupWaitSeconds = 90;
        public int    ParentWaitSeconds  = 20;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // Only a token of two or more characters starting with '-' that has a token after
                // it counts as a flag; anything else, including a flag in last place, is skipped.
                if (a.Length < 2 || a[0] != '-' || i + 1 >= args.Length) continue;
                // The value is consumed even for unknown flags, so "-x 5 -root C:\app" still sets
                // Root; a repeated flag keeps its last value.
                string v = args[++i];
                // Matching ignores case, so -Root and -ROOT both set Root.
                switch (a.Substring(1).ToLowerInvariant())
                {
                    case "parentpid":          int.TryParse(v, out o.ParentPid);          break;
                    case "root":               o.Root            = v;                     break;
                    case "zip":                o.Zip             = v;                     break;
                    case "exename":            o.ExeName         = v;                     break;
                    case "packagekind":        o.PackageKind     = v;                     break;
                    case "deletelist":         o.DeleteList      = v;                     break;
                    case "fromversion":        o.FromVersion     = v;                     break;
                    case "toversion":          o.ToVersion       = v;                     break;
                    case "mandatory":          o.Mandatory       = v;                     break;
                    // On unparsable text TryParse writes 0 over the default, so
                    // "-startupwaitseconds abc" gives 0, not 90.
                    case "startupwaitseconds": int.TryParse(v, out o.StartupWaitSeconds); break;
                    case "parentwaitseconds":  int.TryParse(v, out o.ParentWaitSeconds);  break;
                }
            }
            return o;
        }
    }

    internal sealed record PatchEntry(string FullName, string Relative, bool IsDir);
}
