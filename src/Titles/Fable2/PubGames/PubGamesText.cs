using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>
/// Reads the pub games' XML text files: settings.xml and the localization files.
///
/// An element is named by its "name" attribute when it has one, else by its tag. A settings
/// file's root may carry a "gameIndex" attribute; each child of the root is a section (a table:
/// "defaults", "globalsettings" or a variant such as "Standard1"), and each child of a section is
/// one setting, whose text is its "value" attribute when it has one, else its content:
///
///   &lt;settings gameIndex="0"&gt;
///     &lt;defaults&gt;&lt;minBet&gt;10&lt;/minBet&gt;&lt;/defaults&gt;
///     &lt;table name="Standard1"&gt;&lt;setting name="payoutRate" value="18,20,12"/&gt;&lt;/table&gt;
///   &lt;/settings&gt;
///
/// A localization file maps every element that holds only text to that text, keyed by its name.
/// </summary>
public static class PubGamesText
{
    /// <summary>Null, with the reason in error, when the bytes are not well-formed XML.</summary>
    public static PubGameSettings? ParseSettings(byte[] bytes, out string error)
    {
        if (Load(bytes, out error) is not { DocumentElement: { } root })
        {
            return null;
        }

        var settings = new PubGameSettings();
        if (int.TryParse(root.GetAttribute("gameIndex"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int gameIndex))
        {
            settings.GameIndex = gameIndex;
        }

        foreach (XmlElement section in root.ChildNodes.OfType<XmlElement>())
        {
            foreach (XmlElement entry in section.ChildNodes.OfType<XmlElement>())
            {
                string value = entry.HasAttribute("value") ? entry.GetAttribute("value") : entry.InnerText.Trim();
                settings.All.Add(new PubGameSetting
                {
                    Section = NameOf(section),
                    Name = NameOf(entry),
                    Value = value,
                    Items = value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList(),
                });
            }
        }

        return settings;
    }

    /// <summary>
    /// Null, with the reason in error, when the bytes are not well-formed XML. A key that repeats
    /// keeps its last text.
    /// </summary>
    public static Dictionary<string, string>? ParseLocalization(byte[] bytes, out string error)
    {
        if (Load(bytes, out error) is not { DocumentElement: { } root })
        {
            return null;
        }

        var strings = new Dictionary<string, string>();
        foreach (XmlElement element in root.GetElementsByTagName("*").OfType<XmlElement>())
        {
            if (!element.ChildNodes.OfType<XmlElement>().Any())
            {
                strings[NameOf(element)] = element.InnerText;
            }
        }

        return strings;
    }

    private static string NameOf(XmlElement element) =>
        element.HasAttribute("name") ? element.GetAttribute("name") : element.LocalName;

    private static XmlDocument? Load(byte[] bytes, out string error)
    {
        error = string.Empty;
        var document = new XmlDocument();
        try
        {
            // The reader takes the encoding from the byte order mark or the declaration.
            document.Load(new MemoryStream(bytes, writable: false));
        }
        catch (XmlException exception)
        {
            error = exception.Message;
            return null;
        }

        return document;
    }
}
