/*
 * Dresses every item of a menu tree by copying pieces of a template node under it, then appends
 * the copies to the screen's flat node list. Apply finds the template, sets its pieces to default
 * positions, finds the root item, and calls WalkItems, which visits items depth-first and calls
 * CloneInto for each one. CloneInto uses CopySubtree to build deep copies, and all of them collect
 * in one shared list. The template is changed before any copying, so every copy takes the
 * template's new positions, its zeroed beam scale and its cleared frame tints. Counts travel
 * through the calls as an immutable Report that each step returns in updated form.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Ui
{
    /// <summary>
    /// Dresses the items of a menu screen. The screen's `MenuItemTemplate` produces no items of
    /// its own. Instead, the template's pieces are cloned under every item of the `Root` tree on
    /// the layer:
    ///
    ///   the icon's Background and Orb, but only when the template icon has an Image
    ///   the icon's Frame
    ///   the icon's Beam, on every item except the root
    ///   the Highlight
    ///   UpArrows and DownArrows, on items whose `MenuItemType` attribute is 1
    ///
    /// The walk recurses into every child of an item that has an Icon of its own. Each copy is
    /// appended to the screen's node list.
    ///
    /// Before any cloning, the template's own pieces are moved to fixed default positions. The
    /// arrows are placed from the folder metrics when these are given.
    /// </summary>
    public static class Engine_UiMenuCloning
    {
        public const string TemplateName = "MenuItemTemplate";
        public const string LayerName = "Layer";
        public const string RootItemName = "Root";
        public const string IconName = "Icon";
        public const string BackgroundName = "Background";
        public const string OrbName = "Orb";
        public const string FrameName = "Frame";
        public const string BeamName = "Beam";
        public const string ImageName = "Image";
        public const string HighlightName = "Highlight";
        public const string UpArrowsName = "UpArrows";
        public const string DownArrowsName = "DownArrows";
        public const string MenuItemTypeAttribute = "MenuItemType";
        public const int FolderItemType = 1;
        public const int FrameCells = 9;
        /// <summary>
        /// A missing template returns default(Report), whose TemplateFound is false. A template
        /// with no root item returns a report whose Items is 0. Describe reports these two cases
        /// separately. A rootItem passed by the caller skips the search for Root.
        /// </summary>
        public static Report Apply(Engine_UiScreen screen, FolderMetrics? metrics = null, UiNode rootItem = null)
        {
            UiNode template = FindTemplate(screen);
            if (template == null)
            {
                return default;
            }
            List<UiNode> created = new List<UiNode>();
            // TemplateFound starts true and no later step clears it, so only the early return
            // above gives a false value.
            Report report = new Report(true, 0, 0, 0, 0, 0, 0, 0);
            // This must run before the walk, because CopySubtree copies positions and scale as
            // they stand at that moment.
            report = PlaceTemplateElementsAtDefaultPositions(template, metrics, report);
            if (rootItem == null)
            {
                rootItem = FindRootItem(screen);
            }
            if (rootItem == null)
            {
                return report;
            }
            UiNode templateIcon = FindChild(template, IconName);
            // The root item is passed twice: once as the node to visit, and once so CloneInto can
            // tell the root apart from its descendants and leave out the Beam.
            report = WalkItems(rootItem, template, templateIcon, rootItem, created, report);
            // The new array keeps the original nodes first and then the copies in creation order.
            // For example, 3 nodes plus 5 copies give 8 entries with the copies at indexes 3 to 7.
            // When nothing was copied, the existing array is kept.
            if (created.Count > 0)
            {
                UiNode[] nodes = new UiNode[screen.Nodes.Length + created.Count];
                screen.Nodes.CopyTo(nodes, 0);
                created.CopyTo(nodes, screen.Nodes.Length);
                screen.Nodes = nodes;
            }
            return report;
        }

        private static Report WalkItems(UiNode item, UiNode template, UiNode templateIcon, UiNode rootItem, List<UiNode> created, Report report)
        {
            // Items counts every visited node, including ones that CloneInto then leaves bare.
            report = report with { Items = report.Items + 1 };
            report = CloneInto(item, template, templateIcon, rootItem, created, report);
            // The count is read after CloneInto has added copies under this item, so the loop also
            // reaches those copies. The IsClone test keeps it from recursing into them.
            int count = item.Children.Count;
            for (int i = 0; i < count; i++)
            {
                UiNode child = item.Children[i];
                // Children without an Icon child are skipped together with their whole subtree,
                // even if deeper nodes carry an Icon.
                if (!child.IsClone && FindChild(child, IconName) != null)
                {
                    report = WalkItems(child, template, templateIcon, rootItem, created, report);
                }
            }
            return report;
        }

        /// <summary>
        /// The first `Root` under a layer that has an Icon child.
        /// </summary>
        public static UiNode FindRootItem(Engine_UiScreen screen)
        {
            // Only top-level nodes named Layer are searched. A Root found under a layer without an
            // Icon child does not stop the search, and the next layer is tried.
            foreach (UiNode node in screen.Nodes)
            {
                if (!string.Equals(node.Name, LayerName, StringComparison.Ordinal))
                {
                    continue;
                }
                UiNode root = FindDescendant(node, RootItemName);
                if (root != null && FindChild(root, IconName) != null)
                {
                    return root;
                }
            }
            return null;
        }

        private static Report CloneInto(UiNode item, UiNode template, UiNode templateIcon, UiNode rootItem, List<UiNode> created, Report report)
        {
            // Without an Icon on the template, nothing is copied, not even the Highlight or the
            // arrows.
            if (templateIcon == null)
            {
                return report;
            }
            UiNode icon = FindChild(item, IconName);
            if (icon == null)
            {
                return report;
            }
            // The list size is recorded here so the number of nodes added for this item can be
            // taken as a difference at the end.
            int before = created.Count;
            // Background and Orb are copied only when the template icon has an Image child. The
            // Image itself is never copied here.
            if (FindChild(templateIcon, ImageName) != null)
            {
                CloneTo(FindChild(templateIcon, BackgroundName), icon, created);
                CloneTo(FindChild(templateIcon, OrbName), icon, created);
            }
            CloneTo(FindChild(templateIcon, FrameName), icon, created);
            if (!ReferenceEquals(item, rootItem))
            {
                CloneTo(FindChild(templateIcon, BeamName), icon, created);
            }
            // Icon pieces go under the item's Icon, while Highlight and the arrows go directly
            // under the item.
            CloneTo(FindChild(template, HighlightName), item, created);
            if (IsAFolder(item))
            {
                // Folders is counted even when the template has no arrows to copy.
                report = report with { Folders = report.Folders + 1 };
                CloneTo(FindChild(template, UpArrowsName), item, created);
                CloneTo(FindChild(template, DownArrowsName), item, created);
            }
            int cloned = created.Count - before;
            // Dressed counts items that received at least one copy. Cloned counts every node
            // copied, including descendants of each piece.
            if (cloned != 0)
            {
                report = report with { Dressed = report.Dressed + 1, Cloned = report.Cloned + cloned };
            }
            return report;
        }

        /// <summary>
        /// Puts the template's icon pieces, highlight, beam and arrows at fixed default positions,
        /// then mutes the frame's tints.
        /// </summary>
        private static Report PlaceTemplateElementsAtDefaultPositions(UiNode template, FolderMetrics? metrics, Report report)
        {
            UiNode icon = FindChild(template, IconName);
            if (icon == null)
            {
                return report;
            }
            // Each Place call does nothing when its node is missing, so a template without some of
            // these pieces is still handled.
            Place(icon, 0f, 0f);
            Place(FindChild(icon, BackgroundName), 0f, 0f);
            Place(FindChild(icon, OrbName), 0f, 0f, -1f);
            Place(FindChild(icon, FrameName), 5f, 0f);
            Place(FindChild(icon, ImageName), 0f, 0f, 0f);
            UiNode highlight = FindChild(template, HighlightName);
            if (highlight != null)
            {
                Place(highlight, 0f, 0f);
                // The count rises only when the highlight has a grandchild through first children.
                // No tint is changed.
                if (FirstChild(FirstChild(highlight)) != null)
                {
                    // The highlight's tint write is not applied, only counted.
                    report = report with { TintWritesDropped = report.TintWritesDropped + 1 };
                }
            }
            UiNode beam = FindChild(icon, BeamName);
            if (beam != null)
            {
                Place(beam, 0f, 0f);
                // A zero vertical scale on the template's Beam carries over to every Beam copy.
                beam.ScaleY = 0f;
            }
            report = PlaceArrows(template, metrics, report);
            // This is the icon's Frame child. Clearing its tints here, before cloning, means the
            // copies have no Frame tint to carry.
            UiNode watermark = FindChild(icon, FrameName);
            if (watermark != null)
            {
                report = report with { TintsCleared = report.TintsCleared + CountFrameTintWrites(watermark) };
            }
            return report;
        }

        private static Report PlaceArrows(UiNode template, FolderMetrics? metrics, Report report)
        {
            UiNode up = FindChild(template, UpArrowsName);
            UiNode down = FindChild(template, DownArrowsName);
            if (up == null && down == null)
            {
                return report;
            }
            // With no metrics, the arrows keep their authored positions and each arrow that exists
            // adds 1 to ArrowsUnplaced.
            if (!metrics.HasValue)
            {
                return report with { ArrowsUnplaced = report.ArrowsUnplaced + (up != null ? 1 : 0) + (down != null ? 1 : 0) };
            }
            FolderMetrics m = metrics.Value;
            // With ItemStartPosY 200, HierarchyGap 30 and MaxDisplayedChildren 5, the up arrows go
            // to y 192 and the down arrows to 192 - 30 * 4 = 72. When MaxDisplayedChildren is 1,
            // both arrows share y 192.
            float y = m.ItemStartPosY - 8f;
            Place(up, 110f, y);
            Place(down, 110f, y - m.HierarchyGap * (m.MaxDisplayedChildren - 1));
            return report;
        }

        private static int CountFrameTintWrites(UiNode frame)
        {
            int cleared = 0;
            // At most the first FrameCells children of the frame are visited. For each one, only
            // its first and second children are examined.
            for (int i = 0; i < FrameCells && i < frame.Children.Count; i++)
            {
                UiNode cell = frame.Children[i];
                cleared += TintWritesUnder(FirstChild(cell));
                cleared += TintWritesUnder(cell.Children.Count > 1 ? cell.Children[1] : null);
            }
            return cleared;
        }

        private static int TintWritesUnder(UiNode branch)
        {
            // A branch counts only when its first child has a TintingAmount attribute. The quad is
            // taken from that child, or from the branch when the child has none.
            if (FirstChild(branch) is UiNode tint && HasAttribute(tint, "TintingAmount"))
            {
                UiQuad quad = tint.Quad ?? tint.Parent?.Quad;
                if (quad != null)
                {
                    // Setting TintAmount to 0 changes the template's own quad, so the return value
                    // counts writes that were made.
                    quad.TintAmount = 0f;
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// This is null-safe at both levels, so calls can be nested, as in
        /// FirstChild(FirstChild(x)), without checks in between.
        /// </summary>
        private static UiNode FirstChild(UiNode node) => node != null && node.Children is { Count: > 0 } ? node.Children[0] : null;

        /// <summary>
        /// "MenuItemType" read as an integer and compared to 1. Attributes of any other value type
        /// make the item a single one.
        /// </summary>
        public static bool IsAFolder(UiNode item)
        {
            BgfAttribute attribute;
            // A missing element, a missing attribute, or an attribute of any type other than Int1
            // or Int2 all yield false.
            if (item.Element is not null
                && item.Element.TryGetAttribute(MenuItemTypeAttribute, out attribute)
                && attribute.Type is BgfValueType.Int1 or BgfValueType.Int2)
            {
                return attribute.AsInt() == FolderItemType;
            }
            return false;
        }

        private static bool HasAttribute(UiNode node, string name)
        {
            BgfAttribute attribute;
            return node.Element is not null && node.Element.TryGetAttribute(name, out attribute);
        }

        public static UiNode FindTemplate(Engine_UiScreen screen)
        {
            // A template found under any Layer, at any depth, is preferred over a top-level node
            // of the same name. Layers are tried in node order.
            foreach (UiNode node in screen.Nodes)
            {
                if (!string.Equals(node.Name, LayerName, StringComparison.Ordinal))
                {
                    continue;
                }
                UiNode template = FindDescendant(node, TemplateName);
                if (template != null)
                {
                    return template;
                }
            }
            // This pass is a fallback, used only when no layer holds the template. It looks at
            // top-level nodes only.
            foreach (UiNode node in screen.Nodes)
            {
                if (string.Equals(node.Name, TemplateName, StringComparison.Ordinal))
                {
                    return node;
                }
            }
            return null;
        }

        private static UiNode FindChild(UiNode parent, string name)
        {
            if (parent == null)
            {
                return null;
            }
            foreach (UiNode child in parent.Children)
            {
                // Skipping copies means lookups on a dressed item still find its authored pieces
                // and never the copied ones.
                if (!child.IsClone && string.Equals(child.Name, name, StringComparison.Ordinal))
                {
                    return child;
                }
            }
            return null;
        }

        private static UiNode FindDescendant(UiNode root, string name)
        {
            // The search is preorder and depth-first: a child is compared before its subtree, and
            // the first match wins. The root itself is never compared, and copies are not skipped
            // here.
            foreach (UiNode child in root.Children)
            {
                if (string.Equals(child.Name, name, StringComparison.Ordinal))
                {
                    return child;
                }
                UiNode deeper = FindDescendant(child, name);
                if (deeper != null)
                {
                    return deeper;
                }
            }
            return null;
        }

        private static void Place(UiNode node, float x, float y)
        {
            if (node != null)
            {
                node.PositionX = x;
                node.PositionY = y;
            }
        }

        private static void Place(UiNode node, float x, float y, float z)
        {
            if (node != null)
            {
                node.PositionX = x;
                node.PositionY = y;
                node.PositionZ = z;
            }
        }

        private static void CloneTo(UiNode source, UiNode destination, List<UiNode> created)
        {
            if (source != null)
            {
                CopySubtree(source, destination, created);
            }
        }

        /// <summary>
        /// Copies a node under the given parent, with copies of its quad and text, then copies its
        /// children under the copy, recursively. Every copy is added to <paramref name="created"/>.
        /// </summary>
        private static UiNode CopySubtree(UiNode source, UiNode parent, List<UiNode> created)
        {
            // An Ordinal of -1 marks a node that exists only as a copy. CloneSourceOrdinal traces
            // a copy of a copy back to the first authored node's ordinal. Element is assigned, not
            // rebuilt, so a copy reads its attributes from the same element as its source.
            UiNode clone = new UiNode
            {
                Ordinal = -1,
                Name = source.Name,
                HasAuthoredName = source.HasAuthoredName,
                Type = source.Type,
                ObjectId = source.ObjectId,
                Element = source.Element,
                Parent = parent,
                IsClone = true,
                CloneSourceOrdinal = source.Ordinal >= 0 ? source.Ordinal : source.CloneSourceOrdinal,
                PositionX = source.PositionX,
                PositionY = source.PositionY,
                PositionZ = source.PositionZ,
                RotationX = source.RotationX,
                RotationY = source.RotationY,
                RotationZ = source.RotationZ,
                ScaleX = source.ScaleX,
                ScaleY = source.ScaleY,
                ScaleZ = source.ScaleZ,
                PivotX = source.PivotX,
                PivotY = source.PivotY,
                PivotZ = source.PivotZ,
                Opacity = source.Opacity,
                Visible = source.Visible
            };
            UiQuad quad = source.Quad;
            if (quad != null)
            {
                clone.Quad = new UiQuad
                {
                    TexturePath = quad.TexturePath,
                    TextureHash = quad.TextureHash,
                    UMin = quad.UMin,
                    UMax = quad.UMax,
                    VMin = quad.VMin,
                    VMax = quad.VMax,
                    R = quad.R,
                    G = quad.G,
                    B = quad.B,
                    Source = quad.Source
                };
            }
            UiText textNode = source.Text;
            if (textNode != null)
            {
                clone.Text = new UiText
                {
                    Tag = textNode.Tag,
                    Display = textNode.Display,
                    Localised = textNode.Localised,
                    Size = textNode.Size,
                    HorzAlign = textNode.HorzAlign,
                    VertAlign = textNode.VertAlign,
                    WrapMode = textNode.WrapMode,
                    BoxWidth = textNode.BoxWidth,
                    BoxHeight = textNode.BoxHeight,
                    R = textNode.R,
                    G = textNode.G,
                    B = textNode.B,
                    Style = textNode.Style,
                    Source = textNode.Source
                };
            }
            // The copy is attached and recorded before its children, so the created list is in
            // preorder and every parent comes before its descendants.
            parent.Children.Add(clone);
            created.Add(clone);
            // The child count is read before the loop, so the loop covers only the source's
            // children as they were when it started.
            int childCount = source.Children.Count;
            for (int i = 0; i < childCount; i++)
            {
                CopySubtree(source.Children[i], clone, created);
            }
            return clone;
        }

        /// <summary>
        /// A folder's constants. The up arrows go at <c>ItemStartPosY - 8</c>. The down arrows go
        /// HierarchyGap times (MaxDisplayedChildren - 1) below them.
        /// </summary>
        public readonly record struct FolderMetrics(float ItemStartPosY, float HierarchyGap, int MaxDisplayedChildren);

        /// <summary>
        /// What Apply did to a screen. It holds the item count, the folder count and the arrows
        /// left at the authored position (no FolderConst supplied). It also counts the template
        /// tint writes that were not applied and the frame tints that were cleared.
        /// </summary>
        public readonly record struct Report(bool TemplateFound, int Items, int Dressed, int Cloned, int Folders, int ArrowsUnplaced, int TintWritesDropped, int TintsCleared);

        public static string Describe(Report report)
        {
            // The checks run in order: no template, then no root item, then the summary. Only a
            // report from a completed walk reaches the summary.
            if (!report.TemplateFound)
            {
                return "no MenuItemTemplate on this screen";
            }
            if (report.Items == 0)
            {
                return "MenuItemTemplate found but no 'Root' item under the layer";
            }
            // Nothing is copied when the template lacks an Icon or every piece is missing. In that
            // case the summary gives only the item count.
            string head = report.Cloned == 0
                ? $"{report.Items} item(s) found, nothing cloned — the template carries no pieces"
                : $"{report.Dressed} of {report.Items} item(s) dressed, {report.Cloned} node(s) cloned";
            if (report.Folders > 0)
            {
                head += $", {report.Folders} folder(s)";
            }
            if (report.ArrowsUnplaced > 0)
            {
                head += $", {report.ArrowsUnplaced} arrow(s) left at the authored position "
                      + "(no FolderConst supplied)";
            }
            if (report.TintsCleared > 0)
            {
                head += $", {report.TintsCleared} frame tint(s) cleared";
            }
            if (report.TintWritesDropped > 0)
            {
                head += $", {report.TintWritesDropped} tint write(s) not applied";
            }
            return head;
        }
    }
}
