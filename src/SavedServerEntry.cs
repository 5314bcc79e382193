using System;
using System.Collections.Generic;

namespace AutoServerPassword;

/// <summary>
/// Represents a single saved server entry with its password and identifiers.
/// </summary>
public class SavedServerEntry
{
    /// <summary>
    /// Primary connection key. e.g. "IP:Port", Steam lobby id string, etc.
    /// </summary>
    public string ServerKey { get; set; } = "";

    /// <summary>
    /// The actual password string.
    /// </summary>
    public string Password { get; set; } = "";

    /// <summary>
    /// List of matched alternate keys (IP, Port, ServerName).
    /// Allows reliable matching even if ports/keys change or multi-backend matchmaking connects via P2P.
    /// </summary>
    public List<string> Aliases { get; set; } = new List<string>();

    /// <summary>
    /// Captured human-readable server name/description for display in the UI and logs.
    /// </summary>
    public string ServerName { get; set; } = "";

    /// <summary>
    /// UTC timestamp of when this entry was last connected/used.
    /// </summary>
    public DateTime LastUsed { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// UTC timestamp of when this password was first saved or last modified.
    /// </summary>
    public DateTime LastSaved { get; set; } = DateTime.UtcNow;
}
