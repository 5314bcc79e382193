// Does the host's part: loads the plugin as BepInEx would, makes the game's main menu and console,
// and plays the game from the actions typed on standard input, one a line, running a frame after each.
using System.Linq;
using AutoServerPassword;
using BepInEx;
using GUIFramework;
using UnityEngine;
using UnityEngine.UI;

var host = new Host(args.FirstOrDefault());
string? line;
while ((line = System.Console.ReadLine()) != null && host.Run(line)) { }
host.Quit();

public class Host
{
    private readonly GameObject _plugin = new("BepInEx_Manager");
    private readonly FejdStartup _menu;
    private string _shown = "";

    public Host(string? configPath)
    {
        if (configPath != null) Paths.ConfigPath = configPath;
        _plugin.AddComponent<Plugin>();
        _menu = new GameObject("Menu").AddComponent<FejdStartup>();
        new GameObject("Console").AddComponent<Console>();
    }

    /// <summary>Does one action and runs a frame; false for quit.</summary>
    public bool Run(string line)
    {
        string[] words = line.Trim().Split(' ', 2);
        string rest = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "server" when rest.Split(' ', 3) is { Length: 3 } server:
                MultiBackendMatchmaking.Servers.Add(new ServerListEntryData(new ServerJoinData(server[0]), server[2], server[1] == "-" ? null : server[1]));
                break;
            case "servers":
                foreach (var entry in MultiBackendMatchmaking.Servers)
                {
                    var element = new GameObject("ServerListElement").AddComponent<ServerListElement>();
                    element.UpdateTextAndIcons(entry);
                    string icon = element.m_private.activeSelf ? $"lock {element.m_private.GetComponent<Image>()!.color}" : "no lock";
                    System.Console.WriteLine($"{entry.m_name}: {icon}, tooltip: {element.m_tooltip.m_text.Replace("\n", " / ")}");
                }
                break;
            case "join" when rest != "":
                _menu.m_joinServer = new ServerJoinData(rest);
                _menu.JoinServer();
                break;
            case "password" when OpenPasswordField() is { } field:
                field.text = rest;
                field.gameObject.SetActive(false);
                ZNet.instance!.OnPasswordEntered(rest);
                break;
            case "leave" when Game.instance != null:
                Leave();
                break;
            case "console":
                Console.instance!.TryRunCommand(rest);
                break;
            case "key" when System.Enum.TryParse(rest, out KeyCode key):
                Input.KeysDown.Add(key);
                Event.current = new Event { type = EventType.KeyDown, keyCode = key };
                break;
            case "click":
                GUI.ClickedLabel = rest;
                Event.current = new Event { type = EventType.MouseUp };
                break;
            case "type":
                GUI.TypedText = rest;
                Event.current = new Event { type = EventType.KeyDown };
                break;
            case "paste":
                System.Console.WriteLine($"Clipboard: {GUIUtility.systemCopyBuffer}");
                break;
            case "quit":
                return false;
            case "frame":
                break;
            default:
                System.Console.WriteLine($"Can't do now: {line}");
                break;
        }
        Frame();
        return true;
    }

    /// <summary>Leaves the world or connection, if any, and unloads the plugin.</summary>
    public void Quit()
    {
        Leave();
        Object.Destroy(_plugin);
    }

    private static void Leave()
    {
        if (Game.instance != null) Object.Destroy(Game.instance.gameObject);
        if (ZNet.instance != null) Object.Destroy(ZNet.instance.gameObject);
    }

    /// <summary>The password dialog's field, while the dialog is open.</summary>
    private static GuiInputField? OpenPasswordField() =>
        ZNet.instance?.m_passwordDialog is { } dialog && dialog.gameObject.activeSelf ? dialog.GetComponentInChildren<GuiInputField>() : null;

    private void OnGUI(Event guiEvent)
    {
        Event.current = new Event { type = EventType.Layout };
        _plugin.SendMessage("OnGUI");
        Event.current = guiEvent;
        _plugin.SendMessage("OnGUI");
    }

    private void Frame()
    {
        _plugin.SendMessage("Update");
        // As in Unity, each event's OnGUI pass follows a Layout pass: the frame's key or mouse
        // event, if any, then Repaint.
        if (Event.current.type != EventType.Repaint) OnGUI(Event.current);
        OnGUI(new Event());
        Game.instance?.Update();
        Input.KeysDown.Clear();
        Event.current = new Event();
        GUI.ClickedLabel = null;
        GUI.TypedText = null;

        var error = _menu.m_connectionFailedError;
        string shown = $"[Screen] connection: {(ZNet.instance != null ? ZNet.GetConnectionStatus() : "none")}"
            + $", password dialog: {(OpenPasswordField() is { } field ? $"open \"{field.text}\"" : "closed")}"
            + $", console: {(Console.instance!.m_chatWindow.gameObject.activeSelf ? "open" : "closed")}"
            + (error.gameObject.activeSelf ? $"\n[Error] {error.text}" : "");
        if (shown != _shown) System.Console.WriteLine(shown);
        _shown = shown;
    }
}
