using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Peldelix.Launcher.Core;

namespace Peldelix.Launcher
{
    /// <summary>
    /// Builds the content of the Welcome tab: status notices, the Change Log (the last
    /// commits to the Peldelix source) and the Credits, and formats each entry.
    /// </summary>
    public sealed class LauncherNews
    {
        /// Side of an avatar's texture, before it is scaled down to fit the row.
        private const int AvatarPixels = 64;

        /// How many avatars one load fetches and caches.
        private const int MostAvatars = 48;

        /// Shown until a contributor's avatar has arrived.
        private Texture2D _blankAvatar;

        /// What has been fetched so far, by login.
        private readonly Dictionary<string, Texture2D> _avatars =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        /// Bumped each time a load brings new avatars, so a finished layout is laid out once more.
        public int AvatarGeneration { get; private set; }

        /// A commit's headline, bigger than the rest of its block.
        private static int TitleSize => LauncherScale.Font(15);

        /// A commit's details, a deliberate step below the headline.
        private static int DetailSize => LauncherScale.Font(11);

        /// The rule between commits, quieter than the border round the page.
        private static Color Rule => new Color(LauncherTokens.Sepia, 0.35f);

        /// <summary>
        /// Show one line of a status instead of a table of entries.
        /// </summary>
        public static void WriteNotice(RichTextLabel body, string headline, string detail, bool isError = false)
        {
            Begin(body);
            body.PushColor(isError ? LauncherTokens.Crimson : LauncherTokens.SepiaInk);
            body.AddText(headline);
            body.Pop();
            // An empty detail leaves the headline on its own.
            if (detail.Length != 0)
            {
                body.Newline();
                body.PushFontSize(DetailSize);
                body.PushColor(LauncherTokens.SepiaInk);
                body.AddText(detail);
                body.PopAll();
            }
        }

        /// <summary>
        /// Lay the Change Log out: each commit's message, then a second line of who made it
        /// and when, then its sha — separated by a rule.
        /// </summary>
        public static void WriteChangeLog(RichTextLabel body, IReadOnlyList<GitCommit> commits)
        {
            Begin(body);
            for (var i = 0; i < commits.Count; i++)
            {
                var commit = commits[i];
                if (i != 0)
                {
                    // Rules go between commits only, never above the first one.
                    body.AddHr(100, 1, Rule);
                    body.Newline();
                }

                var headline = GitHubApi.SplitPullRequest(commit.Message, out var number);

                body.PushFontSize(TitleSize);
                body.PushColor(LauncherTokens.Walnut);
                body.AddText(headline);
                body.Pop();
                body.Pop();
                body.Newline();

                // At most three details are kept: date, author and pull request number. Each is
                // left out when empty.
                var details = new List<string>(3);
                if (commit.Date.Length != 0)
                {
                    details.Add(commit.Date);
                }
                if (commit.Author.Length != 0)
                {
                    details.Add(commit.Author);
                }
                if (number.Length != 0)
                {
                    details.Add("#" + number);
                }

                body.PushFontSize(DetailSize);
                body.PushColor(LauncherTokens.SepiaInk);
                // The separator follows the details only when there are some, so the sha never
                // comes after a lone dot.
                body.AddText(string.Join("  ·  ", details) + (details.Count != 0 ? "  ·  " : string.Empty));
                body.PushColor(LauncherTokens.GoldInk);
                body.AddText(commit.Sha);
                body.Pop();
                body.Pop();
                body.Pop();
                body.Newline();
            }
        }

        /// <summary>
        /// Lay the Credits out: a line saying how many contributors there are and that they
        /// are listed by contributions, then one row per contributor — their illustration,
        /// their login with their name beside it, and the number of their contributions.
        /// </summary>
        /// <remarks>
        /// The name is padded down to sit on the illustration's middle line — picture height
        /// minus the line's height, over two — and the contribution count is aligned to the
        /// right of the row.
        /// </remarks>
        public void WriteCredits(RichTextLabel body, IReadOnlyList<GitContributor> contributors)
        {
            var size = LauncherScale.Font(26);
            // Pads the name down to the avatar's middle. When Font returns its argument: (26 - 14
            // × 1.35) / 2 = (26 - 18.9) / 2 ≈ 3.55 px. The result is never below 0, so a line
            // taller than the picture is not pulled up.
            var y = Mathf.Max(0f, (size - LauncherScale.Font(14) * 1.35f) * 0.5f);
            var pad = LauncherScale.Px(4);
            Begin(body);

            body.PushFontSize(DetailSize);
            body.PushColor(LauncherTokens.SepiaInk);
            body.AddText(contributors.Count == 1
                ? "1 contributor"
                : contributors.Count + " contributors, by number of contributions");
            body.Pop();
            body.Pop();
            body.Newline();

            // Only the middle column expands. The avatar and the count shrink to their content,
            // and the login takes the rest of the width.
            body.PushTable(3);
            body.SetTableColumnExpand(0, false);
            body.SetTableColumnExpand(1, true);
            body.SetTableColumnExpand(2, false);

            foreach (var contributor in contributors)
            {
                body.PushCell();
                body.SetCellPadding(new Rect2(0f, pad, LauncherScale.Px(10), pad));
                body.AddImage(AvatarFor(contributor.Login), size, size);
                body.Pop();

                body.PushCell();
                body.SetCellPadding(new Rect2(0f, pad + y, LauncherScale.Px(8), pad));
                body.PushColor(LauncherTokens.Walnut);
                body.AddText(contributor.Login);
                body.Pop();
                // The name is left out when it is empty or equals the login ignoring case.
                if (contributor.Name.Length != 0
                    && !string.Equals(contributor.Name, contributor.Login, StringComparison.OrdinalIgnoreCase))
                {
                    body.PushColor(LauncherTokens.SepiaInk);
                    body.AddText("   " + contributor.Name);
                    body.Pop();
                }
                body.Pop();

                body.PushCell();
                body.SetCellPadding(new Rect2(0f, pad + y, 0f, pad));
                body.PushParagraph(HorizontalAlignment.Right);
                body.PushColor(LauncherTokens.SepiaInk);
                // N0 groups thousands by the current culture and shows no decimals.
                body.AddText(contributor.Contributions.ToString("N0"));
                body.Pop();
                body.Pop();
                body.Pop();
            }

            body.Pop();
        }

        /// <summary>
        /// Fetch the avatars, most-frequent contributors first, and call changed once all are
        /// in, if any arrived. An avatar that fails to load stays blank.
        /// </summary>
        public async Task LoadAvatarsAsync(IReadOnlyList<GitContributor> contributors, Action changed)
        {
            // Started together and awaited in order, so the downloads overlap.
            var tasks = new List<(string Login, Task<byte[]> Bytes)>();
            foreach (var contributor in contributors)
            {
                // The cap counts only downloads actually started. Contributors who are skipped or
                // already cached do not use up a place.
                if (tasks.Count == MostAvatars) break;
                if (contributor.AvatarUrl.Length == 0) continue;
                // Cached logins are never fetched again, so a repeat load asks only for the
                // avatars still missing.
                if (_avatars.ContainsKey(contributor.Login)) continue;
                // The size parameter is appended with "&" when the URL already has a query, and
                // with "?" when it has none.
                var url = contributor.AvatarUrl
                    + (contributor.AvatarUrl.Contains('?') ? "&" : "?")
                    + "s=" + AvatarPixels;
                tasks.Add((contributor.Login, GitHubApi.HttpGetBytesAsync(url)));
            }

            var loaded = false;
            // A slow download holds up the downloads after it here, but all of them are already
            // running. changed fires once, at the end.
            foreach (var (login, task) in tasks)
            {
                // This resumes on the captured context, so _avatars and changed are used from the
                // caller's context.
                var bytes = await task.ConfigureAwait(true);
                // A null result counts as a failed download. Anything 8 bytes or shorter cannot
                // hold an image signature. This check also keeps RoundTexture's reads of
                // bytes[0..3] in range.
                if (bytes == null || bytes.Length <= 8)
                {
                    continue;
                }
                // A failed decode is not cached. The login is then still missing from _avatars, so
                // a later load fetches it again.
                var texture = RoundTexture(bytes);
                if (texture != null)
                {
                    _avatars[login] = texture;
                    loaded = true;
                }
            }

            // Only a load that added at least one avatar bumps the generation and triggers a
            // relayout.
            if (loaded)
            {
                AvatarGeneration++;
                changed();
            }
        }

        /// <summary>
        /// Clear what was there.
        /// </summary>
        private static void Begin(RichTextLabel body)
        {
            body.Text = string.Empty;
            body.Clear();
        }

        /// <summary>
        /// The blank disc is built on first use and then shared by every row still waiting.
        /// </summary>
        private Texture2D AvatarFor(string login)
            => _avatars.TryGetValue(login, out var avatar) ? avatar : _blankAvatar ??= BlankAvatar();

        /// <summary>
        /// Turn downloaded bytes into a texture, cut to a disc. The image is resized to a
        /// fixed square first.
        /// </summary>
        private static Texture2D RoundTexture(byte[] bytes)
        {
            var image = new Image();
            // Only PNG and JPEG are recognised, by their leading signature bytes. Other formats
            // are dropped here, before any decoder runs.
            var isPng = bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;
            var isJpg = bytes[0] == 0xFF && bytes[1] == 0xD8;
            if (!isPng && !isJpg)
            {
                return null;
            }
            var error = isPng ? image.LoadPngFromBuffer(bytes) : image.LoadJpgFromBuffer(bytes);
            if (error != Error.Ok || image.IsEmpty())
            {
                return null;
            }

            // CutDisc expects 4 bytes per pixel and exactly side × side pixels. The conversion and
            // the resize make GetData match both.
            image.Convert(Image.Format.Rgba8);
            image.Resize(AvatarPixels, AvatarPixels, Image.Interpolation.Lanczos);
            var pixels = image.GetData();
            CutDisc(pixels, AvatarPixels);
            return ImageTexture.CreateFromImage(
                Image.CreateFromData(AvatarPixels, AvatarPixels, false, Image.Format.Rgba8, pixels));
        }

        /// <summary>
        /// A faint sepia disc, drawn while an avatar has not arrived yet.
        /// </summary>
        private static Texture2D BlankAvatar()
        {
            var pixels = new byte[AvatarPixels * AvatarPixels * 4];
            var colour = LauncherTokens.Sepia;
            for (var i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = (byte)colour.R8;
                pixels[i + 1] = (byte)colour.G8;
                pixels[i + 2] = (byte)colour.B8;
                pixels[i + 3] = 0x6E;
            }
            CutDisc(pixels, AvatarPixels);
            return ImageTexture.CreateFromImage(
                Image.CreateFromData(AvatarPixels, AvatarPixels, false, Image.Format.Rgba8, pixels));
        }

        /// <summary>Clear pixels outside the largest disc that fits the image, antialiased.</summary>
        private static void CutDisc(byte[] rgba, int side)
        {
            // Pixel centres sit on whole coordinates, so the disc's centre is (side - 1) / 2 and
            // its radius is side / 2. For 64 that is 31.5 and 32.
            var center = (side - 1) * 0.5f;
            var radius = side * 0.5f;
            for (var y = 0; y < side; y++)
            {
                for (var x = 0; x < side; x++)
                {
                    var distance = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                    // Pixels more than one pixel inside the radius keep their alpha, and pixels
                    // past it lose it. The edge pixel (0, 31) is about 31.504 from the centre, so
                    // its coverage is about 0.496. The corner (0, 0) is about 44.5 away, so its
                    // coverage is 0.
                    var coverage = Mathf.Clamp(radius - distance, 0f, 1f);
                    // Alpha is the fourth byte of each Rgba8 pixel.
                    const int alpha = 3;
                    // This scales the existing alpha rather than setting it, so the blank avatar's
                    // partial alpha stays partial inside the disc.
                    rgba[(y * side + x) * 4 + alpha] = (byte)(rgba[(y * side + x) * 4 + alpha] * coverage);
                }
            }
        }
    }
}
