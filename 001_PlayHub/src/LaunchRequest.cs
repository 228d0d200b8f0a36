/*
 * Turns the process's command-line arguments into a LaunchRequest. A single argument starting with
 * "playhub:" is read as a link that gives either a login request or a game launch. Anything else
 * is read as a list of options, each allowed once, where --game and --target take a value. Both
 * paths pass each identifier to CatalogPolicy.Identifier and throw ArgumentException on input they
 * do not accept.
 */
namespace PlayHub;

public sealed record LaunchRequest(
    string? GameId = null,
    string? TargetId = null,
    bool PlayWeb = false,
    bool Launch = false,
    bool Uninstall = false,
    bool Windowed = false,
    bool Login = false)
{
    public static LaunchRequest Parse(string[] args)
    {
        // Link mode applies only to exactly one argument. A link mixed with other arguments falls
        // through to option parsing and is rejected there as an unknown option.
        if (args.Length == 1 && args[0].StartsWith("playhub:", StringComparison.OrdinalIgnoreCase))
        {
            // A malformed link is refused here too. The prefix test is case-insensitive but Uri
            // lowercases the scheme, so the scheme test rejects other schemes only. Query, fragment
            // and user info are refused outright rather than ignored.
            if (!Uri.TryCreate(args[0], UriKind.Absolute, out var uri) || uri.Scheme != "playhub" || uri.Query.Length != 0 || uri.Fragment.Length != 0 || uri.UserInfo.Length != 0)
                throw new ArgumentException("Invalid PlayHub link.");

            if (uri.Host == "login" && uri.AbsolutePath.Trim('/').Length == 0)
                return new LaunchRequest(Login: true);

            var id = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
            CatalogPolicy.Identifier(id);

            return uri.Host switch
            {
                "game" => new LaunchRequest(GameId: id, Launch: true),
                _ => throw new ArgumentException("Unknown PlayHub link.")
            };
        }

        string? gameId = null;
        string? targetId = null;
        var playWeb = false;
        var launch = false;
        var uninstall = false;
        var windowed = false;
        var seenOptions = new HashSet<string>(StringComparer.Ordinal);

        for (var i = 0; i < args.Length; ++i)
        {
            var arg = args[i];
            // Only option names reach this set. Required advances i past each value, so a value is
            // never read as an option or counted as a duplicate.
            if (!seenOptions.Add(arg)) throw new ArgumentException($"Duplicate option: {arg}");

            string Required() =>
                ++i < args.Length ? args[i] : throw new ArgumentException($"Missing value for {arg}");

            switch (arg)
            {
                case "--game": gameId = Required(); break;
                case "--target": targetId = Required(); break;
                case "--play-web": playWeb = true; break;
                case "--launch": launch = true; break;
                case "--uninstall": uninstall = true; break;
                case "--windowed": windowed = true; break;
                default: throw new ArgumentException($"Unknown option: {arg}");
            }
        }

        if (gameId is not null) CatalogPolicy.Identifier(gameId);
        if (targetId is not null) CatalogPolicy.Identifier(targetId);
        // && binds tighter than ||. --play-web, --launch, --uninstall and --target each need
        // --game. --play-web needs --target and excludes --launch and --uninstall. --uninstall
        // needs --target and excludes --launch. --windowed needs --play-web. For example, "--game
        // a --launch" passes and "--game a --play-web" fails.
        if ((playWeb || launch || uninstall || targetId is not null) && gameId is null ||
            playWeb && (targetId is null || uninstall || launch) ||
            uninstall && (targetId is null || launch) ||
            windowed && !playWeb)
            throw new ArgumentException("Invalid combination of game launch options.");

        // Login stays false here; only the link path sets it.
        return new LaunchRequest(gameId, targetId, playWeb, launch, uninstall, windowed);
    }
}
