using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Peldelix.Core;

namespace Peldelix.Mods;

/// <summary>
/// Path is relative to the package's native/ folder, with forward slashes.
/// </summary>
public readonly record struct ModNativeFile(string Path, byte[] Bytes);

/// <summary>
/// One package's <c>native/</c> section: its C/C++ sources and the function hooks they claim via
/// <c>REX_EXTERN(name) {</c>. <see cref="Replaces"/> holds the claimed functions whose sources never
/// reference <c>__imp__&lt;name&gt;</c>: those replace the original outright instead of calling on to it.
/// </summary>
public sealed class ModNativeSources
{
    public string ModName = string.Empty;
    public string Version = string.Empty;
    public List<ModNativeFile> Files = [];
    public List<string> Overrides = [];
    /// <summary>
    /// Ordinal and case-sensitive, as C identifiers are.
    /// </summary>
    public HashSet<string> Replaces = new(StringComparer.Ordinal);
    public string ContentHash = string.Empty;

    /// <summary>
    /// Evaluated on every access, so it reflects Files as it stands; headers are left out.
    /// </summary>
    public IEnumerable<ModNativeFile> CompiledFiles =>
        Files.Where(file => ModNative.IsCompiled(file.Path));
}

/// <summary>
/// A function one owner replaces without re-reading it while a later owner claims it too: the later
/// claim would silently override the first, so the launcher had rather the player choose what to do.
/// </summary>
public readonly record struct ModNativeConflict(string Function, string First, string Second);

/// <summary>
/// Two or more mods hook one game function, each one reading the function it replaced through a
/// symbol of its own. <see cref="Owners"/> is in load order with the outermost first.
/// </summary>
public sealed record ModNativeChain(string Function, IReadOnlyList<string> Owners);

/// <summary>
/// A mod's native code. Unlike every pak asset, native code is compiled once, into a DLL that holds
/// every enabled mod's hooks — so it is read per package, and assembled across packages.
///
/// What the package holds, under <c>native/</c>, is <b>source</b>; see <c>Resources/native/source/README.md</c>.
///
/// <c>__imp__</c> is the name for the recompiled game function — the original body — so an override
/// sits beside the original rather than replacing it, and reaches it through that symbol.
/// </summary>
public static class ModNative
{
    /// <summary>
    /// The folder inside a package that holds its native sources.
    /// </summary>
    public const string Folder = "native/";

    public const string PeldelixOwner = "peldelix";

    /// <summary>
    /// Backslashes and leading slashes are normalised first, so "\native\a.c" counts as native.
    /// </summary>
    public static bool IsNativePath(string path) =>
        Normalise(path).StartsWith(Folder, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A file the launcher hands to the compiler. Headers are deliberately not among them — they are
    /// only included.
    /// </summary>
    public static bool IsCompiled(string path) =>
        CompiledExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static readonly string[] CompiledExtensions = [".c", ".cc", ".cpp", ".cxx"];

    private static bool IsSource(string path) =>
        SourceExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static readonly string[] SourceExtensions =
        [".c", ".cc", ".cpp", ".cxx", ".h", ".hh", ".hpp", ".hxx", ".inl", ".inc"];

    /// <summary>
    /// Only a definition matches, because the name must be followed by an opening brace; a
    /// declaration such as "REX_EXTERN(name);" never counts as a claim.
    /// </summary>
    private static readonly Regex OverrideDefinition = new(
        @"\bREX_EXTERN\s*\(\s*([A-Za-z_][A-Za-z0-9_]*)\s*\)\s*\{",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Comments = new(
        @"//[^\n]*|/\*.*?\*/",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private static string Normalise(string path) => path.Replace('\\', '/').TrimStart('/');

    public static IEnumerable<string> DeriveOverrides(string sourceText)
    {
        // Comments become a space rather than nothing, so the tokens on either side of one stay
        // apart.
        var visible = Comments.Replace(sourceText, " ");
        foreach (Match match in OverrideDefinition.Matches(visible))
        {
            var name = match.Groups[1].Value;
            // An __imp__ name is the game's own body, not a hook, so it is never reported as an
            // override.
            if (!name.StartsWith("__imp__", StringComparison.Ordinal))
            {
                yield return name;
            }
        }
    }

    public static HashSet<string> DeriveReplacements(
        IEnumerable<string> overrides,
        IEnumerable<string> sourceTexts)
    {
        var targets = new HashSet<string>(overrides, StringComparer.Ordinal);
        // An empty set goes back at once, and the reference pattern is never built.
        if (targets.Count == 0)
        {
            return targets;
        }

        // The trailing \b ties each reference to its exact name: "__imp__FooBar" removes FooBar
        // and leaves Foo claimed.
        var reference = new Regex(
            @"\b__imp__([A-Za-z_][A-Za-z0-9_]*)\b",
            RegexOptions.CultureInvariant);
        foreach (var sourceText in sourceTexts)
        {
            var visible = Comments.Replace(sourceText, " ");
            foreach (Match match in reference.Matches(visible))
            {
                // A reference in any compiled file of the package counts, so a hook defined in one
                // file and re-read in another is not a replacement.
                targets.Remove(match.Groups[1].Value);
            }
        }

        return targets;
    }

    public static ModNativeSources? Read(ModInstall mod)
    {
        // A package that fails to open is treated as having no native code, and the error is
        // dropped.
        if (!F2ModPackage.TryOpen(mod.PackagePath, out var package, out _) || package == null)
        {
            return null;
        }

        using (package)
        {
            var sources = new ModNativeSources { ModName = mod.Name, Version = package.Metadata.Version };
            foreach (var entry in package.Entries)
            {
                var path = Normalise(entry.Path);
                if (!path.StartsWith(Folder, StringComparison.OrdinalIgnoreCase) || !IsSource(path))
                {
                    continue;
                }

                // For example, "native/hooks/a.c" is kept as "hooks/a.c".
                var relative = path[Folder.Length..];
                if (!IsSafeRelativePath(relative))
                {
                    continue;
                }

                sources.Files.Add(new ModNativeFile(relative, package.ReadEntryBytes(entry)));
            }

            // A package with no native sources reads as null, the same as one without a native/
            // folder.
            if (sources.Files.Count == 0)
            {
                return null;
            }

            // Ordinal sorting makes the hash and the derived lists independent of the order of
            // entries in the package.
            sources.Files.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));

            // Only compiled files are scanned, so claims and __imp__ references that appear only
            // in headers are not counted.
            var complete = sources.CompiledFiles
                .Select(file => Encoding.UTF8.GetString(file.Bytes))
                .ToList();

            sources.Overrides = complete
                .SelectMany(DeriveOverrides)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();

            sources.Replaces = DeriveReplacements(sources.Overrides, complete);
            // The hash covers headers too, because a changed header changes the build.
            sources.ContentHash = HashFiles(sources.Files);

            return sources;
        }
    }

    public static List<ModNativeSources> ReadEnabled(string modsRoot)
    {
        var result = new List<ModNativeSources>();
        var loadOrder = ModLoadOrder.Read(modsRoot);
        // Names match case-insensitively, so two installs whose names differ only in case make
        // ToDictionary throw.
        var byName = ModWorkspace.DiscoverModInstalls(modsRoot)
            .ToDictionary(mod => mod.Name, StringComparer.OrdinalIgnoreCase);

        // The result follows the load order; enabled names with no discovered install are skipped.
        foreach (var name in loadOrder.Enabled)
        {
            if (!byName.TryGetValue(name, out var mod))
            {
                continue;
            }

            var sources = Read(mod);
            if (sources != null)
            {
                result.Add(sources);
            }
        }

        return result;
    }

    public static Dictionary<string, string> ReadOverridesInDirectory(string directory, string owner)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!Directory.Exists(directory))
        {
            return result;
        }

        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            if (!IsCompiled(file))
            {
                continue;
            }

            foreach (var name in DeriveOverrides(File.ReadAllText(file)))
            {
                // TryAdd keeps one entry per function, however many files define it.
                result.TryAdd(name, owner);
            }
        }

        return result;
    }

    private static Dictionary<string, List<string>> OwnersByFunction(
        IReadOnlyList<ModNativeSources> mods,
        IReadOnlyDictionary<string, string>? builtIn)
    {
        var owners = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var mod in mods)
        {
            foreach (var name in mod.Overrides)
            {
                if (!owners.TryGetValue(name, out var list))
                {
                    owners[name] = list = [];
                }

                list.Add(mod.ModName);
            }
        }

        // Built-in owners go after every mod, making them the innermost link, next to __imp__.
        if (builtIn != null)
        {
            foreach (var (name, owner) in builtIn)
            {
                if (!owners.TryGetValue(name, out var list))
                {
                    owners[name] = list = [];
                }

                list.Add(owner);
            }
        }

        return owners;
    }

    /// <summary>
    /// A function a mod replaces without re-reading it through its <c>__imp__</c> name, while a later
    /// owner claims it too. Each such pair is a conflict, and the player decides which mod is kept.
    /// Order between the two is the load order, unchanged.
    /// </summary>
    public static List<ModNativeConflict> FindConflicts(
        IReadOnlyList<ModNativeSources> mods,
        IReadOnlyDictionary<string, string>? builtIn)
    {
        var conflicts = new List<ModNativeConflict>();
        var byName = new Dictionary<string, ModNativeSources>(StringComparer.Ordinal);
        foreach (var mod in mods)
        {
            byName[mod.ModName] = mod;
        }

        foreach (var (name, owners) in OwnersByFunction(mods, builtIn))
        {
            // An owner that replaces a function never calls inward, so each owner after it in the
            // chain would never run. For owners [A, B, C] where A replaces, this yields (A, B) and
            // (A, C).
            for (var index = 0; index + 1 < owners.Count; index++)
            {
                // Only mods carry Replaces; a built-in owner whose name matches no mod is never
                // checked.
                if (!byName.TryGetValue(owners[index], out var later)
                    || !later.Replaces.Contains(name))
                {
                    continue;
                }

                for (var next = index + 1; next < owners.Count; next++)
                {
                    conflicts.Add(new ModNativeConflict(name, owners[index], owners[next]));
                }
            }
        }

        return conflicts;
    }

    /// <summary>
    /// The functions more than one owner claims. Each gets a chain; one with a single claimant stays a
    /// plain <c>REX_EXTERN</c> hook and pays nothing for the machinery below.
    /// </summary>
    public static List<ModNativeChain> PlanChains(
        IReadOnlyList<ModNativeSources> mods,
        IReadOnlyDictionary<string, string>? builtIn) =>
        OwnersByFunction(mods, builtIn)
            .Where(entry => entry.Value.Count > 1)
            .OrderBy(entry => entry.Key, StringComparer.Ordinal)
            .Select(entry => new ModNativeChain(entry.Key, entry.Value))
            .ToList();

    /// <summary>
    /// A symbol naming <paramref name="owner"/>'s version of <paramref name="function"/>. Identifiers
    /// accept only letters, digits and underscore, so every other character of the owner becomes one.
    /// </summary>
    public static string ChainSymbol(string function, string owner)
    {
        // The extra 2 is room for the "__" separator.
        var sb = new StringBuilder(function.Length + owner.Length + 2);
        sb.Append(function).Append("__");
        foreach (var c in owner)
        {
            // Non-ASCII letters are replaced too. "Foo" with owner "my-mod" gives "Foo__my_mod".
            sb.Append(char.IsAsciiLetterOrDigit(c) ? c : '_');
        }

        return sb.ToString();
    }

    /// <summary>
    /// What a chained function known to <paramref name="owner"/> compiles with. Its own hook is defined
    /// under its private symbol; whatever it read is that symbol's owner instead, or stays
    /// <c>__imp__</c> at the bottom of the chain.
    /// </summary>
    public static List<string> ChainDefines(IReadOnlyList<ModNativeChain> chains, string owner)
    {
        var defines = new List<string>();
        foreach (var chain in chains)
        {
            var index = -1;
            for (var i = 0; i < chain.Owners.Count; i++)
            {
                // Only the owner's first position in the chain is used.
                if (string.Equals(chain.Owners[i], owner, StringComparison.Ordinal))
                {
                    index = i;
                    break;
                }
            }

            if (index < 0)
            {
                continue;
            }

            // The bare name and __imp__Foo are separate preprocessor tokens, so renaming Foo
            // leaves the owner's inward call alone. For chain Foo: [A, B], A gets -DFoo=Foo__A
            // -D__imp__Foo=Foo__B, and B gets only -DFoo=Foo__B.
            defines.Add($"-D{chain.Function}={ChainSymbol(chain.Function, owner)}");
            // The last owner gets no __imp__ define, so its inward call reaches the game's body.
            if (index + 1 < chain.Owners.Count)
            {
                defines.Add($"-D__imp__{chain.Function}={ChainSymbol(chain.Function, chain.Owners[index + 1])}");
            }
        }

        return defines;
    }

    /// <summary>
    /// The forwarders the compiled DLL keeps for chained functions, each one a musttail call into the
    /// outermost owner's symbol.
    /// </summary>
    public static string ChainSource(IReadOnlyList<ModNativeChain> chains)
    {
        // With nothing chained, no source is generated.
        if (chains.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.AppendLine("// Generated by the launcher. Each function here is hooked by more than one owner; every");
        sb.AppendLine("// owner's hook was compiled under its own symbol with its original-call pointing at the");
        sb.AppendLine("// next owner inward, and the game's body stays __imp__<name>. Order is loadorder.toml,");
        sb.AppendLine("// outermost first.");
        sb.AppendLine("#include <rex/ppc/context.h>");
        sb.AppendLine("#include <rex/ppc/func.h>");
        sb.AppendLine();

        foreach (var chain in chains)
        {
            var outermost = ChainSymbol(chain.Function, chain.Owners[0]);
            sb.Append("// ").Append(chain.Function).Append(": ")
              .AppendLine(string.Join(" -> ", chain.Owners));
            // A declaration without a brace, so this file does not claim the outermost symbol as a
            // hook of its own.
            sb.Append("REX_EXTERN(").Append(outermost).AppendLine(");");
            sb.Append("REX_EXTERN(").Append(chain.Function).AppendLine(") {");
            // A tail call keeps the forwarder from adding a frame, and it passes on the ctx and
            // base that the hook receives.
            sb.Append("  [[clang::musttail]] return ").Append(outermost).AppendLine("(ctx, base);");
            sb.AppendLine("}");
            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Everything that determines the DLL's bytes, order included: which packages, and what is in
    /// them. Two libraries mean different hooks, so a stale one has to notice.
    /// </summary>
    public static string HashSet(IReadOnlyList<ModNativeSources> mods)
    {
        // No mods hash to an empty string, not to the hash of empty input.
        if (mods.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        foreach (var mod in mods)
        {
            // Each name and content hash is ended by a newline. Because the order goes into the
            // hash, reordering the same mods changes it.
            sb.Append(mod.ModName).Append('\n').Append(mod.ContentHash).Append('\n');
        }

        return Convert.ToHexString(Engine_Hash.Sha256(Encoding.UTF8.GetBytes(sb.ToString())));
    }

    private static string HashFiles(IEnumerable<ModNativeFile> files)
    {
        // The path goes in first, or a fixed byte stream could be re-divided: the same thirty bytes
        // read as "a.c changed" or "b.c changed" must not hash the same.
        using var hash = Engine_Hash.CreateSha256();
        foreach (var file in files)
        {
            var path = Encoding.UTF8.GetBytes(file.Path + "\n");
            hash.TransformBlock(path, 0, path.Length, null, 0);
            hash.TransformBlock(file.Bytes, 0, file.Bytes.Length, null, 0);
        }

        // The hash is only final after this call; before it, Hash may be null.
        hash.TransformFinalBlock([], 0, 0);
        return Convert.ToHexString(hash.Hash ?? []);
    }

    /// <summary>A path element that looks like an escape stays home.</summary>
    public static bool IsSafeRelativePath(string relative)
    {
        // A colon rules out drive letters such as "C:", and a leading slash rules out absolute
        // paths, including "native//x" after the prefix is cut.
        if (relative.Length == 0 || relative.Contains(':') || relative.StartsWith('/'))
        {
            return false;
        }

        foreach (var segment in relative.Split('/'))
        {
            // An empty segment catches "a//b" and a trailing slash.
            if (segment.Length == 0 || segment == "." || segment == "..")
            {
                return false;
            }
        }

        return true;
    }
}
