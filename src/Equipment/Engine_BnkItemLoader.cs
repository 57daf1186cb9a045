using System;
using Godot;

namespace Peldelix.Equipment
{
    [Tool]
    public partial class Engine_BnkItemLoader : ResourceFormatLoader
    {
        public const string PathPrefix = "game://";

        public static bool Recognises(string path) =>
            path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase) &&
            path.EndsWith(".item", StringComparison.OrdinalIgnoreCase);

        public override string[] _GetRecognizedExtensions() => new[] { "item" };
        public override bool _RecognizePath(string path, StringName type) => Recognises(path);
        public override bool _Exists(string path) => Recognises(path);

        public override bool _HandlesType(StringName type)
        {
            string t = type.ToString();
            return t == "PackedScene" || t == "Resource";
        }

        public override string _GetResourceType(string path) =>
            Recognises(path) ? "PackedScene" : string.Empty;

        /// <summary>
        /// Failures come back as Error codes cast to int inside the Variant, not as a resource.
        /// </summary>
        public override Variant _Load(string path, string originalPath, bool useSubThreads, int cacheMode)
        {
            if (!Recognises(path)) return (int)Error.FileUnrecognized;
            string key = path.Substring(PathPrefix.Length);
            if (!Engine_ItemIndex.TryGet(key, out ItemEntry entry))
            {
                GD.PushWarning($"[items] not found: {path}");
                return (int)Error.FileNotFound;
            }
            PackedScene scene = Engine_EquipmentScene.ForItem(entry);
            if (scene == null) return (int)Error.FileCorrupt;
            // Tags the built scene with the path it was requested under.
            scene.ResourcePath = path;
            return scene;
        }
    }
}
