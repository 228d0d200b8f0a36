/*
 * Fetches up to three news discussions for one game from the community forum's JSON API. Load
 * requests all tags and collects the slugs of those named "Official". It then asks for the newest
 * discussions filtered by the game tag and those slugs. Select re-checks every returned discussion
 * against the tag list before building items. Load does the network work, while Select only parses
 * and is tested directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PlayHub;

public sealed class NewsResponse
{
    public bool Success { get; set; }

    public List<NewsItem> Items { get; set; } = new();
}

/// <summary>
/// Select does not set LastPostedAt, so it stays null on every item it returns.
/// </summary>
public sealed class NewsItem
{
    public string Title { get; set; } = "";

    public string Url { get; set; } = "";

    public string DiscussionId { get; set; } = "";

    public DateTime? LastPostedAt { get; set; }
}

/*
 * Parse public Flarum resources directly from the official HTTPS site.
 
*/
public static class OfficialNewsClient
{
    public static async Task<List<NewsItem>> Load(
        string gameTag, CancellationToken token = default)
    {
        // Allows 1 to 190 characters: a lowercase letter or digit first, then lowercase letters,
        // digits, underscores or hyphens. "Dnd" or "_dnd" is rejected before any request is made.
        if (!Regex.IsMatch(gameTag, "^[a-z0-9][a-z0-9_-]{0,189}$"))
        {
            throw new ArgumentException("Invalid game tag.");
        }
        // Each call builds its own client that sends no cookies or credentials and does not follow
        // redirects. A redirect answer is not a success status, so GetStringAsync throws.
        using var http = new HttpClient(new HttpClientHandler
        {
            UseCookies = false,
            UseDefaultCredentials = false,
            AllowAutoRedirect = false
        });
        http.Timeout = TimeSpan.FromSeconds(20);
        // Responses larger than 2 MiB make the request throw instead of being buffered.
        http.MaxResponseContentBufferSize = 2 * 1024 * 1024;
        http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.api+json");
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true
        };
        using var tags = JsonDocument.Parse(await http.GetStringAsync(
            "https://community.example/hub/api/tags", token));
        // Names are trimmed and compared ignoring case, so " official " counts. A tag without
        // attributes, name or slug makes GetProperty throw.
        var officialSlugs = tags.RootElement.GetProperty("data").EnumerateArray()
            .Where(t => t.GetProperty("attributes").GetProperty("name").GetString()?
                .Trim().Equals("Official", StringComparison.OrdinalIgnoreCase) == true)
            .Select(t => t.GetProperty("attributes").GetProperty("slug")
                .GetString()!)
            .Distinct()
            .ToArray();
        if (officialSlugs.Length == 0)
        {
            // Without any Official tag there is nothing to filter on, so the discussions request
            // is skipped.
            return [];
        }
        // The query filters on the game tag and the comma-joined Official slugs, sorts newest
        // first, asks for three results and includes the tag sideload.
        var url = "https://community.example/hub/api/discussions?"
            + "filter[tag][0]=" + Uri.EscapeDataString(gameTag) + "&"
            + "filter[tag][1]=" + Uri.EscapeDataString(
                string.Join(',', officialSlugs)) + "&"
            + "sort=-createdAt&page[limit]=3&include=tags";
        using var discussions = JsonDocument.Parse(await http.GetStringAsync(
            url, token));
        return Select(tags.RootElement, discussions.RootElement, gameTag);
    }

    /// <summary>
    /// Pure parser/filter for upstream BrowseController + tag sideload
    /// semantics. Stable slug is authoritative; the display name alone never
    /// grants eligibility. Inclusion preserves the endpoint's createdAt DESC.
    /// </summary>
    public static List<NewsItem> Select(JsonElement tags, JsonElement discussions, string gameTag)
    {
        // A tag is eligible only when its slug equals the game tag exactly. It is official when
        // its trimmed name is "Official" in any case, and one tag can be both.
        var eligibleTagIds = new HashSet<string>();
        var officialTagIds = new HashSet<string>();
        foreach (var tag in tags.GetProperty("data").EnumerateArray())
        {
            var attributes = tag.GetProperty("attributes");
            var id = tag.GetProperty("id").GetString()!;
            if (attributes.GetProperty("slug").GetString() == gameTag)
            {
                eligibleTagIds.Add(id);
            }
            if (attributes.GetProperty("name").GetString()?.Trim()
                .Equals("Official", StringComparison.OrdinalIgnoreCase) == true)
            {
                officialTagIds.Add(id);
            }
        }
        var result = new List<NewsItem>();
        foreach (var item in discussions.GetProperty("data").EnumerateArray())
        {
            // Discussions without a tags relationship array are skipped, not treated as errors.
            if (!item.TryGetProperty("relationships", out var rel)
                || !rel.TryGetProperty("tags", out var tagRelation)
                || !tagRelation.TryGetProperty("data", out var tagData)
                || tagData.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            var attachedTagIds = tagData.EnumerateArray().Select(
                t => t.GetProperty("id").GetString()!).ToHashSet();
            // At least one attached tag of each kind is needed. For example, tags 1 (game) and 2
            // (Official) keep a discussion, while tag 1 alone drops it.
            if (!attachedTagIds.Overlaps(eligibleTagIds)
                || !attachedTagIds.Overlaps(officialTagIds))
            {
                continue;
            }
            var id = item.GetProperty("id").GetString()!;
            // The id becomes part of the item URL, so only digits are accepted. One bad id among
            // the kept discussions fails the whole call.
            if (!Regex.IsMatch(id, "^[0-9]+$"))
            {
                throw new InvalidOperationException("Invalid news discussion ID.");
            }
            result.Add(new NewsItem
            {
                DiscussionId = id,
                Title = item.GetProperty("attributes").GetProperty("title")
                    .GetString() ?? "",
                Url = "https://community.example/hub/d/" + id
            });
        }
        // The cap applies after filtering and keeps the response order.
        return result.Take(3).ToList();
    }
}
