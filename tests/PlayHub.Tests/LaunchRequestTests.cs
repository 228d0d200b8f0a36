/*
 * Tests how LaunchRequest.Parse turns playhub: links and command-line options into requests. It
 * checks which option combinations raise ArgumentException and which malformed ids raise
 * InvalidDataException.
 */
namespace PlayHub.Tests;

public class LaunchRequestTests
{
    /// <summary>
    /// Splits on single spaces to give the argument array a process would receive.
    /// </summary>
    static LaunchRequest Parse(string line) => LaunchRequest.Parse(line.Split(' '));

    [Fact]
    public void LinksAndOptionsBecomeRequests()
    {
        Assert.Equal(new LaunchRequest(Login: true), Parse("playhub://login"));
        // A game link with no target implies Launch.
        Assert.Equal(new LaunchRequest(GameId: "dnd", Launch: true), Parse("playhub://game/dnd"));
        Assert.Equal(new LaunchRequest("a", "b", PlayWeb: true, Windowed: true),
            Parse("--game a --target b --play-web --windowed"));
        Assert.Equal(new LaunchRequest("a", "b", Uninstall: true), Parse("--game a --target b --uninstall"));
        Assert.Equal(new LaunchRequest("a", Launch: true), Parse("--game a --launch"));
    }

    /// <summary>
    /// Rejected: an unknown option, a repeated option, an option without its value, play-web
    /// without a target, windowed with launch, uninstall with launch, a link query, and a colon in
    /// the link path.
    /// </summary>
    [Theory]
    [InlineData("--game a --fast")]
    [InlineData("--game a --launch --launch")]
    [InlineData("--game a --target")]
    [InlineData("--game a --play-web")]
    [InlineData("--game a --launch --windowed")]
    [InlineData("--game a --target b --uninstall --launch")]
    [InlineData("playhub://game/dnd?x=1")]
    [InlineData("playhub://game:x/dnd")]
    public void RejectsInvalidRequests(string line) => Assert.Throws<ArgumentException>(() => Parse(line));

    /// <summary>
    /// An uppercase letter or a leading underscore makes the id itself invalid.
    /// </summary>
    [Theory]
    [InlineData("--game Dnd")]
    [InlineData("playhub://game/_dnd")]
    public void RejectsInvalidIds(string line) => Assert.Throws<InvalidDataException>(() => Parse(line));
}
