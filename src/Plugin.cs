/*
 * Entry point that BepInEx loads: Awake binds the config, initialises the password store and
 * applies every Harmony patch in this assembly, Update watches the two hotkeys each frame, and
 * OnGUI hands drawing to PasswordManagerGui.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace AutoServerPassword;

/// <summary>
/// BepInEx plugin entry point for AutoServerPassword.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "Teltara.AutoServerPassword";
    public const string PluginName = "AutoServerPassword";
    public const string PluginVersion = "1.0.2";

    internal static Plugin Instance { get; private set; } = null!;
    internal static ManualLogSource Log { get; private set; } = null!;
    internal static Harmony Harmony { get; private set; } = null!;

    private void Awake()
    {
        Instance = this;
        Log = base.Logger;

        // Config is bound first because the patches and Update read PluginConfig entries, which
        // stay null until Bind runs; patching comes last so no hook fires before the store is
        // initialised.
        PluginConfig.Bind(Config);
        ServerPasswordManager.Initialize();

        Harmony = new Harmony(PluginGuid);
        Harmony.PatchAll(Assembly.GetExecutingAssembly());

        Log.LogInfo($"{PluginName} {PluginVersion} loaded successfully. Press {PluginConfig.ToggleHotkey.Value} to open password manager.");
    }

    private void Update()
    {
        if (!PluginConfig.Enabled.Value)
        {
            // Turning the master switch off also closes the manager window, so it does not
            // reappear when the switch is turned back on.
            PasswordManagerGui.Visible = false;
            return;
        }

        if (PluginConfig.ToggleHotkey.Value.IsDown())
        {
            // Only toggle if the bound key is a real key (not "Unbound")
            if (PluginConfig.ToggleHotkey.Value.MainKey != KeyCode.None)
            {
                PasswordManagerGui.Toggle();
            }
        }

        // Optional fallback toggle for dev console (in case F5 is overridden by other mods/tweaks)
        if (PluginConfig.ConsoleHotkey.Value.MainKey != KeyCode.None)
        {
            if (PluginConfig.ConsoleHotkey.Value.IsDown())
            {
                ToggleConsole();
            }
        }
    }

    private void OnGUI()
    {
        if (!PluginConfig.Enabled.Value) return;
        PasswordManagerGui.Draw();
    }

    private void ToggleConsole()
    {
        if (Console.instance != null && Console.instance.m_chatWindow != null)
        {
            // The console is shown or hidden by flipping its chat window's active state, and on
            // opening, its input field takes focus so typing goes straight in.
            bool newState = !Console.instance.m_chatWindow.gameObject.activeSelf;
            Console.instance.m_chatWindow.gameObject.SetActive(newState);
            if (newState && Console.instance.m_input != null)
            {
                Console.instance.m_input.ActivateInputField();
            }
        }
    }

    private void OnDestroy()
    {
        // UnpatchSelf removes only the patches made under this plugin's Harmony id.
        Harmony?.UnpatchSelf();
        Instance = null!;
    }
}
