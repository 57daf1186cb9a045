using Godot;

using Peldelix.Core;
using Peldelix.Host;

namespace Peldelix.Ui;

/// <summary>
/// One programme's owned chrome books, which the title couplet and every front-end
/// driver reconcile rather than each guarding its own.
/// </summary>
public sealed class Engine_UiBookSet
{
    /// <summary>
    /// The page that hosts the client's own tree.
    /// </summary>
    public const uint HostOnlyScreenId = 1000;

    /// <summary>
    /// The title menu.
    /// </summary>
    public const uint TitleScreenId = 1011;

    /// <summary>The host's shared presentation.</summary>
    public Engine_UiPresentationHost? Host { get; set; }

    /// <summary>The dispatched registry, for the book's own meters and text.</summary>
    public Func<Engine_HudValues>? Registry { get; set; }

    /// <summary>
    /// Raised when an owned book's behaviour fires, with the presentation the book belongs to.
    /// </summary>
    public Action<string, Engine_UiBehaviourEvents.Fired>? BehaviourFired { get; set; }

    /// <summary>The live book for a screen, or null when it has none.</summary>
    public Engine_UiOwnedBook? Book(uint screenId) =>
        _books.TryGetValue(screenId, out var book) && GodotObject.IsInstanceValid(book) ? book : null;

    /// <summary>Remembers a book this set did not build, such as one the title couplet prebuilt.</summary>
    public void Keep(uint screenId, Engine_UiOwnedBook book) => _books[screenId] = book;

    /// <summary>Forgets everything, for a new session which rebuilds rather than reusing yesterday's nodes.</summary>
    public void ForgetAll()
    {
        // Only the books and the build list are dropped. The bookless, tried and prebuilt records
        // persist.
        _books.Clear();
        _made.Clear();
    }

    /// <summary>
    /// Releases the back layer when the couplet leaves the front end.
    ///
    /// Front-end presentations are exempt from joint-set spare claims, so the
    /// back layer keeps its book with PageDraw on and still tints over the
    /// in-game book. When the couplet hands off, the reconcile skips those
    /// presentations and would leave the back id stranded; this clears the
    /// stranded id so the in-game reconcile claims that book normally.
    /// </summary>
    public void ReleaseFrontEnd() => FrontEndBookId = 0;

    /// <summary>
    /// Builds a screen's owned book. Null when its presentation has no book of its
    /// own to show on, which is whenever the chrome layer declines the address
    /// rather than when the screen is unknown.
    /// </summary>
    public Engine_UiOwnedBook? Ensure(uint screenId, string presentation)
    {
        var template = Host is null ? null : Engine_UiTemplates.Screen(screenId);
        // A null Host yields a null template here, so the Host! below cannot be null.
        if (template is not { ChromeUnits.Count: > 0 })
            return null;
        var theme = Host!.PatternBookFor(presentation);
        var document = Host.DocumentFor(presentation);
        if (theme is null || document is null)
            return null;

        // The book starts hidden; only a drive makes it visible.
        var book = new Engine_UiOwnedBook
        {
            Name = $"OwnedBook{screenId}",
            Template = template,
            Book = theme,
            Document = document,
            Visible = false,
            ResolveTexture = hash =>
            {
                // The texture names are read at each call, not captured, so a later replacement on
                // the host is seen. An unresolved hash gives a null texture.
                var names = Host.TextureNames;
                return names is not null && names.TryResolve(hash, out var name)
                    ? Host.LoadTexture(name)
                    : null;
            },
            NameTexture = hash =>
            {
                var names = Host.TextureNames;
                return names is not null && names.TryResolve(hash, out var name) ? name : null;
            },
        };
        Wire(book);
        // The presentation is captured so listeners learn which presentation's book fired.
        book.BehaviourFired = fired => BehaviourFired?.Invoke(presentation, fired);
        // Pages the template marks as owned elsewhere are suppressed before Build runs.
        foreach (var page in template.OwnedElsewhere)
            book.Suppressed.Add(page);

        using (Engine_FramePhases.Measure("ui.book.build"))
        {
            book.Build();
            book.DriveFrames();
        }
        // The book joins the menu layer only once it is built and framed.
        Host.MenuLayer.AddChild(book);
        // The presentation is recorded so Retire can free the book when that presentation retires.
        _made.Add((book, presentation));
        return book;
    }

    /// <summary>
    /// Builds at most one chrome book the current phase can draw, ahead of the
    /// moment anyone asks for it.
    /// </summary>
    public bool PrebuildOne()
    {
        if (Host is null)
            return false;
        foreach (var template in Engine_UiTemplates.Screens)
        {
            var id = template.ScreenId;
            // _prebuildTried is tested after Wants, so a screen not yet wanted is not marked as
            // tried. ForgetAll leaves this record alone, so each screen is tried at most once for
            // the life of the set.
            if (template.ChromeUnits.Count == 0
                || template.Presentation.Length == 0
                || Engine_TitleGame.Active.IsFrontEndPresentation(template.Presentation)
                || _bookless.Contains(id)
                || !Engine_UiBookPrebuild.Wants(template.Name)
                || !_prebuildTried.Add(id)
                || Book(id) is not null)
                continue;
            var book = Ensure(id, template.Presentation);
            if (book is not null)
            {
                _prebuilt[id] = (book, template.Presentation);
                GD.Print($"[owned-book] '{template.Name}' prebuilt for screen {id} " +
                    $"('{template.Presentation}') ahead of its first open");
            }
            // An attempt counts even when Ensure declined, so each call builds at most one book.
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true when there is nothing to build or the book is already live. It returns false
    /// only when Ensure declined. The book goes straight into _books, not into _prebuilt.
    /// </summary>
    public bool PrebuildFrontEnd(string presentation)
    {
        if (Host is null)
            return true;
        var template = Engine_UiTemplates.ScreenFor(presentation);
        if (template is not { ChromeUnits.Count: > 0 })
            return true;

        if (_books.TryGetValue(template.ScreenId, out var existing)
            && GodotObject.IsInstanceValid(existing))
            return true;

        var book = Ensure(template.ScreenId, presentation);
        if (book is null)
            return false;
        _books[template.ScreenId] = book;
        return true;
    }

    /// <summary>
    /// Takes a book PrebuildOne already built for this screen, when it was built
    /// for the same presentation this screen is drawn at now; a differing
    /// presentation declines the claim, and the caller builds afresh.
    /// </summary>
    public Engine_UiOwnedBook? ClaimPrebuilt(uint screenId, string presentation)
    {
        // The entry is removed even when the claim is declined. The book stays in _made and is
        // freed when its presentation retires.
        if (!_prebuilt.Remove(screenId, out var held))
            return null;
        return GodotObject.IsInstanceValid(held.Book)
            && !held.Book.IsQueuedForDeletion()
            && string.Equals(held.Presentation, presentation, StringComparison.OrdinalIgnoreCase)
                ? held.Book
                : null;
    }

    /// <summary>Frees the books of every presentation retired this frame.</summary>
    public int Retire(System.Collections.Generic.ISet<string> presentations)
    {
        var freed = 0;
        // Walks backwards so RemoveAt does not shift entries still to be visited.
        for (var i = _made.Count - 1; i >= 0; i--)
        {
            var (book, presentation) = _made[i];
            // Dead entries are pruned whatever presentations are retiring.
            if (!GodotObject.IsInstanceValid(book))
            {
                _made.RemoveAt(i);
                continue;
            }
            if (!presentations.Contains(presentation))
                continue;
            book.QueueFree();
            _made.RemoveAt(i);
            freed++;
        }

        // A book that is gone or queued for deletion is treated as absent, so the
        // next drive of its screen builds a fresh one.
        var dead = new System.Collections.Generic.List<uint>();
        foreach (var (screenId, book) in _books)
        {
            if (GodotObject.IsInstanceValid(book) && !book.IsQueuedForDeletion())
                continue;
            dead.Add(screenId);
        }
        foreach (var screenId in dead)
        {
            _books.Remove(screenId);
            // Clearing the id makes the next DriveFrontEnd count as a handoff.
            if (screenId == FrontEndBookId)
                FrontEndBookId = 0;
        }
        return freed;
    }

    /// <summary>Drives one presentation's owned book from the screen the front end is drawing.</summary>
    private void Drive(uint screenId, Engine_UiDrawnPresentation? drawn, uint address = 0)
    {
        // An empty presentation lets no book be built below. An existing book is still driven.
        var presentation = drawn?.Name
            ?? Engine_UiTemplates.Screen(screenId)?.Presentation
            ?? string.Empty;
        _books.TryGetValue(screenId, out var book);
        if (book is not null && !GodotObject.IsInstanceValid(book))
        {
            _books.Remove(screenId);
            book = null;
        }
        if (book is null && !_bookless.Contains(screenId))
        {
            // A screen with no chrome units has nothing to feed a book, and
            // remembering that spares the lookup on every later frame.
            var template = Engine_UiTemplates.Screen(screenId);
            // This memo is never cleared, not even by ForgetAll.
            if (template is not { ChromeUnits.Count: > 0 })
                _bookless.Add(screenId);
            else if (presentation.Length > 0)
            {
                // A book prebuilt for the same presentation is claimed ahead of
                // building one afresh.
                book = ClaimPrebuilt(screenId, presentation) ?? Ensure(screenId, presentation);
                if (book is not null)
                    _books[screenId] = book;
            }
        }
        // The drawn node is hidden even when no book ends up driving it.
        if (drawn is not null && GodotObject.IsInstanceValid(drawn.Node))
            drawn.Node.Visible = false;
        if (book is null || !GodotObject.IsInstanceValid(book))
            return;
        if (drawn is not null && GodotObject.IsInstanceValid(drawn.Node))
        {
            // The book takes its depth from the drawn screen it belongs to.
            book.Position = new Vector3(0, 0, drawn.Node.Position.Z + 250);
        }
        book.Visible = true;
        // Zero keeps whatever address the book last had.
        if (address != 0)
            book.PresentationAddress = address;
        using (Engine_FramePhases.Measure("ui.book.live"))
        {
            Engine_UiDetailPages.FillOnDraw(screenId, book);
            book.SetRest();
        }
    }

    /// <summary>
    /// Drives the front-end screen's owned book.
    /// </summary>
    public bool DriveFrontEnd(string presentation)
    {
        if (Host is null)
            return false;
        var template = Engine_UiTemplates.ScreenFor(presentation);
        if (template is not { ChromeUnits.Count: > 0 })
            return false;
        var screenId = template.ScreenId;

        if (_books.TryGetValue(screenId, out var book) && !GodotObject.IsInstanceValid(book))
        {
            _books.Remove(screenId);
            book = null;
        }
        if (book is null)
        {
            book = Ensure(screenId, presentation);
            if (book is null)
                return false;
            _books[screenId] = book;
        }

        // A handoff happens when ownership moves to this screen or the book was hidden. Otherwise
        // SetRest runs only on a changed or first guest frame.
        var handoff = FrontEndBookId != screenId || !book.Visible;
        book.Position = Vector3.Zero;
        book.Visible = true;
        book.PresentationAddress = HostBridge.FrontEndPresentation();
        FrontEndBookId = screenId;
        if (handoff || Engine_GuestFrame.Changed || Engine_GuestFrame.Frame == 0)
            book.SetRest();

        // Two presentations do not both own the screen: every other front-end
        // book stands down.
        foreach (var (id, other) in _books)
        {
            if (id == screenId || !GodotObject.IsInstanceValid(other))
                continue;
            var pres = Engine_UiTemplates.Screen(id);
            if (pres is not null && Engine_TitleGame.Active.IsFrontEndPresentation(pres.Presentation))
                other.Visible = false;
        }

        return true;
    }

    /// <summary>Which book backs the front end right now, so the others can stand down.</summary>
    public uint FrontEndBookId { get; private set; }

    /// <summary>
    /// One point where the draw path's current answer becomes the owned books'.
    ///
    /// Runs after the draw has frozen its presentations for the frame, so what it
    /// reads is what is actually on screen rather than what is about to become it.
    /// </summary>
    public void Drive(IReadOnlyDictionary<uint, Engine_UiDrawnPresentation> drawn, bool revealed)
    {
        if (Host is null)
            return;

        // The same set is reused every frame instead of a fresh allocation.
        var driven = _standing;
        driven.Clear();
        if (revealed)
        {
            var standing = Engine_UiSource.Current.GetInGameScreens();
            var owned = standing?.Owned;
            // No standing list gives -1, which becomes uint.MaxValue, the same marker used for an
            // unknown screen below.
            var current = (uint)(standing.HasValue ? (int)standing.Value.Current : -1);
            var display = Engine_UiSource.Current.DisplayBoxScreen();
            foreach (var (address, drawnPresentation) in drawn)
            {
                // Owned first: when two screens share a presentation the standing
                // list knows which one asked for this address.
                var screenId = owned is not null && owned.TryGetValue(address, out var mine)
                    ? (uint)mine
                    : Engine_UiTemplates.ScreenFor(drawnPresentation.Name)?.ScreenId ?? uint.MaxValue;
                // Screen 0 and the no-screen marker are never driven.
                if (screenId == 0 || screenId == uint.MaxValue)
                    continue;
                // Every recognised drawn node is hidden, including those whose screens are skipped
                // just below.
                if (GodotObject.IsInstanceValid(drawnPresentation.Node))
                    drawnPresentation.Node.Visible = false;
                // The host screens, and the game's own current and display-box
                // owners. Other menu screens stay with the debug drawer.
                if (screenId < HostOnlyScreenId
                    && screenId != current
                    && screenId != display)
                    continue;
                Drive(screenId, drawnPresentation, address);
                driven.Add(screenId);
            }
            // The current and display-box screens that draw their rest from a
            // file still get their book when nothing drawn names them.
            foreach (var screenId in new[] { current, display })
            {
                // Only in-game screens below HostOnlyScreenId qualify, and only if the address
                // loop left them undriven.
                if (screenId == 0 || screenId == uint.MaxValue || screenId >= HostOnlyScreenId || driven.Contains(screenId))
                    continue;
                var screen = Engine_UiTemplates.Screen(screenId);
                if (screen is { RestFromFile: true })
                {
                    Drive(screenId, null);
                    driven.Add(screenId);
                }
            }
        }
        // Every owned book nothing drove this frame is hidden, except the
        // front-end owner's.
        foreach (var (screenId, book) in _books)
            if (screenId != FrontEndBookId && !driven.Contains(screenId) && GodotObject.IsInstanceValid(book))
                book.Visible = false;
    }

    /// <summary>Points a book's registry reads at the dispatched registry.</summary>
    public void Wire(Engine_UiOwnedBook book)
    {
        // The registry is fetched on every read, so a swapped registry takes effect at once. A
        // null registry reads as null, false or 0.
        book.RegistryText = hash => Registry?.Invoke()?.Text(new Engine_HudValues.Handle(string.Empty, hash));
        book.RegistrySlide = (registry, hash) => Registry?.Invoke()?.RegistrySlide(registry, hash);
        book.RegistryPlayed = (registry, hash) => Registry?.Invoke()?.RegistryPlayed(registry, hash) ?? false;
        book.RegistryGeneration = () => Registry?.Invoke()?.RegistryGeneration ?? 0;
        book.RegistryImage = hash => Registry?.Invoke()?.RegistryImage(hash);
        book.RegistryMeter = hash => Registry?.Invoke()?.Meter(new Engine_HudValues.Handle(string.Empty, hash));
    }

    private readonly Dictionary<uint, Engine_UiOwnedBook> _books = new();
    private readonly List<(Engine_UiOwnedBook Book, string Presentation)> _made = new();
    private readonly HashSet<uint> _standing = new();
    // Screens known to have no chrome units, and so no book.
    private readonly HashSet<uint> _bookless = new();
    private readonly HashSet<uint> _prebuildTried = new();
    // Books prebuilt ahead of their first open, with the presentation each was
    // built for.
    private readonly Dictionary<uint, (Engine_UiOwnedBook Book, string Presentation)> _prebuilt = new();
}
