/*
 * Holds launcher session data; logged in only while the token is non-empty and its UTC expiry is
 * still ahead.
 */
using System;

namespace PlayHub;

public sealed class LauncherAccountInfo
{
    public string Token { get; set; } = "";

    public string Username { get; set; } = "";

    public DateTime TokenExpiry { get; set; }

    public int UserId { get; set; }

    public bool IsLoggedIn => !string.IsNullOrEmpty(Token)
        && TokenExpiry > DateTime.UtcNow;
}
