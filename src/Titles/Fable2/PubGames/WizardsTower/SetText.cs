/*
 * Pooled action that writes to a clip's text when it runs, either replacing, prepending or
 * appending a string, or applying a text format instead. Factories choose the mode through Init's
 * replace and insert flags. They may also mark the text as a localization id, which Run passes
 * through the shared static Loc localizer before writing. Run chooses between a plain path and a
 * localized one, and reports completion when PercentDone is exactly 1.
 */
using Peldelix.Titles.Fable2.PubGames.Framework;
using System.Collections.Generic;

namespace Peldelix.Titles.Fable2.PubGames.WizardsTower
{
  public sealed class SetText : Action
  {
    /// <summary>
    /// Shared by every SetText; while it is null, ids marked for localization are written exactly
    /// as given.
    /// </summary>
    public static Localizer? Loc { get; set; }

    /// <summary>
    /// Literal text, or a localization id when LocalizeFirst is set.
    /// </summary>
    public string? Text { get; set; }

    public PubTextFormat? FormatText { get; set; }

    public bool ReplaceText { get; set; }

    public bool InsertText { get; set; }

    public bool LocalizeFirst { get; set; }

    public Dictionary<string, string?>? LocVariables { get; set; }

    public static void Preallocate(int size)
    {
      ActionPool<SetText>.Preallocate(size);
    }

    public static SetText Replace(IPubClip field, string? text, object? group = null)
    {
      SetText fromArray = ActionPool<SetText>.GetFromArray();
      fromArray.Init(field, text, true, false, group);
      return Action.Add<SetText>(fromArray);
    }

    public static SetText Append(IPubClip field, string? text, object? group = null)
    {
      SetText fromArray = ActionPool<SetText>.GetFromArray();
      fromArray.Init(field, text, false, false, group);
      return Action.Add<SetText>(fromArray);
    }

    public static SetText Insert(IPubClip field, string? text, object? group = null)
    {
      SetText fromArray = ActionPool<SetText>.GetFromArray();
      fromArray.Init(field, text, false, true, group);
      return Action.Add<SetText>(fromArray);
    }

    public static SetText Localized(
      IPubClip field,
      string id,
      Dictionary<string, string?>? variables,
      object? group = null)
    {
      SetText setText = SetText.Replace(field, id, group);
      setText.LocalizeFirst = true;
      setText.LocVariables = variables;
      return setText;
    }

    public static SetText Delayed(
      IPubClip field,
      string? text,
      double delay,
      object? group = null)
    {
      SetText setText = SetText.Replace(field, text, group);
      setText.Time = -delay * 1000.0;
      return setText;
    }

    public static SetText AddTo(IPubClip field, string? text, object? group = null)
    {
      return SetText.Append(field, text, group);
    }

    /// <summary>
    /// Text stays null and only a colour format is set, so Run applies the format and leaves the
    /// text alone.
    /// </summary>
    public static SetText Color(IPubClip field, int color, object? group = null)
    {
      SetText fromArray = ActionPool<SetText>.GetFromArray();
      fromArray.Init(field, null, false, false, group);
      fromArray.FormatText = new PubTextFormat()
      {
        Color = new int?(color)
      };
      return Action.Add<SetText>(fromArray);
    }

    /// <summary>
    /// Gives the same result as Localized.
    /// </summary>
    public static SetText LocWithVars(
      IPubClip field,
      string id,
      Dictionary<string, string?>? locvars,
      object? group = null)
    {
      SetText setText = SetText.Replace(field, id, group);
      setText.LocVariables = locvars;
      setText.LocalizeFirst = true;
      return setText;
    }

    public static SetText LocInsert(IPubClip field, string id, object? group = null)
    {
      SetText setText = SetText.Insert(field, id, group);
      setText.LocalizeFirst = true;
      return setText;
    }

    public static SetText LocReplace(IPubClip field, string id, object? group = null)
    {
      SetText setText = SetText.Replace(field, id, group);
      setText.LocalizeFirst = true;
      return setText;
    }

    public static SetText LocDelayed(
      IPubClip field,
      string id,
      double delay,
      object? group = null)
    {
      SetText setText = SetText.Delayed(field, id, delay, group);
      setText.LocalizeFirst = true;
      return setText;
    }

    public static SetText LocAddTo(IPubClip field, string id, object? group = null)
    {
      SetText setText = SetText.Append(field, id, group);
      setText.LocalizeFirst = true;
      return setText;
    }

    public void Init(
      IPubClip field,
      string? text,
      bool replace,
      bool insert,
      object? group)
    {
      this.InitActionData();
      this.DebugString = "SetText";
      this.CallbackData = field;
      this.Text = text;
      this.FormatText = null;
      this.ReplaceText = replace;
      this.InsertText = insert;
      this.LocalizeFirst = false;
      this.LocVariables = null;
      this.Group = group;
    }

    public override bool Run(double ticks, object? callbackData, bool groupActive)
    {
      if (!this.IncrementTime(ticks))
        return false;
      if (!(callbackData is IPubClip pubClip))
        return true;
      // The plain path is taken when localization is off, no localizer exists, or the text is an
      // empty string; a null Text does not qualify and goes to the localized path when
      // LocalizeFirst and Loc are both set.
      if (!this.LocalizeFirst || SetText.Loc == null || this.Text?.Length == 0)
      {
        PubTextFormat? formatText = this.FormatText;
        if (formatText != null)
          pubClip.SetTextFormat(formatText);
        else if (this.ReplaceText)
          pubClip.Text = this.Text ?? string.Empty;
        else if (this.InsertText)
        {
          // Concatenating a null Text adds nothing, so insert and append leave the text unchanged
          // for null.
          pubClip.Text = this.Text + pubClip.Text;
        }
        else
        {
          pubClip.Text += this.Text;
        }
        return this.PercentDone == 1.0;
      }
      // The format looked up for the id is stored in FormatText, so later passes reuse it without
      // asking Loc again.
      if (this.Text != null && this.FormatText == null)
        this.FormatText = SetText.Loc.GetTextFormat(this.Text);
      if (this.FormatText != null)
        pubClip.SetTextFormat(this.FormatText);
      // With a null id, only a preset format is applied and the text is left as it is.
      if (this.Text != null)
      {
        string text = SetText.Loc.LocalizeString(this.Text, this.LocVariables);
        if (this.ReplaceText)
          pubClip.Text = text;
        else if (this.InsertText)
        {
          pubClip.Text = text + pubClip.Text;
        }
        else
        {
          // Each pass that gets past IncrementTime writes again, so append and insert add the text
          // once per such pass.
          pubClip.Text += text;
        }
      }
      return this.PercentDone == 1.0;
    }
  }
}
