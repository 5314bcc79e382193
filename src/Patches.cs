using BepInEx.Configuration;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AutoServerPassword;

/// <summary>
/// Captures the ServerJoinData and name of the server being joined before the handshake starts.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.JoinServer))]
public static class Patch_FejdStartup_JoinServer
{
    /// <summary>
    /// Captures the join data before the handshake so later RPC handlers can identify the server.
    /// Errors are only logged, so the join always proceeds.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    public static void Prefix(FejdStartup __instance)
    {
        if (!PluginConfig.Enabled.Value) return;

        try
        {
            ServerJoinData joinData = __instance.GetServerToJoin();
            ServerPasswordManager.LastJoiningServerData = joinData.ToString();
            ServerPasswordManager.LastJoiningServerName = MultiBackendMatchmaking.GetServerName(joinData);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[AutoServerPassword] Error capturing joining server data: {ex}");
        }
    }
}

/// <summary>
/// Intercepts Valheim's password negotiation (RPC_ClientHandshake).
/// If a saved password exists and has not failed this session, it is submitted automatically
/// and the original handler is skipped; otherwise the normal password prompt is shown.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_ClientHandshake))]
public static class Patch_ZNet_RPC_ClientHandshake
{
    /// <summary>
    /// Returning true runs the game's handler and shows the prompt, while false skips it. Every
    /// path except a successful auto-submit returns true, including exceptions.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    public static bool Prefix(ZNet __instance, ZRpc rpc, bool needPassword, string serverPasswordSalt)
    {
        if (__instance.IsServer() || !PluginConfig.Enabled.Value) return true;

        if (!needPassword)
        {
            return true;
        }

        try
        {
            var ids = ServerPasswordManager.CollectCurrentIdentifiers(__instance, rpc);

            if (PluginConfig.AutoSubmit.Value && ServerPasswordManager.TryFindSavedPassword(ids, out var entry, out string matchedKey))
            {
                string primaryKey = entry.ServerKey;
                // A key that was rejected earlier this session is not submitted again. This
                // prevents a loop that resends the same wrong password; the user gets the prompt
                // instead.
                if (!ServerPasswordManager.IsFailedThisSession(primaryKey))
                {
                    string displayName = !string.IsNullOrEmpty(entry.ServerName) ? entry.ServerName : primaryKey;
                    Plugin.Log.LogInfo($"[AutoServerPassword] Server '{displayName}' requires a password. Found saved password (matched key: '{matchedKey}'). Auto-submitting...");

                    // The original handler is skipped on this path, so the salt and the rpc are
                    // assigned here before OnPasswordEntered is called.
                    ZNet.m_serverPasswordSalt = serverPasswordSalt;
                    __instance.m_connectingDialog.gameObject.SetActive(false);

                    // This must run before OnPasswordEntered below. The OnPasswordEntered prefix
                    // checks HasActiveAutoAttempt and would otherwise record the submission again
                    // as a manual entry.
                    ServerPasswordManager.RecordActiveAttempt(primaryKey, entry.Password, true, ids);

                    if (PluginConfig.HidePasswordDialog.Value)
                    {
                        // Hide the standard password prompt prefab
                        __instance.m_passwordDialog.gameObject.SetActive(false);
                    }
                    else
                    {
                        // Show the password dialog prefilled with the password for visibility
                        __instance.m_passwordDialog.gameObject.SetActive(true);
                        var pwdInput = __instance.m_passwordDialog.GetComponentInChildren<GUIFramework.GuiInputField>();
                        if (pwdInput != null)
                        {
                            pwdInput.text = entry.Password;
                        }
                    }

                    // Submit password immediately
                    __instance.m_tempPasswordRPC = rpc;
                    __instance.OnPasswordEntered(entry.Password);

                    // Skip the original method execution to prevent password dialog pop-up
                    return false;
                }
                else
                {
                    Plugin.Log.LogWarning($"[AutoServerPassword] Saved password for '{primaryKey}' previously failed this session. Prompting for new password.");
                }
            }
            else
            {
                Plugin.Log.LogInfo("[AutoServerPassword] Server requires password, but no saved password was found. Displaying password prompt.");
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[AutoServerPassword] Error in RPC_ClientHandshake: {ex}");
        }

        return true;
    }
}

/// <summary>
/// Detects when a user manually enters a password in the dialog prompt.
/// We mark this attempt as non-auto so it gets saved to disk after a successful join.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.OnPasswordEntered))]
public static class Patch_ZNet_OnPasswordEntered
{
    [HarmonyLib.HarmonyPrefix]
    public static void Prefix(ZNet __instance, string pwd)
    {
        if (__instance.IsServer() || !PluginConfig.Enabled.Value) return;

        try
        {
            // If an auto-submit attempt is already going on, we already recorded it.
            // If the user manually typed something (e.g. correcting a bad saved password),
            // we record it as a new manual attempt.
            if (!string.IsNullOrEmpty(pwd) && !ServerPasswordManager.HasActiveAutoAttempt)
            {
                var ids = ServerPasswordManager.CollectCurrentIdentifiers(__instance, __instance.m_tempPasswordRPC);
                string primaryKey = ids.PrimaryServerKey;
                string displayName = !string.IsNullOrEmpty(ids.ServerName) ? ids.ServerName : primaryKey;

                Plugin.Log.LogInfo($"[AutoServerPassword] User entered password for '{displayName}'. Waiting to confirm connection...");
                ServerPasswordManager.RecordActiveAttempt(primaryKey, pwd, false, ids);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[AutoServerPassword] Error in OnPasswordEntered: {ex}");
        }
    }
}

/// <summary>
/// Detects when the connection handshake completes successfully on the client.
/// We check peer connection state after peer info updates to verify success.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
public static class Patch_ZNet_RPC_PeerInfo
{
    /// <summary>
    /// A postfix runs after the game has processed the peer info. Success is counted only if the
    /// status is Connected at that point.
    /// </summary>
    [HarmonyLib.HarmonyPostfix]
    public static void Postfix(ZNet __instance, ZRpc rpc)
    {
        if (__instance.IsServer() || !PluginConfig.Enabled.Value) return;

        try
        {
            // If ZNet is already connected, handshake completed successfully!
            if (ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected)
            {
                ServerPasswordManager.OnConnectionSuccess(__instance, rpc);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[AutoServerPassword] Error in RPC_PeerInfo: {ex}");
        }
    }
}

/// <summary>
/// Detects server-side connection rejections with error code 6 (wrong password).
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_Error))]
public static class Patch_ZNet_RPC_Error
{
    /// <summary>
    /// A prefix runs before the game's own handling of the error.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    public static void Prefix(ZNet __instance, ZRpc rpc, int error)
    {
        if (__instance.IsServer() || !PluginConfig.Enabled.Value) return;

        try
        {
            // ERROR_WRONGPASSWORD = 6
            if (error == 6)
            {
                ServerPasswordManager.OnPasswordError(__instance, rpc);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[AutoServerPassword] Error in RPC_Error: {ex}");
        }
    }
}

/// <summary>
/// Intercepts Valheim's ConnectError message display to show AutoServerPassword status.
/// If a saved password was removed after being rejected, a note is appended to the error text.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
public static class Patch_FejdStartup_ShowConnectError
{
    [HarmonyLib.HarmonyPostfix]
    public static void Postfix(FejdStartup __instance, ZNet.ConnectionStatus statusOverride)
    {
        if (!PluginConfig.Enabled.Value) return;

        try
        {
            // Append status to the error message box
            if (ServerPasswordManager.WasAutoPasswordPurged && __instance.m_connectionFailedError != null)
            {
                string name = !string.IsNullOrEmpty(ServerPasswordManager.PurgedServerName) ? ServerPasswordManager.PurgedServerName : "the server";
                __instance.m_connectionFailedError.text += $"\n\n<color=#FFCC00>AutoServerPassword: Saved password for {name} was incorrect (or changed) and has been removed.\nClick Join to enter the new password.</color>";

                // Reset flag after dialog opens
                ServerPasswordManager.WasAutoPasswordPurged = false;
                ServerPasswordManager.PurgedServerName = null;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[AutoServerPassword] Error in ShowConnectError: {ex}");
        }
    }
}

/// <summary>
/// Highlights servers in the Server List UI which have a saved password key matching them.
/// The lock icon of password-protected servers is tinted green and the tooltip notes the
/// saved password if one exists; otherwise the icon is reset to white.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ServerListElement), nameof(ServerListElement.UpdateTextAndIcons))]
public static class Patch_ServerListElement_UpdateTextAndIcons
{
    private static readonly Color SavedPasswordLockColor = new Color(0.35f, 1f, 0.45f, 1f);

    [HarmonyLib.HarmonyPostfix]
    public static void Postfix(ServerListElement __instance, ref ServerListEntryData serverEntry)
    {
        if (!PluginConfig.Enabled.Value || !PluginConfig.HighlightSavedInServerList.Value) return;

        try
        {
            // Only password-protected entries are changed. Icons of open servers are left
            // untouched.
            if (serverEntry.IsPasswordProtected && __instance.m_private != null)
            {
                var iconImage = __instance.m_private.GetComponent<Image>();
                bool hasSavedPassword = ServerPasswordManager.HasSavedPassword(serverEntry.m_joinData);

                if (hasSavedPassword)
                {
                    if (iconImage != null)
                    {
                        // Tint lock icon green to denote saved password is stored
                        iconImage.color = SavedPasswordLockColor;
                    }

                    // Add a subtle tooltip indicator if the tooltip component is present
                    if (__instance.m_tooltip != null && !string.IsNullOrEmpty(__instance.m_tooltip.m_text))
                    {
                        // Only append if it's not already appended
                        if (!__instance.m_tooltip.m_text.Contains("Password Saved"))
                        {
                            __instance.m_tooltip.m_text += "\n<color=#55FF55>Password Saved (Auto-login enabled)</color>";
                        }
                    }
                }
                else
                {
                    // Resetting to white covers a password that was deleted after the icon was
                    // tinted.
                    if (iconImage != null)
                    {
                        iconImage.color = Color.white;
                    }
                }
            }
        }
        catch
        {
            // Silently ignore tooltip UI null references
        }
    }
}

/// <summary>
/// Displays any queued notification from the main Game update loop.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Game), nameof(Game.Update))]
public static class Patch_Game_Update
{
    [HarmonyLib.HarmonyPostfix]
    public static void Postfix()
    {
        if (!PluginConfig.Enabled.Value) return;

        ServerPasswordManager.TryDisplayQueuedNotification();
    }
}

/// <summary>
/// Clean up possible stale active attempt if ZNet is destroyed or a connection fails entirely.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
public static class Patch_ZNet_OnDestroy
{
    [HarmonyLib.HarmonyPostfix]
    public static void Postfix()
    {
        // Runs even when the mod is disabled, so no attempt outlives the ZNet instance.
        ServerPasswordManager.ClearActiveAttempt();
    }
}

/// <summary>
/// Intercepts the developer console initialization to register our custom commands.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
public static class Patch_Terminal_InitTerminal
{
    [HarmonyLib.HarmonyPostfix]
    public static void Postfix()
    {
        new Terminal.ConsoleCommand(
            "savedpasswords",
            "Manage saved server passwords. Subcommands: list, list --show, remove <name/key>, clear",
            HandleSavedPasswordsCommand,
            false, false, false, false, false, false,
            null,
            false, false, false
        );
    }

    private static void HandleSavedPasswordsCommand(Terminal.ConsoleEventArgs args)
    {
        Terminal terminal = args.Context;
        if (terminal == null) return;

        // With no subcommand, the command behaves as "list".
        if (args.Length < 2 || string.Equals(args[1], "list", StringComparison.OrdinalIgnoreCase))
        {
            // "--show" is recognised only as the third token.
            bool showPasswords = args.Length >= 3 && string.Equals(args[2], "--show", StringComparison.OrdinalIgnoreCase);
            var saved = ServerPasswordManager.GetAllSavedServers();

            if (saved.Count == 0)
            {
                terminal.AddString("AutoServerPassword: No saved server passwords found.");
                return;
            }

            terminal.AddString($"AutoServerPassword: {saved.Count} saved server password(s):");
            for (int i = 0; i < saved.Count; i++)
            {
                var s = saved[i];
                string pwDisplay = showPasswords ? s.Password : MaskPassword(s.Password);
                string name = !string.IsNullOrEmpty(s.ServerName) ? $"\"{s.ServerName}\"" : "(unnamed)";
                terminal.AddString($"[{i + 1}] {name} (Key: {s.ServerKey}) -> Password: [{pwDisplay}] (Last used: {s.LastUsed:yyyy-MM-dd HH:mm})");
            }
        }
        else if (string.Equals(args[1], "remove", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Length < 3)
            {
                terminal.AddString("Usage: savedpasswords remove <server_name_or_key>");
                return;
            }

            // The remaining arguments are joined with single spaces so names containing spaces can
            // be targeted. Runs of spaces in the input collapse to one.
            string target = string.Join(" ", args.Args.Skip(2));
            if (ServerPasswordManager.RemoveSavedPassword(target))
            {
                terminal.AddString($"AutoServerPassword: Removed saved password for '{target}'.");
            }
            else
            {
                terminal.AddString($"AutoServerPassword: No saved password found matching '{target}'.");
            }
        }
        else if (string.Equals(args[1], "clear", StringComparison.OrdinalIgnoreCase))
        {
            ServerPasswordManager.ClearAllPasswords();
            terminal.AddString("AutoServerPassword: All saved server passwords have been cleared.");
        }
        else
        {
            terminal.AddString("Unknown subcommand. Usage: savedpasswords [list / list --show / remove <target> / clear]");
        }
    }

    /// <summary>
    /// Keeps the first and last characters. For example, "secret" becomes "s****t" and "abc"
    /// becomes "a*c". Two characters or fewer are fully starred, and empty stays empty.
    /// </summary>
    private static string MaskPassword(string pw)
    {
        if (string.IsNullOrEmpty(pw)) return "";
        if (pw.Length <= 2) return new string('*', pw.Length);
        return pw[0] + new string('*', Math.Max(1, pw.Length - 2)) + pw[pw.Length - 1];
    }
}
