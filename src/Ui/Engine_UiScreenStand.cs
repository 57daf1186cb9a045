/*
 * Shows one screen's presentation book at a time. Stand records the screen id, hides the previous
 * book and clears slide overrides. Tick can run every frame: when no valid book is held it looks
 * one up in the book set, or creates and keeps a new one, then shows it and restarts playback; on
 * every call it pushes the slide overrides and the entry-play flag. Books created here are tracked
 * so Clear can free them and return to the no-screen state.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Ui;

public sealed class Engine_UiScreenStand
{
    /// <summary>
    /// uint.MaxValue means no screen is stood, and Tick returns at once while it holds.
    /// </summary>
    public uint ScreenId { get; private set; } = uint.MaxValue;
    public Engine_UiOwnedBook? Book { get; private set; }
    public bool PlayEntries { get; set; } = true;
    public Dictionary<string, int> Slides { get; } = new(StringComparer.Ordinal);

    private readonly Engine_UiBookSet _books;
    /// <summary>
    /// Only books this stand created through Ensure are listed here, so Clear frees those and not
    /// books it merely found in the set.
    /// </summary>
    private readonly List<Engine_UiOwnedBook> _stood = new();

    public Engine_UiScreenStand(Engine_UiPresentationHost host)
    {
        _books = new Engine_UiBookSet { Host = host };
    }

    public static IEnumerable<Engine_UiScreenTemplate> Screens()
    {
        List<Engine_UiScreenTemplate> screens = new();
        // Only templates with chrome units and a presentation are offered, sorted by ascending
        // screen id.
        foreach (Engine_UiScreenTemplate s in Engine_UiTemplates.Screens)
            if (s.ChromeUnits.Count > 0 && s.Presentation.Length > 0) screens.Add(s);
        screens.Sort((a, b) => a.ScreenId.CompareTo(b.ScreenId));
        return screens;
    }

    public void Stand(uint screenId)
    {
        // The old book is hidden, not freed, and stays in the book set so a later Stand on that id
        // can reuse it.
        if (Book is { } old && GodotObject.IsInstanceValid(old)) old.Visible = false;
        ScreenId = screenId;
        Book = null;
        Slides.Clear();
        Tick();
    }

    public void Tick()
    {
        if (ScreenId == uint.MaxValue) return;
        Engine_UiScreenTemplate? template = Engine_UiTemplates.Screen(ScreenId);
        if (template == null) return;

        // Showing the book and restarting playback happen only when the book is first found or the
        // held node was freed.
        if (Book == null || !GodotObject.IsInstanceValid(Book))
        {
            Book = _books.Book(ScreenId);
            if (Book == null)
            {
                Engine_UiOwnedBook? fresh = _books.Ensure(ScreenId, template.Presentation);
                if (fresh != null)
                {
                    _books.Keep(ScreenId, fresh);
                    _stood.Add(fresh);
                    Book = fresh;
                }
            }
            // With no book found or created, this tick does nothing more and the next Tick tries
            // again.
            if (Book == null) return;
            Book.Visible = true;
            Book.RestartPlayback();
        }

        // No class pick on these screens pins the elected member.
        Book.HostSlides = Slides.Count > 0 ? Slides : null;
        Book.PlayEntries = PlayEntries;
        Book.SetRest();
    }

    public void Clear()
    {
        foreach (Engine_UiOwnedBook book in _stood)
            if (GodotObject.IsInstanceValid(book)) book.QueueFree();
        _stood.Clear();
        _books.ForgetAll();
        Book = null;
        ScreenId = uint.MaxValue;
        Slides.Clear();
    }

    public void Replay() => Book?.RestartPlayback();

    public IReadOnlyList<Owner> Owners()
    {
        List<Owner> owners = new();
        Engine_UiScreen? doc = Book?.Document;
        if (doc == null) return owners;

        // The content index form of the binding (hospital-files settles it):
        // root-level slides whose OwnerElement names an element not present.
        var byElement = new Dictionary<int, List<string>>();
        foreach (BgfSlide slide in doc.Document.Slides)
        {
            // Master slides and owner indices outside the node array are skipped, so the ordinal
            // lookup below stays in range.
            if (slide.IsMaster || slide.OwnerElement < 0
                || slide.OwnerElement >= doc.Nodes.Length) continue;
            if (!byElement.TryGetValue(slide.OwnerElement, out List<string>? names))
                byElement[slide.OwnerElement] = names = new List<string>();
            names.Add(slide.Name);
        }
        foreach (var (ordinal, names) in byElement)
        {
            string path = Engine_UiOwnedBook.DocumentPath(doc.Nodes[ordinal]);
            // An element whose document path is empty is reported as "(root)".
            owners.Add(new Owner(ordinal, path.Length == 0 ? "(root)" : path, names));
        }
        owners.Sort((a, b) => a.Ordinal.CompareTo(b.Ordinal));
        return owners;
    }

    public readonly record struct Owner(int Ordinal, string Path,
        IReadOnlyList<string> SlideNames);
}
