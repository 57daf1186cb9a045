using System;
using System.Collections.Generic;
using System.Text;

namespace Peldelix.Fx
{
    // Recovers effect names whose text was stripped, leaving only a hash.
    // Identifier runs in the game's data files are hashed case-insensitively
    // and matched against the wanted hashes.
    public static class Engine_FxNames
    {
        static readonly string[] Extensions = { ".gdb", ".lua", ".save", ".list" };

        public static bool WantsFile(string path)
        {
            foreach (string e in Extensions)
                if (path.EndsWith(e, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // Scan raw file bytes for identifier runs.
        public static Dictionary<uint, string> Harvest(HashSet<uint> wanted,
                                                       IEnumerable<string> files,
                                                       Func<string, byte[]> read)
        {
            var found = new Dictionary<uint, string>();
            // No wanted hashes means no file is read.
            if (wanted.Count == 0) return found;
            foreach (string path in files)
            {
                if (!WantsFile(path)) continue;
                byte[] d = read(path);
                if (d == null || d.Length == 0) continue;
                HarvestBuffer(d, wanted, found);
            }
            return found;
        }

        public static void HarvestBuffer(byte[] d, HashSet<uint> wanted,
                                         Dictionary<uint, string> outMap)
        {
            int n = d.Length, p = 0;
            while (p < n)
            {
                // A run must start with a letter or underscore. A digit is stepped over, so
                // "9abcde" yields "abcde".
                if (!IsAlpha(d[p])) { p++; continue; }
                int e = p + 1;
                while (e < n && IsIdent(d[e])) e++;
                int len = e - p;
                // Runs outside 5 to 63 bytes are skipped whole, not split into shorter pieces.
                if (len >= 5 && len <= 63)
                {
                    TryMatch(d, p, e, wanted, outMap);
                    // A run starting with "mfx" may carry a prefixed key,
                    // so also try the substring starting one byte in.
                    if (len >= 6
                        && (d[p] | 32) == 'm' && (d[p + 1] | 32) == 'f'
                        && (d[p + 2] | 32) == 'x')
                        TryMatch(d, p + 1, e, wanted, outMap);
                }
                // Resume after the run, so inner substrings are tried only through the mfx case.
                p = e;
            }
        }

        static void TryMatch(byte[] d, int a, int b,
                             HashSet<uint> wanted, Dictionary<uint, string> outMap)
        {
            uint h = 2166136261; // FNV-1, case-folded
            // FNV-1 order, multiply then xor, over lowercased bytes, so every casing of a name
            // gives the same hash. Uint overflow wraps.
            for (int i = a; i < b; i++) { h *= 16777619; h ^= ToLower(d[i]); }
            if (!wanted.Contains(h)) return;
            // Only ASCII identifier bytes reach here, so decoding loses nothing.
            string name = Encoding.ASCII.GetString(d, a, b - a);
            // An upper-first spelling replaces a lower-first one already found.
            string cur;
            // Names are at least five bytes, so cur[0] exists. Otherwise the first spelling found
            // stays, and one starting with an underscore is never replaced.
            if (!outMap.TryGetValue(h, out cur)
                || (char.IsLower(cur[0]) && char.IsUpper(name[0])))
                outMap[h] = name;
        }

        static bool IsAlpha(byte c)
            => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '_';
        static bool IsIdent(byte c)
            => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
               || (c >= '0' && c <= '9') || c == '_';
        static byte ToLower(byte c) => (byte)(c >= 'A' && c <= 'Z' ? c + 32 : c);

        // Stamp recovered names onto a bank whose effects lost theirs.
        public static int Apply(FxBank bank, Dictionary<uint, string> names)
        {
            int c = 0;
            foreach (FxEffect e in bank.Effects)
            {
                // Every effect with a matching hash is renamed and counted.
                if (names.TryGetValue(e.NameHash, out string name))
                {
                    e.Name = name;
                    c++;
                }
            }
            return c;
        }
    }
}
