using BepInEx;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AutoServerPassword;

/// <summary>
/// The identifiers of the server being joined, without empty ones or repeats.
/// </summary>
public class ServerIdentifiers
{
    /// <summary>
    /// The first identifier, under which a typed password is saved.
    /// </summary>
    public string PrimaryServerKey { get; set; } = "";
    public string ServerName { get; set; } = "";
    public List<string> AllIdentifiers { get; } = new List<string>();
}

/// <summary>
/// Stores the saved passwords, matches them to the server being joined and follows the outcome of
/// each connection attempt.
/// </summary>
public static class ServerPasswordManager
{
    private const string FileName = "AutoServerPassword.SavedPasswords.json";

    private class ActiveAttempt
    {
        public string Key = "";
        public string Password = "";
        public bool IsAuto;
        public ServerIdentifiers Ids = new ServerIdentifiers();
    }

    private static string _filePath = "";
    private static List<SavedServerEntry> _savedServers = new List<SavedServerEntry>();
    private static readonly HashSet<string> _failedThisSession = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Queue<string> _notifications = new Queue<string>();
    private static ActiveAttempt? _activeAttempt;

    /// <summary>
    /// Set by the JoinServer prefix: the join data's text and the server's name.
    /// </summary>
    public static string? LastJoiningServerData { get; set; }
    public static string? LastJoiningServerName { get; set; }

    /// <summary>
    /// Set when a rejected auto-submitted password was removed; the ShowConnectError postfix
    /// reads and resets them.
    /// </summary>
    public static bool WasAutoPasswordPurged { get; set; }
    public static string? PurgedServerName { get; set; }

    public static bool HasActiveAutoAttempt => _activeAttempt?.IsAuto == true;

    /// <summary>
    /// Resets this session's state and loads the saved passwords from BepInEx's config folder.
    /// </summary>
    public static void Initialize()
    {
        _filePath = Path.Combine(Paths.ConfigPath, FileName);
        _failedThisSession.Clear();
        _activeAttempt = null;
        WasAutoPasswordPurged = false;
        PurgedServerName = null;
        _notifications.Clear();
        LoadFromDisk();
    }

    /// <summary>
    /// No file gives an empty list, and so does a file that can't be read, after logging an error.
    /// </summary>
    public static void LoadFromDisk()
    {
        _savedServers = new List<SavedServerEntry>();
        if (!File.Exists(_filePath)) return;

        try
        {
            _savedServers = JsonConvert.DeserializeObject<List<SavedServerEntry>>(File.ReadAllText(_filePath)) ?? new List<SavedServerEntry>();
            Plugin.Log.LogInfo($"[AutoServerPassword] Loaded {_savedServers.Count} saved server password(s).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[AutoServerPassword] Could not read saved passwords from '{_filePath}': {ex.Message}");
        }
    }

    private static void SaveToDisk()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonConvert.SerializeObject(_savedServers, Formatting.Indented));
    }

    /// <summary>
    /// A copy in stored order, so callers may remove entries while they walk it.
    /// </summary>
    public static IReadOnlyList<SavedServerEntry> GetAllSavedServers() => _savedServers.ToList();

    /// <summary>
    /// Removes every entry whose key, name or one of whose aliases equals target, ignoring case.
    /// </summary>
    public static bool RemoveSavedPassword(string target)
    {
        int removed = _savedServers.RemoveAll(e => SameId(e.ServerKey, target) || SameId(e.ServerName, target) || HasAlias(e, target));
        if (removed == 0) return false;

        SaveToDisk();
        Plugin.Log.LogInfo($"[AutoServerPassword] Removed {removed} saved password(s) matching '{target}'.");
        return true;
    }

    public static void ClearAllPasswords()
    {
        _savedServers.Clear();
        SaveToDisk();
        Plugin.Log.LogInfo("[AutoServerPassword] Cleared all saved passwords.");
    }

    /// <summary>
    /// The join data, the host name of the rpc's socket and the server's name, in that order.
    /// </summary>
    public static ServerIdentifiers CollectCurrentIdentifiers(ZNet znet, ZRpc? rpc)
    {
        var ids = new ServerIdentifiers { ServerName = LastJoiningServerName ?? "" };
        foreach (string? id in new[] { LastJoiningServerData, rpc?.GetSocket()?.GetHostName(), LastJoiningServerName })
        {
            if (!string.IsNullOrEmpty(id) && !ids.AllIdentifiers.Any(known => SameId(known, id))) ids.AllIdentifiers.Add(id!);
        }
        ids.PrimaryServerKey = ids.AllIdentifiers.FirstOrDefault() ?? "";
        return ids;
    }

    /// <summary>
    /// An entry whose key equals one of the identifiers, else one whose aliases hold one.
    /// </summary>
    public static bool TryFindSavedPassword(ServerIdentifiers ids, out SavedServerEntry entry, out string matchedKey)
    {
        foreach (string id in ids.AllIdentifiers)
        {
            entry = FindByKey(id)!;
            matchedKey = id;
            if (entry != null) return true;
        }
        foreach (string id in ids.AllIdentifiers)
        {
            entry = _savedServers.FirstOrDefault(e => HasAlias(e, id));
            matchedKey = id;
            if (entry != null) return true;
        }
        entry = null!;
        matchedKey = "";
        return false;
    }

    /// <summary>
    /// Matches the join data's text and the server's name, as a join would.
    /// </summary>
    public static bool HasSavedPassword(ServerJoinData joinData)
    {
        var ids = new ServerIdentifiers();
        ids.AllIdentifiers.Add(joinData.ToString());
        ids.AllIdentifiers.Add(MultiBackendMatchmaking.GetServerName(joinData));
        return TryFindSavedPassword(ids, out _, out _);
    }

    public static void RecordActiveAttempt(string primaryKey, string password, bool isAuto, ServerIdentifiers ids)
    {
        _activeAttempt = new ActiveAttempt { Key = primaryKey, Password = password, IsAuto = isAuto, Ids = ids };
    }

    public static void ClearActiveAttempt() => _activeAttempt = null;

    /// <summary>
    /// True once a password for the key was rejected this session, until a later success with it.
    /// </summary>
    public static bool IsFailedThisSession(string key) => _failedThisSession.Contains(key);

    /// <summary>
    /// Saves a typed password (when AutoSave is on), or marks an auto-submitted one as used.
    /// </summary>
    public static void OnConnectionSuccess(ZNet znet, ZRpc rpc)
    {
        var attempt = _activeAttempt;
        if (attempt == null) return;

        SavedServerEntry? entry = FindByKey(attempt.Key);
        if (!attempt.IsAuto && PluginConfig.AutoSave.Value)
        {
            if (entry == null)
            {
                entry = new SavedServerEntry { ServerKey = attempt.Key };
                _savedServers.Add(entry);
            }
            entry.Password = attempt.Password;
            if (!string.IsNullOrEmpty(attempt.Ids.ServerName)) entry.ServerName = attempt.Ids.ServerName;
            entry.LastSaved = DateTime.UtcNow;
            MarkUsed(entry, attempt.Ids);
            Plugin.Log.LogInfo($"[AutoServerPassword] Saved password for '{DisplayName(entry)}'.");
            _notifications.Enqueue($"AutoServerPassword: Password saved for {DisplayName(entry)}");
        }
        else if (attempt.IsAuto)
        {
            if (entry != null) MarkUsed(entry, attempt.Ids);
            _notifications.Enqueue($"AutoServerPassword: Used saved password for {(entry != null ? DisplayName(entry) : attempt.Key)}");
        }

        _failedThisSession.Remove(attempt.Key);
        _activeAttempt = null;
    }

    /// <summary>
    /// Marks the key as failed this session, and removes a rejected auto-submitted password when
    /// PurgeOnWrongPassword is on.
    /// </summary>
    public static void OnPasswordError(ZNet znet, ZRpc rpc)
    {
        var attempt = _activeAttempt;
        if (attempt == null) return;

        _failedThisSession.Add(attempt.Key);
        if (attempt.IsAuto && PluginConfig.PurgeOnWrongPassword.Value)
        {
            SavedServerEntry? entry = FindByKey(attempt.Key);
            _savedServers.RemoveAll(e => SameId(e.ServerKey, attempt.Key));
            SaveToDisk();
            WasAutoPasswordPurged = true;
            PurgedServerName = entry != null ? DisplayName(entry) : attempt.Ids.ServerName;
            Plugin.Log.LogWarning($"[AutoServerPassword] Saved password for '{PurgedServerName}' was rejected and has been removed.");
        }
        _activeAttempt = null;
    }

    /// <summary>
    /// Shows the oldest queued notification once the HUD exists; with ShowNotifications off the
    /// queue is dropped.
    /// </summary>
    public static void TryDisplayQueuedNotification()
    {
        if (!PluginConfig.ShowNotifications.Value)
        {
            _notifications.Clear();
            return;
        }
        if (_notifications.Count == 0 || MessageHud.instance == null) return;

        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, _notifications.Dequeue());
    }

    private static void MarkUsed(SavedServerEntry entry, ServerIdentifiers ids)
    {
        entry.Aliases ??= new List<string>();
        foreach (string id in ids.AllIdentifiers)
        {
            if (!SameId(id, entry.ServerKey) && !HasAlias(entry, id)) entry.Aliases.Add(id);
        }
        entry.LastUsed = DateTime.UtcNow;
        SaveToDisk();
    }

    private static SavedServerEntry? FindByKey(string key) => _savedServers.FirstOrDefault(e => SameId(e.ServerKey, key));

    private static bool HasAlias(SavedServerEntry entry, string id) => entry.Aliases != null && entry.Aliases.Any(a => SameId(a, id));

    private static bool SameId(string? a, string? b) => !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string DisplayName(SavedServerEntry entry) => !string.IsNullOrEmpty(entry.ServerName) ? entry.ServerName : entry.ServerKey;
}
