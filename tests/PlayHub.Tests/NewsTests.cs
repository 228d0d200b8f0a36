/*
 * Feeds fixed tag and discussion JSON to OfficialNewsClient.Select with game tag "dnd". It checks
 * which posts count as official news for the game, their order, the cap of three, and the
 * rejection of non-numeric ids.
 */
using System.Text.Json;

namespace PlayHub.Tests;

public class NewsTests
{
    /// <summary>
    /// Tag 1 matches the game by slug, and tag 2 is official once its name is trimmed and case is
    /// ignored. Tag 3 is named "dnd" but its slug differs, so it is not eligible.
    /// </summary>
    const string Tags = """
        { "data": [
          { "id": "1", "attributes": { "slug": "dnd", "name": "Dungeons" } },
          { "id": "2", "attributes": { "slug": "news", "name": " official " } },
          { "id": "3", "attributes": { "slug": "dnd-fans", "name": "dnd" } } ] }
        """;

    static string Discussion(string id, params string[] tags) =>
        $$"""{ "id": "{{id}}", "attributes": { "title": "Post {{id}}" }, "relationships": { "tags": { "data": [{{
            string.Join(",", tags.Select(t => $$"""{ "id": "{{t}}" }"""))}}] } } }""";

    static List<NewsItem> Select(params string[] discussions)
    {
        using var tags = JsonDocument.Parse(Tags);
        using var list = JsonDocument.Parse("{ \"data\": [" + string.Join(",", discussions) + "] }");
        return OfficialNewsClient.Select(tags.RootElement, list.RootElement, "dnd");
    }

    [Fact]
    public void KeepsOfficialPostsOfTheGameInOrderThreeAtMost()
    {
        // Trace: 10 is kept; 11 has no official tag; 12's game tag is not eligible; 13 is kept; 14
        // has no tags; 15 is kept; 16 is cut by the cap.
        var items = Select(Discussion("10", "1", "2"), Discussion("11", "1"), Discussion("12", "3", "2"),
            Discussion("13", "2", "1"), """{ "id": "14", "attributes": { "title": "Bare" } }""",
            Discussion("15", "1", "2"), Discussion("16", "1", "2"));
        Assert.Equal(["10", "13", "15"], items.Select(x => x.DiscussionId));
        Assert.Equal(("Post 10", "https://community.example/hub/d/10"), (items[0].Title, items[0].Url));
    }

    [Fact]
    public void RejectsNonNumericDiscussionIds() =>
        Assert.Throws<InvalidOperationException>(() => Select(Discussion("1/../x", "1", "2")));
}
