/*
 * Declares the mod's settings and binds them to the BepInEx config file, where Bind returns any
 * value already saved there and otherwise the default given. The entries are null until
 * Plugin.Awake calls Bind, so nothing may read them earlier; afterwards Plugin, the Harmony
 * patches and the manager window read .Value whenever they need a setting, so changes made at
 * runtime take effect at their next check.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace AutoServerPassword;

/// <summary>
/// Static class holding configuration entries bound via BepInEx.
/// </summary>
public static class PluginConfig
{
    /// <summary>
    /// Checked by most patches and by Plugin.Update and OnGUI, which return early when it is false;
    /// the console command registration and the ZNet.OnDestroy cleanup run regardless.
    /// </summary>
    public static ConfigEntry<bool> Enabled { get; private set; } = null!;
    
    // Use F7 by default to prevent common conflicts with developer console mods (which may hook/override F5)
    public static ConfigEntry<KeyboardShortcut> ToggleHotkey { get; private set; } = null!;
    
    // An optional console hotkey toggle to act as a failsafe for the developer console
    public static ConfigEntry<KeyboardShortcut> ConsoleHotkey { get; private set; } = null!;
    
    /// <summary>
    /// Read by the handshake patch to decide whether a matching saved password is sent;
    /// HidePasswordDialog then picks between hiding the prompt and showing it filled in.
    /// </summary>
    public static ConfigEntry<bool> AutoSubmit { get; private set; } = null!;
    public static ConfigEntry<bool> HidePasswordDialog { get; private set; } = null!;
    public static ConfigEntry<bool> AutoSave { get; private set; } = null!;
    public static ConfigEntry<bool> PurgeOnWrongPassword { get; private set; } = null!;
    public static ConfigEntry<bool> ShowNotifications { get; private set; } = null!;
    public static ConfigEntry<bool> HighlightSavedInServerList { get; private set; } = null!;

    public static void Bind(ConfigFile config)
    {
        Enabled = config.Bind(
            "General", 
            "Enabled", 
            true, 
            "Master switch to enable or disable the AutoServerPassword mod.");
            
        ToggleHotkey = config.Bind(
            "General", 
            "ToggleHotkey", 
            new KeyboardShortcut(KeyCode.F7), 
            "Key to toggle the AutoServerPassword in-game manager window. Change this to any key to avoid conflicts with dev console mods.");
            
        // The None default leaves this hotkey off, since Plugin.Update ignores a shortcut whose
        // main key is None.
        ConsoleHotkey = config.Bind(
            "General", 
            "ConsoleHotkey", 
            new KeyboardShortcut(KeyCode.None), 
            "Optional alternate key to toggle Valheim's developer console. Useful if a dev console mod overrides or conflicts with F5.");
            
        AutoSubmit = config.Bind(
            "General", 
            "AutoSubmit", 
            true, 
            "Automatically submit the saved password when connecting to a known server.");
            
        HidePasswordDialog = config.Bind(
            "General", 
            "HidePasswordDialog", 
            true, 
            "If true, the password prompt dialog will not render when a saved password is automatically entered.");
            
        AutoSave = config.Bind(
            "General", 
            "AutoSave", 
            true, 
            "Automatically save the password for a server after successfully connecting with it.");
            
        PurgeOnWrongPassword = config.Bind(
            "General", 
            "PurgeOnWrongPassword", 
            true, 
            "Automatically remove the saved password if the server rejects it (e.g. if the server password changed), so you are prompted next time.");
            
        ShowNotifications = config.Bind(
            "UI", 
            "ShowNotifications", 
            true, 
            "Show an in-game HUD notification when a password is auto-submitted or saved.");
            
        // Checked by the server list patch together with Enabled before it tints lock icons.
        HighlightSavedInServerList = config.Bind(
            "UI", 
            "HighlightSavedInServerList", 
            true, 
            "In the server browser list, tint the lock icon green and note in tooltip for servers that have saved passwords.");
    }
}
