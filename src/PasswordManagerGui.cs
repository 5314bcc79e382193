/*
 * Draws an IMGUI window, called from Plugin.OnGUI on every GUI pass, that lists the saved server
 * passwords from ServerPasswordManager and lets the user filter, reveal, copy, delete, clear or
 * reload them and flip three PluginConfig switches. State lives in static fields, so the position,
 * scroll offset, filter and revealed keys persist across openings. Draw places the window,
 * DrawWindowContents lays out its rows, DrawServerCard draws one entry, and SetStatus starts the
 * status line that DrawWindowContents counts down and clears.
 */
using GUIFramework;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AutoServerPassword;

/// <summary>
/// Draws the in-game window that lists and manages saved server passwords.
/// </summary>
public static class PasswordManagerGui
{
    private static Rect _windowRect = new Rect(70f, 90f, 540f, 440f);
    private static Vector2 _scrollPosition = Vector2.zero;
    private static string _filterText = "";
    private static bool _confirmClearAll;
    /// <summary>
    /// Server keys whose passwords show in plain text, matched without regard to case. Toggle does
    /// not clear this set, so a revealed password stays revealed after the window is closed and
    /// reopened.
    /// </summary>
    private static readonly HashSet<string> _revealedPasswords = new(StringComparer.OrdinalIgnoreCase);

    private static string _statusMessage = "";
    private static float _statusMessageTimer;

    private const int WindowId = 4281168;

    public static bool Visible { get; set; } = false;

    /// <summary>
    /// Opening the window resets the Clear All confirmation and the status line, so a half-finished
    /// confirm never carries into a new opening; closing leaves the cursor state as it is.
    /// </summary>
    public static void Toggle()
    {
        Visible = !Visible;
        if (Visible)
        {
            // Unlock cursor while the UI is visible
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            _confirmClearAll = false;
            _statusMessage = "";
        }
    }

    public static void Draw()
    {
        if (!Visible) return;

        // Force unlock cursor so user can click inside the window
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        // Constrain window position so it doesn't go off-screen
        _windowRect.x = Mathf.Clamp(_windowRect.x, 0, Mathf.Max(0, Screen.width - _windowRect.width));
        _windowRect.y = Mathf.Clamp(_windowRect.y, 0, Mathf.Max(0, Screen.height - _windowRect.height));

        _windowRect = GUI.Window(
            WindowId,
            _windowRect,
            DrawWindowContents,
            "AutoServerPassword — Saved Server Passwords"
        );
    }

    private static void DrawWindowContents(int id)
    {
        // Close on Escape key
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
        {
            Visible = false;
            // Using the event keeps the Escape press from reaching controls that handle it later
            // in this pass.
            Event.current.Use();
            return;
        }

        // Allow dragging the window by the top title bar
        GUI.DragWindow(new Rect(0, 0, _windowRect.width - 30f, 25f));

        // Close button (X)
        if (GUI.Button(new Rect(_windowRect.width - 25f, 3f, 22f, 20f), "X"))
        {
            Visible = false;
            return;
        }

        GUILayout.BeginVertical();

        // Status Message Area
        if (!string.IsNullOrEmpty(_statusMessage))
        {
            // Unscaled time keeps the countdown running when the game's timescale is slowed or
            // paused. The timer only advances while the window is drawn, once a frame in its
            // Repaint pass, and the message goes in a Layout pass, so every pass of a frame draws
            // the controls that its Layout pass planned.
            if (Event.current.type == EventType.Repaint) _statusMessageTimer -= Time.unscaledDeltaTime;
            if (_statusMessageTimer <= 0f && Event.current.type == EventType.Layout)
            {
                _statusMessage = "";
            }
            else
            {
                GUILayout.Space(2f);
                GUI.color = Color.cyan;
                GUILayout.Label(_statusMessage);
                GUI.color = Color.white;
            }
        }

        // Toggles Bar
        GUILayout.BeginHorizontal();
        // Each toggle writes its PluginConfig entry only when the drawn value differs from the
        // stored one, so the entry is assigned on a click rather than on every GUI pass. The
        // handshake patch reads AutoSubmit and HidePasswordDialog at the next password prompt.
        bool autoSubmit = GUILayout.Toggle(PluginConfig.AutoSubmit.Value, "Auto-Submit");
        if (autoSubmit != PluginConfig.AutoSubmit.Value) PluginConfig.AutoSubmit.Value = autoSubmit;

        bool hideDialog = GUILayout.Toggle(PluginConfig.HidePasswordDialog.Value, "Hide Dialog");
        if (hideDialog != PluginConfig.HidePasswordDialog.Value) PluginConfig.HidePasswordDialog.Value = hideDialog;

        bool autoSave = GUILayout.Toggle(PluginConfig.AutoSave.Value, "Auto-Save");
        if (autoSave != PluginConfig.AutoSave.Value) PluginConfig.AutoSave.Value = autoSave;
        GUILayout.EndHorizontal();

        GUILayout.Space(4f);

        // Search/Filter Bar
        GUILayout.BeginHorizontal();
        GUILayout.Label("Search:", GUILayout.Width(50f));
        // The Clear button and the list follow the filter that this pass's Layout pass saw, so
        // typing or clearing changes them from the next Layout pass.
        string shownFilter = _filterText;
        _filterText = GUILayout.TextField(_filterText);
        // The Clear button shows for any non-empty filter, including one of only spaces, which the
        // list below treats as no filter at all.
        if (!string.IsNullOrEmpty(shownFilter) && GUILayout.Button("Clear", GUILayout.Width(50f)))
        {
            _filterText = "";
        }
        GUILayout.EndHorizontal();

        GUILayout.Space(4f);

        // List of saved servers
        IReadOnlyList<SavedServerEntry> saved = ServerPasswordManager.GetAllSavedServers();

        if (!string.IsNullOrWhiteSpace(shownFilter))
        {
            // A server matches when the filter appears, ignoring case, in its name, its key or any
            // alias; filter "lobby" matches a server named "Main Lobby". Null or empty names and
            // keys are skipped, and ToList keeps the result indexable for the loop below.
            saved = saved.Where(s =>
                (!string.IsNullOrEmpty(s.ServerName) && s.ServerName.IndexOf(shownFilter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (!string.IsNullOrEmpty(s.ServerKey) && s.ServerKey.IndexOf(shownFilter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                (s.Aliases != null && s.Aliases.Any(a => a.IndexOf(shownFilter, StringComparison.OrdinalIgnoreCase) >= 0))
            ).ToList();
        }

        _scrollPosition = GUILayout.BeginScrollView(_scrollPosition, GUILayout.Height(260f));

        if (saved.Count == 0)
        {
            GUILayout.Space(20f);
            GUILayout.Label("<color=#CCCCCC><i>No saved server passwords found.\nWhen you connect to a password-protected server, it will be automatically saved here.</i></color>");
        }
        else
        {
            for (int i = 0; i < saved.Count; i++)
            {
                DrawServerCard(saved[i], i);
            }
        }

        GUILayout.EndScrollView();

        GUILayout.Space(6f);

        // Footer Actions
        GUILayout.BeginHorizontal();

        // Clearing everything takes two clicks: the first swaps Clear All for a red confirm button
        // and a Cancel button, and only the confirm button calls ClearAllPasswords.
        if (!_confirmClearAll)
        {
            if (GUILayout.Button("Clear All", GUILayout.Width(80f)))
            {
                _confirmClearAll = true;
            }
        }
        else
        {
            GUI.color = Color.red;
            if (GUILayout.Button("CONFIRM CLEAR?", GUILayout.Width(130f)))
            {
                ServerPasswordManager.ClearAllPasswords();
                _confirmClearAll = false;
                SetStatus("All saved server passwords cleared.");
            }
            GUI.color = Color.white;

            if (GUILayout.Button("Cancel", GUILayout.Width(60f)))
            {
                _confirmClearAll = false;
            }
        }

        GUILayout.FlexibleSpace();

        if (GUILayout.Button("Reload", GUILayout.Width(70f)))
        {
            // Asks ServerPasswordManager to load again from disk; the filter and the revealed keys
            // are left as they are.
            ServerPasswordManager.LoadFromDisk();
            SetStatus("Reloaded passwords from disk.");
        }

        if (GUILayout.Button("Close", GUILayout.Width(70f)))
        {
            Visible = false;
        }

        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Draws one boxed entry. The name falls back to the key when the name is empty, and that same
    /// text appears in the status message after a delete.
    /// </summary>
    private static void DrawServerCard(SavedServerEntry entry, int index)
    {
        GUILayout.BeginVertical(GUI.skin.box);

        // Row 1: Server Name and Delete button
        GUILayout.BeginHorizontal();
        string displayName = !string.IsNullOrEmpty(entry.ServerName) ? entry.ServerName : entry.ServerKey;
        GUILayout.Label($"<b><color=#FFD700>{displayName}</color></b>", GUILayout.ExpandWidth(true));

        GUI.color = new Color(1f, 0.4f, 0.4f, 1f);
        if (GUILayout.Button("Delete", GUILayout.Width(60f)))
        {
            ServerPasswordManager.RemoveSavedPassword(entry.ServerKey);
            SetStatus($"Removed saved password for {displayName}.");
        }
        GUI.color = Color.white;
        GUILayout.EndHorizontal();

        // Row 2: Server Key / Ip port
        GUILayout.Label($"<color=#AAAAAA>Key: {entry.ServerKey}</color>");

        // Row 3: Password and Visibility toggles
        GUILayout.BeginHorizontal();
        bool isRevealed = _revealedPasswords.Contains(entry.ServerKey);
        // Hidden passwords show one bullet per character but at least six, so short ones do not
        // give away their length: "abc" shows six bullets, a 10-character password ten.
        string pwDisplay = isRevealed ? entry.Password : new string('•', Math.Max(6, entry.Password.Length));

        GUILayout.Label("Password:", GUILayout.Width(70f));
        // The returned text is dropped, so typing into this field changes nothing.
        GUILayout.TextField(pwDisplay, GUILayout.Width(200f));

        if (GUILayout.Button(isRevealed ? "Hide" : "Show", GUILayout.Width(50f)))
        {
            if (isRevealed) _revealedPasswords.Remove(entry.ServerKey);
            else _revealedPasswords.Add(entry.ServerKey);
        }

        if (GUILayout.Button("Copy", GUILayout.Width(50f)))
        {
            // Copy puts the stored password on the system clipboard even while it is masked on
            // screen.
            GUIUtility.systemCopyBuffer = entry.Password;
            SetStatus("Password copied to clipboard!");
        }

        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        // Row 4: Last used timestamp
        GUILayout.Label($"<color=#888888><size=10>Last used: {entry.LastUsed:yyyy-MM-dd HH:mm}</size></color>");

        GUILayout.EndVertical();
        GUILayout.Space(2f);
    }

    private static void SetStatus(string message)
    {
        _statusMessage = message;
        // 3.5 seconds of unscaled time; at 60 frames a second the Repaint countdown removes the
        // message after about 210 frames.
        _statusMessageTimer = 3.5f;
    }
}
