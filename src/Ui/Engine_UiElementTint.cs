using Godot;

namespace Peldelix.Ui
{
    /// <summary>Recolouring a running element's instance through its own material.</summary>
    public static class Engine_UiElementTint
    {
        /// <summary>Meta key under which an overlay text carries its colour.</summary>
        public static readonly StringName TextColour = "text_colour";
        public static readonly StringName AuthoredTextColour = "text_colour_authored";
        private static readonly StringName TintRgb = "tint_rgb";
        private static readonly StringName TintAmount = "tint_amount";

        /// <summary>
        /// An overlay text takes the colour through its meta and returns true. Anything else is
        /// painted on itself and its direct children only, and returns false.
        /// </summary>
        public static bool Tint(Node node, Color colour, bool own = false)
        {
            if (node is MeshInstance3D text && text.HasMeta(TextColour))
            {
                // Saved only on the first tint, so repeated tints keep the authored colour as the
                // restore point.
                if (!text.HasMeta(AuthoredTextColour))
                {
                    text.SetMeta(AuthoredTextColour, text.GetMeta(TextColour));
                }
                text.SetMeta(TextColour, colour);
                return true;
            }
            Paint(node, colour, own);
            foreach (Node child in node.GetChildren())
            {
                Paint(child, colour, own);
            }
            return false;
        }

        /// <summary>Restore one element's colour from its authored state: an overlay text's saved colour
        /// first, else the tint of the element's quad.</summary>
        public static bool Restore(Node node, UiNode file, bool own = false)
        {
            if (node is MeshInstance3D text && text.HasMeta(AuthoredTextColour))
            {
                return Tint(text, (Color)text.GetMeta(AuthoredTextColour), own);
            }
            if (node is MeshInstance3D overlay && overlay.HasMeta(TextColour))
            {
                // Never tinted, so the text still shows its authored colour.
                return true;
            }
            if (file?.Quad is { } quad)
            {
                // The quad's tint amount rides in the alpha channel, which Paint sends as the tint
                // amount.
                Tint(node, new Color(quad.R, quad.G, quad.B, quad.TintAmount), own);
            }
            return false;
        }

        private static void Paint(Node target, Color colour, bool own)
        {
            // Only mesh instances with a shader material override are painted; other nodes are
            // skipped.
            if (target is not MeshInstance3D { MaterialOverride: ShaderMaterial } visual)
            {
                return;
            }
            // With own set, the material goes through EnsureOwnedMaterial. Otherwise the override
            // material itself is written, and every node sharing that resource sees the change.
            var material = own ? Engine_UiSceneBuilder.EnsureOwnedMaterial(visual) : visual.MaterialOverride as ShaderMaterial;
            if (material != null)
            {
                material.SetShaderParameter(TintRgb, new Vector3(colour.R, colour.G, colour.B));
                // Alpha sets how strongly the tint applies, not transparency.
                material.SetShaderParameter(TintAmount, colour.A);
            }
        }
    }
}
