using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;

namespace Peldelix.Ui;

/// <summary>
/// The host's question and notice boxes. One question and one notice are up at a time. Others
/// wait in order behind them and are shown as the one up is answered, dismissed or withdrawn.
/// </summary>
public static class Engine_UiHostBoxes
{
    /// <summary>
    /// Title is null except for page questions. An empty Key means the question can never be
    /// withdrawn by key.
    /// </summary>
    private readonly record struct PendingQuestion(
        string Body, string? Title, Action<int> Answered, string? Accept, string? Cancel, string Key);

    private readonly record struct PendingNotice(string Body, Action<int>? Dismissed);

    /// <summary>
    /// Questions waiting behind the one up, in the order they were asked.
    /// </summary>
    private static readonly List<PendingQuestion> _questions = new();

    /// <summary>Notices waiting behind the one up, in the order they were told.</summary>
    private static readonly List<PendingNotice> _notices = new();

    private static Action<int>? _onQuestion;
    private static Action<int>? _onNotice;

    /// <summary>
    /// Non-null while a question is up. Ask uses this to decide whether to queue.
    /// </summary>
    public static string? Question { get; private set; }

    /// <summary>The caption of the accepting button of the question up, or null for the
    /// default.</summary>
    public static string? AcceptCaption { get; private set; }

    public static string? CancelCaption { get; private set; }

    /// <summary>
    /// The title of the question up, where it was asked as a page.
    /// </summary>
    public static string? PageTitle { get; private set; }

    public static string? Notice { get; private set; }

    /// <summary>
    /// The key of the question up. It is empty when none is up.
    /// </summary>
    private static string _key = string.Empty;

    /// <summary>
    /// Puts a question up.
    /// </summary>
    private static void Show(PendingQuestion next)
    {
        // Overwrites whatever is up. Callers only show a question when Question is null.
        Question = next.Body;
        PageTitle = next.Title;
        AcceptCaption = next.Accept;
        CancelCaption = next.Cancel;
        _onQuestion = next.Answered;
        _key = next.Key;
        GD.Print("[host-box] asked: " + next.Body);
    }

    private static void Show(PendingNotice next)
    {
        Notice = next.Body;
        _onNotice = next.Dismissed;
        GD.Print("[host-box] told: " + next.Body);
    }

    /// <inheritdoc cref="Ask(string, Action{int}, string, string, string)"/>
    public static void Ask(string body, Action onYes, Action? onNo = null, string key = "")
    {
        // Null captions mean the default buttons.
        Ask(body, answer =>
        {
            if (answer == 0) onYes();
            else if (answer == 1) onNo?.Invoke();
            // Withdrawn calls neither.
        }, null, null, key);
    }

    /// <summary>
    /// Ask with an explicit two-button row and one answer — 0 accepted, 1 declined, -1
    /// withdrawn — instead of two callbacks.
    /// </summary>
    public static void Ask(string body, Action<int> answered, string? accept, string? cancel,
        string key = "")
    {
        Ask(new PendingQuestion { Body = body, Answered = answered, Accept = accept, Cancel = cancel, Key = key });
    }

    /// <summary>
    /// Shows the question now, queues it behind the question up, or, on a title with no
    /// presenter, answers it as withdrawn.
    /// </summary>
    private static void Ask(PendingQuestion question)
    {
        // With no presenter, the answer -1 is delivered before Ask returns, and nothing is queued.
        if (!Engine_TitleGame.Active.PresentsHostBoxes)
        {
            GD.Print("[host-box] no presenter on this title: answered as withdrawn: " + question.Body);
            question.Answered?.Invoke(-1);
            return;
        }
        // Waiting questions are shown first in, first out.
        if (Question != null)
        {
            _questions.Add(question);
            GD.Print("[host-box] queued behind the question up: " + question.Body);
            return;
        }
        Show(question);
    }

    /// <summary>
    /// Ask a question with its own title.
    /// </summary>
    public static void AskPage(string title, string body, Action onYes, Action? onNo = null,
        string key = "")
    {
        Ask(new PendingQuestion
        {
            Body = body,
            Title = title,
            Answered = answer =>
            {
                if (answer == 0) onYes();
                else if (answer == 1) onNo?.Invoke();
            },
            Key = key,
        });
    }

    /// <summary>
    /// True while the question up is the one asked with this key. An empty key never matches.
    /// </summary>
    public static bool Asking(string key) => Question != null && key.Length != 0 && _key == key;

    /// <summary>Take the questions asked with this key down, because their presenter is gone.</summary>
    public static void Withdraw(string key)
    {
        // Queued questions with this key go too, so they never surface later.
        if (key.Length != 0)
        {
            // An empty key removes nothing, so keyless questions are never swept away.
            _questions.RemoveAll(q => q.Key == key);
        }
        // Queued matches are already gone. The one up comes down only if its key matches.
        if (!Asking(key)) return;
        Question = null;
        PageTitle = null;
        AcceptCaption = null;
        CancelCaption = null;
        // The callback is dropped without being called, so a withdrawn question reports nothing.
        _onQuestion = null;
        _key = string.Empty;
        GD.Print("[host-box] withdrawn: " + key);
        Next();
    }

    private static void Next()
    {
        if (Question == null && _questions.Count > 0)
        {
            PendingQuestion next = _questions[0];
            _questions.RemoveAt(0);
            Show(next);
        }
        if (Notice == null && _notices.Count > 0)
        {
            PendingNotice next = _notices[0];
            _notices.RemoveAt(0);
            Show(next);
        }
    }

    public static void Tell(string body) => Tell(body, null);

    public static void Tell(string body, Action<int>? dismissed)
    {
        // No presenter: the message surfaces as a floating popup instead.
        if (!Engine_TitleGame.Active.PresentsHostBoxes)
        {
            // The popup's dismissal is reported as 0, as Dismiss does.
            Engine_UiNotices.Post(0, Engine_UiModBoxes.Resolve(0), string.Empty, body, 0f,
                "PeldelixModNotice", _ =>
                {
                    dismissed?.Invoke(0);
                });
            return;
        }
        // Waiting notices are shown first in, first out.
        if (Notice != null)
        {
            _notices.Add(new PendingNotice(body, dismissed));
            GD.Print("[host-box] queued behind the notice up: " + body);
            return;
        }
        Show(new PendingNotice(body, dismissed));
    }

    /// <summary>
    /// The user's answer to the question up: takes it down, reports 0 for yes and 1 for no,
    /// and shows the next one waiting.
    /// </summary>
    public static void Answer(bool yes)
    {
        // The callback is captured and the box cleared before it runs. A question asked from
        // inside the callback is therefore shown at once, and older queued questions wait behind
        // it.
        Action<int>? answered = _onQuestion;
        Question = null;
        PageTitle = null;
        AcceptCaption = null;
        CancelCaption = null;
        _onQuestion = null;
        _key = string.Empty;
        answered?.Invoke(yes ? 0 : 1);
        Next();
    }

    public static void Dismiss()
    {
        // The notice is cleared before its callback runs, so a notice told from the callback shows
        // at once.
        Action<int>? dismissed = _onNotice;
        Notice = null;
        _onNotice = null;
        dismissed?.Invoke(0);
        Next();
    }
}
