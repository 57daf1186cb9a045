using System;
using System.Collections.Generic;
using System.IO;
using Peldelix.Core;

namespace Peldelix.Gdb;

/// <summary>
/// One read of the whole GDB catalog for a level's record bake.
/// </summary>
public static class Engine_GdbCatalog
{
    private static GdbMulti? _all;
    private static bool _tried;

    /// <summary>
    /// Every GDB under the data root, concatenated into one catalog.
    ///
    /// Read once and cached: the catalog does not change within a run.
    /// </summary>
    public static GdbMulti? All
    {
        get
        {
            if (_tried) return _all;
            // Set before the read, so a missing root, no files or an exception are not retried
            // within the run.
            _tried = true;

            try
            {
                var root = Engine_GameData.Resolve();
                if (root.Length == 0 || !Directory.Exists(root)) return null;

                var blobs = new List<byte[]>();
                foreach (var path in Directory.EnumerateFiles(root, "*.gdb", SearchOption.AllDirectories))
                    blobs.Add(File.ReadAllBytes(path));
                // No .gdb files gives null rather than an empty catalog.
                _all = blobs.Count == 0 ? null : GdbMulti.Build(blobs);
            }
            catch (Exception) { _all = null; }
            return _all;
        }
    }
}
