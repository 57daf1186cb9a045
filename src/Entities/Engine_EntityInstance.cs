using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;
using Environment = Godot.Environment;

namespace Peldelix.Entities
{
    /// <summary>
    /// One placed entity. It is a mesh node whose mesh is composed from the entity's model parts, and it
    /// carries display metadata: selecting it shows its Name / Hash / Faction / Profile / Stats / Combat /
    /// Models as read-only inspector rows.
    ///
    /// At game time the mesh is built once when the node is ready. In the editor, or when the level is
    /// forced into editor mode, it is built once on the first processed frame.
    /// </summary>
    [GlobalClass, Tool]
    public partial class Engine_EntityInstance : MeshInstance3D
    {
        // Godot metadata keys written onto the node by the level builder.
        public const string NameMeta = "entity_name";
        public const string HashMeta = "entity_hash";          // the entity type hash.
        public const string ModelsMeta = "entity_models";      // the model part paths.
        public const string ModelHashesMeta = "entity_model_hashes";
        public const string StatsMeta = "entity_stats";        // the per-entity stat table, Dictionary.
        public const string CombatMeta = "entity_combat";      // the combat profile table, Dictionary.
        public const string FactionMeta = "entity_faction";    // the side, when one is assigned.
        public const string ProfileMeta = "entity_profile";    // the combat profile name.

        // Set on the first build attempt: the mesh is tried once.
        private bool _meshTried;

        public override void _Ready()
        {
            // Editor: the mesh is NOT built here; `_Process` builds it on the first frame instead.
            if (Engine.IsEditorHint() || Level.Engine_LevelScene.ForceEditorMode)
            {
                // Processing stays on so that _Process can make the one deferred build.
                SetProcess(true);
                return;
            }
            EnsureMesh();
            // Processing is turned off because nothing is left to do per frame.
            SetProcess(false);
        }

        public override void _Process(double delta)
        {
            if (Engine.IsEditorHint() || Level.Engine_LevelScene.ForceEditorMode)
            {
                EnsureMesh();
                // Processing is turned off after the first attempt, whatever it produced.
                SetProcess(false);
            }
        }

        /// <summary>
        /// Builds this entity's mesh from its model paths. Does nothing when a mesh is already set or a build
        /// has already been tried.
        /// </summary>
        public void EnsureMesh()
        {
            // _meshTried is set before the metadata check, so a call with no models, or a build
            // that returns null, is never retried, and metadata added later never triggers a
            // build.
            if (_meshTried || Mesh != null) return;
            _meshTried = true;
            if (!HasMeta(ModelsMeta)) return;
            ArrayMesh built = Engine_MdlComposite.Build(
                GetMeta(ModelsMeta).AsStringArray(),
                Engine_PropStreamer.Resolve, out int parts, out int quads);
            // On a null build the node keeps no mesh and gets no lighting.
            if (built != null)
            {
                Mesh = built;
                // The entity goes through the same baked lighting as the level geometry it stands in.
                Engine_LevelBakedLighting.ApplyInstanceLighting(
                    this,
                    Engine_SkyEnvironmentNode.Current?.Lighting);
            }
        }

        // --- editor inspector rows (synthesised read-only properties) ---
        public override Godot.Collections.Array<Godot.Collections.Dictionary> _GetPropertyList()
        {
            // Only the row names are listed here; every value is read back through _Get.
            var props = new Godot.Collections.Array<Godot.Collections.Dictionary>();
            Group(props, "Entity");
            Row(props, "Name");
            Row(props, "Hash");
            // Name and Hash rows always appear and read empty when unset; Faction and Combat
            // Profile appear only when their text is non-empty.
            if (Text(FactionMeta).Length != 0) Row(props, "Faction");
            if (Text(ProfileMeta).Length != 0) Row(props, "Combat Profile");
            PairRows(props, "Stats", StatsMeta);
            PairRows(props, "Combat", CombatMeta);
            if (HasMeta(ModelsMeta))
            {
                string[] parts = GetMeta(ModelsMeta).AsStringArray();
                if (parts.Length > 0)
                {
                    Group(props, "Models");
                    // Rows are numbered from 1, and _Get maps "Model N" back to parts[N - 1].
                    for (int i = 0; i < parts.Length; i++) Row(props, "Model " + (i + 1));
                }
            }
            return props;
        }

        public override Variant _Get(StringName property)
        {
            string key = ((string)property);
            switch (key)
            {
                case "Name": return Text(NameMeta);
                case "Hash": return Text(HashMeta);
                case "Faction": return Text(FactionMeta);
                case "Combat Profile": return Text(ProfileMeta);
            }
            // "Model " is six characters, so Substring(6) is the number: "Model 3" reads parts[2];
            // a number out of range falls through to the tables.
            if (key.StartsWith("Model ", StringComparison.Ordinal) && HasMeta(ModelsMeta) &&
                int.TryParse(key.Substring(6), out int idx))
            {
                string[] parts = GetMeta(ModelsMeta).AsStringArray();
                if (idx >= 1 && idx <= parts.Length) return parts[idx - 1];
            }
            // A stat's value reads straight back through _Get — the inspector builds pair rows from the
            // keys and renders the values — so all _GetPropertyList does is make them appear.
            foreach (string meta in new[] { StatsMeta, CombatMeta })
            {
                if (!HasMeta(meta)) continue;
                Dictionary table = GetMeta(meta).AsGodotDictionary();
                if (table.TryGetValue(key, out Variant v)) return v;
            }
            // A Nil variant tells Godot the name is not handled here.
            return default;
        }

        /// <summary>
        /// Returning false leaves every write unhandled, so the rows never change the metadata.
        /// </summary>
        public override bool _Set(StringName property, Variant value) => false; // read-only by construction

        /// <summary>
        /// Missing metadata reads as an empty string; the Length checks in _GetPropertyList depend
        /// on this.
        /// </summary>
        private string Text(string meta) => HasMeta(meta) ? GetMeta(meta).AsString() : string.Empty;

        /// <summary>One inspector group for a metadata table (the stat table, the combat profile).</summary>
        private void PairRows(Godot.Collections.Array<Godot.Collections.Dictionary> list, string group, string meta)
        {
            if (!HasMeta(meta)) return;
            Dictionary table = GetMeta(meta).AsGodotDictionary();
            // A missing or empty table adds no group, so no empty header is shown.
            if (table.Count == 0) return;
            Group(list, group);
            foreach (Variant key in table.Keys) Row(list, key.AsString());
        }

        /// <summary>
        /// A Nil-typed entry with Group usage becomes a header; the rows listed after it fall under
        /// it.
        /// </summary>
        private static void Group(Godot.Collections.Array<Godot.Collections.Dictionary> list, string name)
            => list.Add(new Godot.Collections.Dictionary
            {
                { "name", name }, { "type", (int)Variant.Type.Nil },
                { "usage", (int)PropertyUsageFlags.Group },
                { "hint_string", string.Empty }
            });

        /// <summary>
        /// Without the Storage flag, these rows are shown but never saved with the scene.
        /// </summary>
        private static void Row(Godot.Collections.Array<Godot.Collections.Dictionary> list, string name)
            => list.Add(new Godot.Collections.Dictionary
            {
                { "name", name }, { "type", (int)Variant.Type.String },
                { "usage", (int)(PropertyUsageFlags.Editor | PropertyUsageFlags.ReadOnly) }
            });
    }
}
