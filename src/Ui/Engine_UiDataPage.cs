using System;
using System.Collections.Generic;
using Peldelix.Host;
using Peldelix.Text;

namespace Peldelix.Ui
{
    /// <summary>A page whose authored source is a <c>DATA</c> screen: every annotation names a
    /// figure the game already keeps as a number, and the subject's <c>TITLE</c> and
    /// <c>TEXT</c> fill those fields. The launcher holds no copy of any of them.</summary>
    public sealed class Engine_UiDataPage : Engine_UiPageProvider
    {
        /// <inheritdoc />
        public IReadOnlyDictionary<string, string> Values(in Engine_UiPageContext page)
        {
            // No template, or a template without fields, yields the shared empty map, and no
            // lookups are built.
            Engine_UiScreenTemplate authored = Engine_UiTemplates.Screen(page.ScreenId);
            if (authored == null || authored.Fields == null || authored.Fields.Count == 0)
            {
                return Engine_UiPageProviders.NoValues;
            }
            Engine_UiValueSource.Lookups lookups = Lookups(in page);
            return Fill(authored.Fields, in lookups);
        }

        /// <inheritdoc />
        public IReadOnlyDictionary<string, bool> Active(in Engine_UiPageContext page)
        {
            Engine_UiScreenTemplate authored = Engine_UiTemplates.Screen(page.ScreenId);
            if (authored == null || authored.Switches == null || authored.Switches.Count == 0)
            {
                return Engine_UiPageProviders.NoActive;
            }
            Engine_UiValueSource.Lookups lookups = Lookups(in page);
            return Switch(authored.Switches, in lookups);
        }

        /// <summary>Resolve every authored field against one page's materials. Static because the widget
        /// path fills its OWN page too: the peeked character detail and the hover reference book both
        /// re-resolve for THEIR page, never borrowing the selected row's subject.</summary>
        public static Dictionary<string, string> Fill(IReadOnlyDictionary<string, string> fields, in Engine_UiValueSource.Lookups lookups)
        {
            // Tags match case-sensitively.
            var filled = new Dictionary<string, string>(StringComparer.Ordinal);
            // A field whose expression resolves to null is left out, not stored as null, so a
            // missing key means "no value".
            foreach ((string field, string expression) in fields)
            {
                string value = Engine_UiValueSource.Resolve(expression, in lookups);
                if (value != null)
                {
                    filled[field] = value;
                }
            }
            return filled;
        }

        /// <summary>Resolve every authored switch against one page's materials: the block draws only for
        /// TRUE fields, so a row with no experience draws no progress strip at all.</summary>
        public static Dictionary<string, bool> Switch(IReadOnlyDictionary<string, string> switches, in Engine_UiValueSource.Lookups lookups)
        {
            var active = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach ((string field, string expression) in switches)
            {
                // Every authored switch gets an entry, true or false.
                active[field] = Engine_UiValueSource.Truth(expression, in lookups);
            }
            return active;
        }

        /// <summary>One page's materials: the live values of the menu's player, the widget-id string
        /// table, and the page's subject with its name and stated label.</summary>
        private static Engine_UiValueSource.Lookups Lookups(in Engine_UiPageContext page)
        {
            Engine_BabelDatabase strings = page.Strings;
            int player = Engine_UiModMenus.MenuPlayer;
            // Without a subject row, the name and stated label resolve as empty strings.
            Engine_UiExpandableMenu.Item subject = page.Row;
            // The widget lookup gives null for a missing table, a missing tag or an empty string,
            // so an empty table entry counts as absent.
            return new Engine_UiValueSource.Lookups(
                Engine_UiValueSource.Live(player),
                tag => strings != null && strings.TryGetString(tag, out string widget) && widget.Length > 0 ? widget : null,
                subject?.Name ?? string.Empty,
                subject?.StatedLabel ?? string.Empty);
        }
    }
}
