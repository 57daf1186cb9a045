/*
 * Lists the symbols a shared library imports from a set of other libraries by reading the ELF
 * dynamic symbol tables directly. Read parses one file into defined and undefined names. Exports
 * unions the defined names of every library, and Bound keeps the module's undefined names found in
 * that union, removes duplicates and sorts them ordinally. Any file that is not a readable 64-bit
 * little-endian ELF with a dynamic symbol table turns the whole answer into null rather than a
 * partial list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Peldelix.AndroidRuntime
{
    // The artifact's own imports, read from the bytes of its ELF dynamic symbol table.
    internal static class AndroidModuleImports
    {
        /// <summary>
        /// Defined holds global or weak symbols that have a section; Undefined keeps the order
        /// found and may repeat names.
        /// </summary>
        internal sealed record Symbols(HashSet<string> Defined, List<string> Undefined);

        // Names, not versions: the module's undefined symbols that the given libraries define.
        public static List<string> Bound(string module, IEnumerable<string> libraries)
        {
            Symbols undefined = Read(module);
            HashSet<string> exported = Exports(libraries);
            // Null means one of the inputs could not be read, as opposed to an empty list, which
            // means nothing matched.
            if (undefined == null || exported == null)
            {
                return null;
            }
            return undefined.Undefined.Where(exported.Contains).Distinct(StringComparer.Ordinal)
                .OrderBy(name => name, StringComparer.Ordinal).ToList();
        }

        public static HashSet<string> Exports(IEnumerable<string> libraries)
        {
            var exported = new HashSet<string>(StringComparer.Ordinal);
            foreach (string library in libraries)
            {
                Symbols symbols = Read(library);
                if (symbols == null)
                {
                    // One unreadable library discards everything already gathered.
                    return null;
                }
                exported.UnionWith(symbols.Defined);
            }
            return exported;
        }

        public static Symbols Read(string path)
        {
            try
            {
                using FileStream file = File.OpenRead(path);
                byte[] ident = new byte[64];
                // Checks the ELF magic, class 2 (64-bit) and data 1 (little-endian) in the first
                // 64 bytes, which cover the whole 64-bit file header.
                if (file.Read(ident, 0, 64) != 64 || ident[0] != 127 || Encoding.ASCII.GetString(ident, 1, 3) != "ELF" ||
                    ident[4] != 2 || ident[5] != 1)
                {
                    return null;
                }
                // Reads the section header offset (e_shoff), entry size (e_shentsize) and entry
                // count (e_shnum) from their 64-bit header positions.
                long sectionOffset = BitConverter.ToInt64(ident, 40);
                int entrySize = BitConverter.ToUInt16(ident, 58);
                int count = BitConverter.ToUInt16(ident, 60);
                // Rejects a header table that is empty, has entries smaller than 64 bytes, or
                // extends past the end of the file.
                if (sectionOffset <= 0 || entrySize < 64 || count == 0 || sectionOffset + (long)entrySize * count > file.Length)
                {
                    return null;
                }
                byte[] sections = ReadAt(file, sectionOffset, entrySize * count);
                for (int index = 0; index < count; index++)
                {
                    int offset = index * entrySize;
                    // Only the first SHT_DYNSYM section is used; the method returns from inside
                    // this loop.
                    if (BitConverter.ToUInt32(sections, offset + 4) != 11) continue; // SHT_DYNSYM
                    long table = BitConverter.ToInt64(sections, offset + 24);
                    long bytes = BitConverter.ToInt64(sections, offset + 32);
                    // sh_link names the section holding the symbol names; index 0 or anything past
                    // the table is rejected.
                    int strtab = BitConverter.ToInt32(sections, offset + 40);
                    if (strtab <= 0 || strtab >= count)
                    {
                        return null;
                    }
                    // Offset and size of the string table, read from its own header in the same
                    // buffer.
                    long strOffset = BitConverter.ToInt64(sections, strtab * entrySize + 24);
                    long strBytes = BitConverter.ToInt64(sections, strtab * entrySize + 32);
                    if (bytes % 24 != 0 || table < 0 || strOffset < 0 || table + bytes > file.Length || strOffset + strBytes > file.Length) return null;
                    // The checked casts throw OverflowException for sections over 2 GB; the catch
                    // below turns that into null.
                    byte[] symbols = ReadAt(file, table, checked((int)bytes));
                    byte[] strings = ReadAt(file, strOffset, checked((int)strBytes));
                    var output = new Symbols(new HashSet<string>(StringComparer.Ordinal), new List<string>());
                    // Symbols are 24 bytes each; starting at 24 skips entry 0, which ELF reserves
                    // as the null symbol.
                    for (int position = 24; position + 24 <= symbols.Length; position += 24)
                    {
                        uint name = BitConverter.ToUInt32(symbols, position);
                        // Skips nameless symbols and name offsets outside the string table.
                        if (name == 0 || name >= (ulong)strings.Length) continue;
                        int end = Array.IndexOf(strings, (byte)0, (int)name);
                        if (end < 0)
                        {
                            // A name with no terminating zero means the table is malformed, so the
                            // whole read fails.
                            return null;
                        }
                        string symbol = Encoding.UTF8.GetString(strings, (int)name, end - (int)name);
                        // st_shndx 0 (SHN_UNDEF) marks an import. Otherwise the high nibble of
                        // st_info is the binding, and any binding other than local counts as an
                        // export.
                        if (BitConverter.ToUInt16(symbols, position + 6) == 0) output.Undefined.Add(symbol);
                        else if (symbols[position + 4] >> 4 != 0) output.Defined.Add(symbol);
                    }
                    return output;
                }
                // Reached when there is no dynamic symbol section, for example in a statically
                // linked file.
                return null;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException ||
                error is OverflowException || error is ArgumentException)
            {
                return null;
            }
        }
        private static byte[] ReadAt(FileStream file, long offset, int length)
        {
            file.Position = offset;
            byte[] bytes = new byte[length];
            // A short read throws EndOfStreamException, which is an IOException and so becomes
            // null in Read.
            file.ReadExactly(bytes);
            return bytes;
        }
    }
}
