using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Peldelix.Core;
using HttpClient = System.Net.Http.HttpClient;

namespace Peldelix.Launcher.Core;

/// <summary>
/// One entry from GitHub's public commits API — the fields the newsfeed shows.
/// </summary>
public sealed record GitCommit(string Sha, string Message, string Author, string Date);

/// <summary>
/// One entry from GitHub's contributors API, in the order that API returns them.
/// </summary>
public sealed record GitContributor(string Login, string Name, string AvatarUrl, int Contributions);

/// <summary>
/// The connection to GitHub behind the Home screen: the project's recent commits, and who has
/// written them. Both endpoints are asked anonymously.
///
/// <para>The repository and branch are read from the <c>[Github]</c> section of the launcher's
/// INI settings, and the project title and page from its <c>[About]</c> section.</para>
/// </summary>
public static class GitHubApi
{
    /// <summary>
    /// GitHub asks that every API client report who it is.
    /// </summary>
    private const string UserAgent = "peldelix-launcher/1.0";

    /// <summary>
    /// How many commits the feed asks for.
    /// </summary>
    private const int CommitsPerPage = 10;

    /// <summary>
    /// One process-wide client.
    /// </summary>
    private static readonly Lazy<HttpClient> Client = new(CreateClient);

    /// <summary>
    /// Every request shares the one client, so the 20-second timeout and the User-Agent header
    /// apply to all of them.
    /// </summary>
    private static Task<HttpResponseMessage> GetResponseAsync(string url) => Client.Value.GetAsync(url);

    private static HttpClient CreateClient() => new()
    {
        Timeout = TimeSpan.FromSeconds(20),
        DefaultRequestHeaders = { { "User-Agent", UserAgent } },
    };

    /// <summary>
    /// The <c>[Github]</c> <c>Name</c> row — <c>owner/repo</c>.
    /// </summary>
    public static string GetRepositoryName() => Ini.GetString("Name", "TelreZa/Fable-Return-to-Albion", "Github");

    /// <summary>
    /// The <c>[Github]</c> <c>Branch</c> row.
    /// </summary>
    public static string GetRepositoryBranch() => Ini.GetString("Branch", "main", "Github");

    /// <summary>
    /// The <c>[About]</c> <c>ProjectTitle</c> row. Blank or the old title falls back to the
    /// default title.
    /// </summary>
    public static string GetProjectTitle()
    {
        var title = Ini.GetString("ProjectTitle", "Fable: Return to Albion", "About");
        return string.IsNullOrWhiteSpace(title) || title == "Fable 2: Return to Albion"
            ? "Fable: Return to Albion"
            : title;
    }

    /// <summary>
    /// The <c>[About]</c> <c>ProjectPage</c> row — the project's web page.
    /// </summary>
    public static string GetProjectPage() => Ini.GetString("ProjectPage", "https://github.com/TelreZa/Fable-Return-to-Albion", "About");

    /// <summary>
    /// The most recent commits on <paramref name="branch"/>, newest first. <c>null</c>
    /// distinguishes "the request failed" from "the branch has no commits".
    /// </summary>
    public static async Task<List<GitCommit>?> FetchCommitsAsync(string repo, string branch)
    {
        // Only the branch is escaped. repo goes into the path as read, so its owner/repo slash
        // stays a path separator.
        var body = await GetStringAsync("https://api.github.com/repos/" + repo + "/commits?sha="
            + Uri.EscapeDataString(branch) + "&per_page=" + CommitsPerPage.ToString()).ConfigureAwait(false);
        if (body is null)
            return null;

        return ParseCommits(body);
    }

    /// <summary>
    /// The commits of a commits API answer, or <c>null</c> when it is not a list of commits.
    /// </summary>
    public static List<GitCommit>? ParseCommits(string body)
    {
        var commits = new List<GitCommit>();
        try
        {
            using var document = JsonDocument.Parse(body);

            // A body that is not an array, such as an error object, counts as a failure rather
            // than an empty feed.
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return null;

            foreach (var entry in document.RootElement.EnumerateArray())
            {
                var sha = ReadString(entry, "sha");
                // The hash is cut to 8 characters for display. A missing sha stays empty.
                if (sha.Length > 8)
                    sha = sha[..8];

                // Child returns a default element when the property is absent, and ReadString then
                // yields empty strings. One malformed entry still becomes a row instead of
                // throwing.
                var commit = Child(entry, "commit");

                // A subject line only.
                var message = ReadString(commit, "message");
                var newline = message.IndexOf('\n');
                if (newline >= 0)
                    message = message[..newline];

                var author = Child(commit, "author");
                var name = ReadString(author, "name");

                // The date part of GitHub's ISO-8601 timestamp.
                var date = ReadString(author, "date");
                // Shorter or missing values pass through unchanged.
                if (date.Length > "yyyy-MM-dd".Length)
                    date = date[.."yyyy-MM-dd".Length];

                commits.Add(new GitCommit(sha, message, name, date));
            }
        }
        catch (JsonException)
        {
            // Malformed JSON returns null, the same as a network failure, so callers treat both
            // alike.
            return null;
        }

        return commits;
    }

    /// <summary>
    /// The project's contributors as GitHub's contributors endpoint lists them. <c>null</c> means
    /// the request failed.
    /// </summary>
    public static async Task<List<GitContributor>?> FetchContributorsAsync(string repo)
    {
        var body = await GetStringAsync("https://api.github.com/repos/" + repo + "/contributors").ConfigureAwait(false);
        if (body is null)
            return null;

        return ParseContributors(body);
    }

    /// <summary>
    /// The contributors of a contributors API answer, or <c>null</c> when it is not a list.
    /// </summary>
    public static List<GitContributor>? ParseContributors(string body)
    {
        var contributors = new List<GitContributor>();
        try
        {
            using var document = JsonDocument.Parse(body);

            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return null;

            foreach (var entry in document.RootElement.EnumerateArray())
            {
                // Missing fields become empty strings or 0 rather than dropping the contributor.
                contributors.Add(new GitContributor(
                    ReadString(entry, "login"),
                    ReadString(entry, "name"),
                    ReadString(entry, "avatar_url"),
                    ReadInt(entry, "contributions")));
            }
        }
        catch (JsonException)
        {
            return null;
        }

        return contributors;
    }

    /// <summary>
    /// GET <paramref name="url"/> as text, or <c>null</c> when there is no body.
    /// </summary>
    public static Task<string?> HttpGetAsync(string url) => GetStringAsync(url);

    /// <summary>
    /// Splits a trailing <c>(#NNN)</c> pull request number off a commit subject:
    /// <code>
    /// Sample commit title (#42)
    /// </code>
    /// returns <c>Sample commit title</c> with <paramref name="pullRequest"/> set to <c>42</c>.
    /// A subject without such a marker comes back trimmed, with an empty
    /// <paramref name="pullRequest"/>.
    /// </summary>
    public static string SplitPullRequest(string title, out string pullRequest)
    {
        pullRequest = string.Empty;

        var trimmed = title.TrimEnd();

        // The LAST "(#", not the first — only the final marker can be the appended number.
        var open = trimmed.LastIndexOf(" (#", StringComparison.Ordinal);
        // open must be past index 0, so a subject that begins with the marker comes back whole
        // instead of as an empty title.
        if (open <= 0 || !trimmed.EndsWith(')'))
            return trimmed;

        // This skips the three characters of " (#" and the closing ')': "Fix (#42)" gives "42".
        var digits = trimmed[(open + 3)..^1];
        // Nine digits always fit in an int; ten may not.
        if (digits.Length is 0 or > 9)
            return trimmed;

        foreach (var character in digits)
        {
            // Only ASCII 0-9 are accepted; other Unicode digits reject the marker.
            if (character is < '0' or > '9')
                return trimmed;
        }

        pullRequest = digits;
        return trimmed[..open];
    }

    /// <summary>
    /// Downloads <paramref name="url"/> as bytes, or <c>null</c> when the request fails.
    /// </summary>
    public static async Task<byte[]?> HttpGetBytesAsync(string url)
    {
        try
        {
            using var response = await GetResponseAsync(url).ConfigureAwait(false);
            // A non-success status returns null, the same as a transport failure.
            if (!response.IsSuccessStatusCode)
                return null;

            return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A transport failure — offline, DNS, a refused connection — reads the same to the
            // caller: there is nothing to show.
            return null;
        }
    }

    /// <summary>
    /// GET <paramref name="url"/>, and its body or <c>null</c>.
    /// </summary>
    private static async Task<string?> GetStringAsync(string url)
        => (await GetAsync(url).ConfigureAwait(false)).Body;

    /// <summary>
    /// GET <paramref name="url"/>, and either its body or why there is none.
    /// </summary>
    public static async Task<(string? Body, string Error)> GetAsync(string url)
    {
        try
        {
            using var response = await GetResponseAsync(url).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Absent rate-limit headers arrive as blank strings, which DescribeFailure treats
                // as "not rate-limited".
                return (null, DescribeFailure(
                    (int)response.StatusCode,
                    Header(response, "X-RateLimit-Remaining"),
                    Header(response, "X-RateLimit-Reset")));
            }

            return (await response.Content.ReadAsStringAsync().ConfigureAwait(false), string.Empty);
        }
        catch (TaskCanceledException)
        {
            // This catch must precede the general catch. HttpClient reports its Timeout through
            // this exception type.
            return (null, "GitHub did not answer in time.");
        }
        catch (Exception e)
        {
            return (null, "GitHub could not be reached (" + e.Message + ").");
        }
    }

    /// <summary>
    /// The values of response header <paramref name="name"/>, comma-joined, or blank when absent.
    /// </summary>
    private static string Header(HttpResponseMessage response, string name)
    {
        if (!response.Headers.TryGetValues(name, out var values))
            return string.Empty;
        return string.Join(",", values);
    }

    /// <summary>
    /// A readable account of a failed request, naming the rate limit when that is the cause.
    /// </summary>
    public static string DescribeFailure(int status, string remaining, string reset)
    {
        // Only a 403 or 429 with exactly zero remaining is reported as the rate limit. A 403 with
        // quota left reads as a plain refusal.
        if ((status == 403 || status == 429) && remaining.Trim() == "0")
        {
            // reset is in Unix seconds and is shown as local HH:mm. A missing or unparsable value
            // gives the vaguer wording.
            var when = long.TryParse(reset.Trim(), out var resetSeconds)
                ? " It is available again at " + DateTimeOffset.FromUnixTimeSeconds(resetSeconds).ToLocalTime().ToString("HH:mm") + "."
                : " It is available again within the hour.";
            return "GitHub's hourly request limit for this network is used up." + when;
        }

        if (status != 404)
            return "GitHub refused the request (HTTP " + status.ToString() + ").";

        return "GitHub has no such page for this project (HTTP 404).";
    }

    private static JsonElement Child(JsonElement element, string name)
    {
        // default(JsonElement) has ValueKind Undefined, so chained Child and ReadString calls
        // under a missing parent keep yielding defaults rather than throwing.
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var child))
            return default;
        return child;
    }

    private static string ReadString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String)
            return string.Empty;
        return value.GetString() ?? string.Empty;
    }

    private static int ReadInt(JsonElement element, string name)
    {
        // Fractional numbers and numbers outside the int range read as 0, the same as a missing
        // field.
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var number))
            return 0;
        return number;
    }
}
