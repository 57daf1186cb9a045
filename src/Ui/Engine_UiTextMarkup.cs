/*
 * Defines the markup that display strings carry, one tag table per game, and turns a string into a
 * flat list of runs. Each Vocabulary wraps one tag table: its Find scans that table by exact name,
 * and its Split hands the string to the recursive Parse. Parse walks the text from left to right,
 * emitting plain text, line breaks and icons in order, and recursing into the body of each colour
 * tag with that tag's colour and code. The static Find and Split go through whatever vocabulary
 * Engine_UiTextContract.Active.Markup holds, while DrawSize and ResourceKey turn a tag into an
 * on-screen size and a texture key.
 */
using System;
using System.Collections.Generic;

using Godot;

using Peldelix.Core;

namespace Peldelix.Ui;

/// <summary>
/// The display text's markup vocabulary: each game's tags, the colours
/// and icons they stand for, and the splitter that reads a display string.
/// </summary>
public static class Engine_UiTextMarkup
{
    /// <summary>
    /// Decides which branch Parse takes for a recognised tag: a colour tag encloses a body up to
    /// its closing tag, while the other two kinds stand alone.
    /// </summary>
    public enum Kind
    {
        /// <summary>
        /// Paired: the text up to the matching closing tag takes this tag's colour and code.
        /// </summary>
        Colour,
        /// <summary>
        /// Parse emits a break run for it whose Tag is null, so a consumer reads Break rather than
        /// the tag itself.
        /// </summary>
        LineBreak,
        /// <summary>
        /// Unpaired: Parse emits a run carrying the tag itself, along with the surrounding colour
        /// and code.
        /// </summary>
        Icon,
    }

    /// <summary>
    /// One markup tag.
    /// </summary>
    /// <param name="Name">The bare name between the angle brackets.</param>
    /// <param name="Code">The display code it lowers to.</param>
    /// <param name="Kind">Whether it paints, breaks, or draws an icon.</param>
    /// <param name="Texture">
    /// An icon's texture path within the game's pack, game case, no extension.
    /// </param>
    /// <param name="Colour">A colour tag's colour.</param>
    /// <param name="DoubleWidth">
    /// Whether an icon is drawn twice as wide as its height.
    /// </param>
    public readonly record struct Tag(
        string Name,
        int Code,
        Kind Kind,
        string Texture,
        Color Colour,
        bool DoubleWidth);

    /// <summary>
    /// One game's markup tags and the way to read a display.
    /// </summary>
    public sealed class Vocabulary
    {
        /// <summary>Fable 2's vocabulary.</summary>
        public static readonly Vocabulary Fable2 = new(Fable2Tags);

        /// <summary>Fable 3's vocabulary.</summary>
        public static readonly Vocabulary Fable3 = new(Fable3Tags);

        /// <summary>
        /// The array in declared order, which is the order Find relies on when two tags share a
        /// name.
        /// </summary>
        public IReadOnlyList<Tag> Tags
            => _tags;

        /// <summary>
        /// Returns the matching tag, or null when no tag has this exact name; the comparison is
        /// ordinal, so "B" or "br " with a trailing space does not match.
        /// </summary>
        public Tag? Find(string run)
        {
            // Stays null through the whole loop when nothing matches.
            Tag? found = null;

            // Later tags win.
            foreach (Tag tag in _tags)
            {
                // The scan does not stop at the first hit. Fable 2's table lists rightup.img at
                // codes 12 and 29, so the second assignment leaves code 29 as the result.
                if (string.Equals(tag.Name, run, StringComparison.Ordinal))
                {
                    found = tag;
                }
            }

            return found;
        }

        /// <summary>
        /// Builds a new list on every call, so callers may keep or change it.
        /// </summary>
        public List<Run> Split(string display)
        {
            // Parse appends into this list as it goes, and an empty display comes back as an empty
            // list. Only "\n" is rewritten, so in "a\r\nb" the "\r" stays at the end of the text
            // run "a\r".
            List<Run> runs = [];

            // A new line reads as a line break tag.
            Parse(this, display.Replace("\n", "<br>"), null, 0, runs, 0);
            return runs;
        }

        /// <summary>
        /// Private, so the two static vocabularies above are the only instances the shown code
        /// creates; the array is held by reference, not copied.
        /// </summary>
        private Vocabulary(Tag[] tags)
            => _tags = tags;

        /// <summary>
        /// Never reassigned after construction.
        /// </summary>
        private readonly Tag[] _tags;
    }

    /// <summary>One displayed run: dialogue text, or a markup tag.</summary>
    /// <param name="Text">A text run's text; empty for a tag.</param>
    /// <param name="Tag">A tag's tag; null for a text run.</param>
    /// <param name="Colour">
    /// The colour an enclosed text run displays in, colour tags nesting.
    /// </param>
    /// <param name="Break">Whether this is a line break.</param>
    public readonly record struct Run(
        string Text,
        Tag? Tag,
        Color? Colour,
        bool Break,
        int Code = 0);

    /// <summary>
    /// Godot colours take red, green, blue and alpha in the 0 to 1 range. These fields must stay
    /// above the tag tables: static field initializers run in text order, so a table declared
    /// before its colours would read them as default, transparent black.
    /// </summary>
    private static readonly Color Crimson = new(0.75f, 0f, 0f, 1f);
    private static readonly Color Green = new(0f, 0.39f, 0f, 1f);
    private static readonly Color Blue = new(0.4f, 0.4f, 1f, 1f);
    private static readonly Color Gold = new(1f, 0.88f, 0.5f, 1f);

    /// <summary>
    /// Fable 2's markup tags: colours 1 through 5, icons 6 through 46
    /// and a line break at 11.
    /// </summary>
    private static readonly Tag[] Fable2Tags =
    [
        new("b", 1, Kind.Colour, "", Crimson, false),
        new("s1", 2, Kind.Colour, "", Crimson, false),
        new("s2", 3, Kind.Colour, "", Green, false),
        new("s3", 4, Kind.Colour, "", Blue, false),
        new("s4", 5, Kind.Colour, "", Gold, false),
        new("a_img", 6, Kind.Icon,
            "art\\gui\\controller\\icon_button_a", default, false),
        new("b_img", 7, Kind.Icon,
            "art\\gui\\controller\\icon_button_b", default, false),
        new("x_img", 8, Kind.Icon,
            "art\\gui\\controller\\icon_button_x", default, false),
        new("y_img", 9, Kind.Icon,
            "art\\gui\\controller\\icon_button_y", default, false),
        new("gold_img", 10, Kind.Icon,
            "art\\gui\\controller\\icon_gold_coin", default, false),
        new("br", 11, Kind.LineBreak, "", default, false),
        new("rightup.img", 12, Kind.Icon,
            "art\\gui\\controller\\24x24\\RightUp", default, false),
        new("start.img", 13, Kind.Icon,
            "art\\gui\\controller\\24x24\\Start", default, false),
        new("back.img", 14, Kind.Icon,
            "art\\gui\\controller\\24x24\\Back", default, false),
        new("dpad.img", 15, Kind.Icon,
            "art\\gui\\controller\\24x24\\DPad", default, false),
        new("left.img", 16, Kind.Icon,
            "art\\gui\\controller\\24x24\\Left", default, false),
        new("leftbutton.img", 17, Kind.Icon,
            "art\\gui\\controller\\24x24\\LeftButton", default, false),
        new("leftdown.img", 18, Kind.Icon,
            "art\\gui\\controller\\24x24\\LeftDown", default, false),
        new("leftleft.img", 19, Kind.Icon,
            "art\\gui\\controller\\24x24\\LeftLeft", default, false),
        new("leftright.img", 20, Kind.Icon,
            "art\\gui\\controller\\24x24\\LeftRight", default, false),
        new("lefttrigger.img", 21, Kind.Icon,
            "art\\gui\\controller\\24x24\\LeftTrigger", default, false),
        new("leftup.img", 22, Kind.Icon,
            "art\\gui\\controller\\LeftUp", default, false),
        new("right.img", 23, Kind.Icon,
            "art\\gui\\controller\\24x24\\Right", default, false),
        new("rightbutton.img", 24, Kind.Icon,
            "art\\gui\\controller\\24x24\\RightButton", default, false),
        new("rightdown.img", 25, Kind.Icon,
            "art\\gui\\controller\\24x24\\RightDown", default, false),
        new("rightleft.img", 26, Kind.Icon,
            "art\\gui\\controller\\24x24\\RightLeft", default, false),
        new("rightright.img", 27, Kind.Icon,
            "art\\gui\\controller\\24x24\\RightRight", default, false),
        new("righttrigger.img", 28, Kind.Icon,
            "art\\gui\\controller\\24x24\\RightTrigger", default, false),
        new("rightup.img", 29, Kind.Icon,
            "art\\gui\\controller\\24x24\\RightUp", default, false),
        new("star-1.img", 30, Kind.Icon,
            "art\\gui\\controller\\24x24\\star-1", default, true),
        new("star-2.img", 31, Kind.Icon,
            "art\\gui\\controller\\24x24\\star-2", default, true),
        new("star-3.img", 32, Kind.Icon,
            "art\\gui\\controller\\24x24\\star-3", default, true),
        new("star-4.img", 33, Kind.Icon,
            "art\\gui\\controller\\24x24\\star-4", default, true),
        new("star-5.img", 34, Kind.Icon,
            "art\\gui\\controller\\24x24\\star-5", default, true),
        new("good_img", 35, Kind.Icon,
            "art\\gui\\wheelicons\\splashopinions\\opinion_morality", default, false),
        new("evil_img", 36, Kind.Icon,
            "art\\gui\\wheelicons\\splashopinions\\opinion_evil", default, false),
        new("hate_img", 37, Kind.Icon,
            "art\\gui\\wheelicons\\splashopinions\\opinion_hate", default, false),
        new("fear_img", 38, Kind.Icon,
            "art\\gui\\wheelicons\\splashopinions\\opinion_fear", default, false),
        new("ugly_img", 39, Kind.Icon,
            "art\\gui\\wheelicons\\splashopinions\\opinion_ugly", default, false),
        new("love_img", 40, Kind.Icon,
            "art\\gui\\wheelicons\\splashopinions\\opinion_love", default, false),
        new("funny_img", 41, Kind.Icon,
            "art\\gui\\wheelicons\\splashopinions\\opinion_ridiculousness", default, false),
        new("attractive_img", 42, Kind.Icon,
            "art\\gui\\wheelicons\\splashopinions\\opinion_attractiveness", default, false),
        new("bullet.img", 43, Kind.Icon,
            "art\\gui\\controller\\24x24\\bullet", default, false),
        new("motif.img", 44, Kind.Icon,
            "art\\gui\\controller\\24x24\\motif", default, false),
        new("exclamation.img", 45, Kind.Icon,
            "art\\gui\\controller\\24x24\\exclamation", default, false),
        new("e.img", 46, Kind.Icon,
            "art\\gui\\controller\\24x24\\Extendable", default, false),
    ];

    // Fable 2's icon folders.
    private const string Controller = @"art\gui\controller\";
    /// <summary>
    /// Fable 3's star and e.img entries also build on this Fable 2 folder rather than on a
    /// gui_memmount one.
    /// </summary>
    private const string Small = @"art\gui\controller\24x24\";
    private const string Opinion = @"art\gui\wheelicons\splashopinions\opinion_";

    // Fable 3's icon folders.
    private const string F3Buttons = @"art\gui_memmount\HUDAssests\Version4\Buttons\";
    /// <summary>
    /// Fable 3 appends "24x24\" to it for most stick directions, but leftup.img uses it bare.
    /// </summary>
    private const string F3Controller = @"art\gui_memmount\controller\";
    /// <summary>
    /// Holds Fable 3's bullet, motif and exclamation icons.
    /// </summary>
    private const string F3Small = @"art\gui_memmount\controller\24x24\";
    private const string F3Opinion =
        @"art\gui_memmount\wheelicons\splashopinions\opinion_";
    /// <summary>
    /// Only the dog whistle icon sits directly in this folder; the other collectables use the
    /// collectables subfolder below.
    /// </summary>
    private const string F3Slide =
        @"art\gui_memmount\hudassests\version4\middleelements\slideinnotification\";
    /// <summary>
    /// The same prefix as F3Slide with "collectables\" appended, written out as its own literal.
    /// </summary>
    private const string F3Collectable =
        @"art\gui_memmount\hudassests\version4\middleelements\slideinnotification\"
        + @"collectables\";

    /// <summary>
    /// Nearly the same as F3Red, differing only by rounding.
    /// </summary>
    private static readonly Color F3Bold = new(0.78f, 0.26f, 0.3f, 1f);
    private static readonly Color F3Red = new(0.78431374f, 0.2627451f, 0.3019608f, 1f);
    private static readonly Color F3Green = new(0.69411767f, 0.8784314f, 0.654902f, 1f);
    private static readonly Color F3Blue = new(0.654902f, 0.8039216f, 0.8784314f, 1f);
    private static readonly Color F3Gold = new(0.94509804f, 0.7882353f, 0.4509804f, 1f);
    /// <summary>
    /// A mid grey at half alpha, so s5 text draws partly transparent.
    /// </summary>
    private static readonly Color F3Faint = new(0.5f, 0.5f, 0.5f, 0.5f);

    /// <summary>
    /// Fable 3's markup tags: colours 1 through 7, icons 8 through 65
    /// and a line break at 13.
    /// </summary>
    private static readonly Tag[] Fable3Tags =
    [
        new("b", 1, Kind.Colour, "", F3Bold, false),
        new("s1", 2, Kind.Colour, "", F3Red, false),
        new("s2", 3, Kind.Colour, "", F3Green, false),
        new("s3", 4, Kind.Colour, "", F3Blue, false),
        new("s4", 5, Kind.Colour, "", F3Gold, false),
        new("s5", 6, Kind.Colour, "", F3Faint, false),
        new("s6", 7, Kind.Colour, "", F3Gold, false),
        new("a_img", 8, Kind.Icon,
            F3Buttons + @"A\24x24_NoRim\A_Complete", default, false),
        new("b_img", 9, Kind.Icon,
            F3Buttons + @"B\24x24_NoRim\B_Complete", default, false),
        new("x_img", 10, Kind.Icon,
            F3Buttons + @"X\24x24_NoRim\X_Complete", default, false),
        new("y_img", 11, Kind.Icon,
            F3Buttons + @"Y\24x24_NoRim\Y_Complete", default, false),
        new("gold_img", 12, Kind.Icon,
            @"Art\gui_memmount\hudassests\version4\lowerelements\infobox\CurrentcySmall",
            default, false),
        new("br", 13, Kind.LineBreak, "", default, false),
        new("rightup.img", 14, Kind.Icon,
            F3Controller + @"24x24\RightUp", default, false),
        new("start.img", 15, Kind.Icon,
            F3Buttons + @"Start\24x24_NoRim\Start_Complete", default, false),
        new("back.img", 16, Kind.Icon,
            F3Buttons + @"Back\24x24_NoRim\Back_Complete", default, false),
        new("dpad.img", 17, Kind.Icon,
            F3Buttons + @"Dpad\24x24_NoRim\Dpad_Complete", default, false),
        new("left.img", 18, Kind.Icon,
            F3Buttons + @"LeftStick\24x24_NoRim\LS_Complete", default, false),
        new("leftbutton.img", 19, Kind.Icon,
            F3Buttons + @"LeftButton\24x24_NoRim\LB_Complete", default, false),
        new("leftdown.img", 20, Kind.Icon,
            F3Controller + @"24x24\LeftDown", default, false),
        new("leftleft.img", 21, Kind.Icon,
            F3Controller + @"24x24\LeftLeft", default, false),
        new("leftright.img", 22, Kind.Icon,
            F3Controller + @"24x24\LeftRight", default, false),
        new("lefttrigger.img", 23, Kind.Icon,
            F3Buttons + @"LeftTrigger\24x24_NoRim\LT_Complete", default, false),
        new("leftup.img", 24, Kind.Icon,
            F3Controller + @"LeftUp", default, false),
        new("right.img", 25, Kind.Icon,
            F3Buttons + @"RightStick\24x24_NoRim\RS_Complete", default, false),
        new("rightbutton.img", 26, Kind.Icon,
            F3Buttons + @"RightButton\24x24_NoRim\RB_Complete", default, false),
        new("rightdown.img", 27, Kind.Icon,
            F3Controller + @"24x24\RightDown", default, false),
        new("rightleft.img", 28, Kind.Icon,
            F3Controller + @"24x24\RightLeft", default, false),
        new("rightright.img", 29, Kind.Icon,
            F3Controller + @"24x24\RightRight", default, false),
        new("righttrigger.img", 30, Kind.Icon,
            F3Buttons + @"RightTrigger\24x24_NoRim\RT_Complete", default, false),
        new("rightup.img", 31, Kind.Icon,
            F3Controller + @"24x24\RightUp", default, false),
        new("star-1.img", 32, Kind.Icon,
            Small + "star-1", default, true),
        new("star-2.img", 33, Kind.Icon,
            Small + "star-2", default, true),
        new("star-3.img", 34, Kind.Icon,
            Small + "star-3", default, true),
        new("star-4.img", 35, Kind.Icon,
            Small + "star-4", default, true),
        new("star-5.img", 36, Kind.Icon,
            Small + "star-5", default, true),
        new("good_img", 37, Kind.Icon,
            F3Opinion + "morality", default, false),
        new("evil_img", 38, Kind.Icon,
            F3Opinion + "evil", default, false),
        new("hate_img", 39, Kind.Icon,
            F3Opinion + "hate", default, false),
        new("fear_img", 40, Kind.Icon,
            F3Opinion + "fear", default, false),
        new("ugly_img", 41, Kind.Icon,
            F3Opinion + "ugly", default, false),
        new("love_img", 42, Kind.Icon,
            F3Opinion + "love", default, false),
        new("funny_img", 43, Kind.Icon,
            F3Opinion + "ridiculousness", default, false),
        new("attractive_img", 44, Kind.Icon,
            F3Opinion + "attractiveness", default, false),
        new("bullet.img", 45, Kind.Icon,
            F3Small + "bullet", default, false),
        new("motif.img", 46, Kind.Icon,
            F3Small + "motif", default, true),
        new("exclamation.img", 47, Kind.Icon,
            F3Small + "exclamation", default, false),
        new("e.img", 48, Kind.Icon,
            Small + "Extendable", default, false),

        // The collectables' slide-in notification icons.
        new("silver_key.img", 49, Kind.Icon,
            F3Collectable + "silverkey", default, false),
        new("gold_key.img", 50, Kind.Icon,
            F3Collectable + "goldkey", default, false),
        new("chicken.img", 51, Kind.Icon,
            F3Collectable + "chicken", default, false),
        new("guild_seal.img", 52, Kind.Icon,
            F3Collectable + "guildseal", default, false),
        new("book.img", 53, Kind.Icon,
            F3Collectable + "books", default, false),
        new("gnome.img", 54, Kind.Icon,
            F3Collectable + "gnomes", default, false),
        new("flower.img", 55, Kind.Icon,
            F3Collectable + "flowers", default, false),
        new("flower_red.img", 56, Kind.Icon,
            F3Collectable + "flowers_red", default, false),
        new("flower_blue.img", 57, Kind.Icon,
            F3Collectable + "flowers_blue", default, false),
        new("flower_green.img", 58, Kind.Icon,
            F3Collectable + "flowers_green", default, false),
        new("flower_purple.img", 59, Kind.Icon,
            F3Collectable + "flowers_purple", default, false),
        new("flower_yellow.img", 60, Kind.Icon,
            F3Collectable + "flowers_yellow", default, false),
        new("flower_orange.img", 61, Kind.Icon,
            F3Collectable + "flowers_orange", default, false),
        new("insult_letter.img", 62, Kind.Icon,
            F3Collectable + "insultletters", default, false),
        new("lantern.img", 63, Kind.Icon,
            F3Collectable + "lanterns", default, false),
        new("dog_whistle.img", 64, Kind.Icon,
            F3Slide + "dogwhistle", default, false),
        new("wolfs_bane.img", 65, Kind.Icon,
            F3Collectable + "wolfsbane", default, false),
    ];

    /// <summary>
    /// Equals the b tag's code in both tables.
    /// </summary>
    public const int OpaqueTag = 1;

    /// <summary>
    /// Matches br's code in Fable 2's table; Fable 3's br carries 13.
    /// </summary>
    public const int LineBreakCode = 11;

    public const int FirstPairedCode = 1;

    /// <summary>
    /// Together with FirstPairedCode it spans codes 1 to 5, which in Fable 2's table are exactly
    /// the colour tags b and s1 through s4; Fable 3's s5 and s6, at 6 and 7, lie outside it.
    /// </summary>
    public const int LastPairedCode = 5;

    /// <summary>
    /// Depth counts nested colour tags. Parse recurses through sixteen open levels and then adds
    /// the seventeenth tag's body as literal text, markup included.
    /// </summary>
    private const int MaxDepth = 16;

    /// <summary>
    /// Looks up a markup tag in the active game's vocabulary.
    /// </summary>
    public static Tag? Find(string run)
        => Engine_UiTextContract.Active.Markup.Find(run);

    /// <summary>
    /// A tag's rendered size at a line height: square, the double-width
    /// icons twice as wide.
    /// </summary>
    public static Vector2I DrawSize(Tag? tag, int lineHeight)
    {
        // One pixel is added to the line height, so a 20-pixel line gives 21 by 21, or 42 by 21
        // for a double-width icon.
        int unit = lineHeight + 1;
        // A null tag, a colour tag or a break tag falls through to the square size.
        return tag is { Kind: Kind.Icon, DoubleWidth: true }
            ? new Vector2I(2 * unit, unit)
            : new Vector2I(unit, unit)
        ;
    }

    /// <summary>The resource key of a tag's texture.</summary>
    public static uint ResourceKey(Tag tag)
        => Engine_GameHash.ResourcePath($"{tag.Texture}.tex");

    /// <summary>Splits a display string into text runs and tags.</summary>
    public static List<Run> Split(string display)
        => Engine_UiTextContract.Active.Markup.Split(display);

    /// <summary>
    /// Recursive descent over one string. Style and code are what every run emitted at this level
    /// carries, starting as null and 0 at the top, and into is shared by all levels, so runs come
    /// out in reading order.
    /// </summary>
    private static void Parse(
        Vocabulary vocabulary,
        string input,
        Color? style,
        int code,
        List<Run> into,
        int depth)
    {
        // Each pass consumes text up to and including one tag; a final stretch of plain text ends
        // the loop through the return below.
        while (input.Length > 0)
        {
            // Both searches start at the beginning of the remaining input, so the first '>' is
            // found even when it comes before the first '<'.
            int open = input.IndexOf('<');
            int close = input.IndexOf('>');

            // A '<' with no '>' after it never closes a tag: the rest of
            // the text speaks as itself.
            if (open < 0 || close < 0 || close <= open)
            {
                // The same happens when '>' comes first: in "5 > 3 <b>x</b>" the whole string, tag
                // included, becomes one plain run.
                into.Add(new Run(input, null, style, false, code));
                return;
            }

            // Text before the tag keeps the enclosing style; nothing is added when the tag opens
            // the input.
            if (open > 0)
            {
                into.Add(new Run(input[..open], null, style, false, code));
            }

            // Everything between the brackets is the name, so "< b>" yields " b", which finds
            // nothing and is dropped.
            string name = input[(open + 1) .. close];
            string after = input[(close + 1)..];

            // A tag not in the vocabulary is dropped.
            if (vocabulary.Find(name) is not Tag tag)
            {
                // Unmatched closing tags land here too: in "x</b>" the name "/b" is in neither
                // table, so the stray closer vanishes.
                input = after;
                continue;
            }

            if (tag.Kind == Kind.LineBreak)
            {
                // Carries the enclosing colour and code even though it has no text.
                into.Add(new Run(string.Empty, null, style, true, code));
                input = after;
                continue;
            }

            if (tag.Kind == Kind.Icon)
            {
                // The icon inherits the colour and code around it; for example, an icon inside
                // <s2> gets Green and code 3 under Fable 2.
                into.Add(new Run(string.Empty, tag, style, false, code));
                input = after;
                continue;
            }

            // An inner colour tag replaces the outer colour for its body rather than mixing with
            // it.
            Color colour = tag.Colour;
            string closingTag = $"</{name}>";
            // The first closer with the same name wins. In "<b>x<b>y</b>z</b>" the outer body ends
            // at the inner closer: x is crimson, the inner <b> finds no closer and takes "y", then
            // "z" is plain and the trailing </b> is dropped.
            int end = after.IndexOf(closingTag, StringComparison.Ordinal);
            // With no closer the body runs to the end of the input, and the loop ends after it.
            string body = end < 0 ? after : after[..end];

            if (depth < MaxDepth)
            {
                // The body's runs take this tag's colour and code.
                Parse(vocabulary, body, colour, tag.Code, into, depth + 1);
            }
            else
            {
                // Past the depth limit the body becomes one text run, so any tags inside it show
                // as literal characters.
                into.Add(new Run(body, null, colour, false, tag.Code));
            }

            // Skips past the closing tag so parsing resumes with the text that follows it.
            input = end < 0 ? string.Empty : after[(end + closingTag.Length) ..];
        }
    }
}
