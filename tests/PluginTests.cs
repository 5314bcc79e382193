/*
 * Drives the plugin through a scripted host on a fresh temporary config folder and asserts on
 * captured console output and on the saved-passwords JSON file. Each test writes its settings and
 * saved file before its first Play, because that call creates the host. Later Play calls reuse the
 * same session. The plugin state, the window flag, the frame time and the server list are shared
 * statics, so Dispose resets them after every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AutoServerPassword;
using Xunit;

// The patches, the manager and the game stand-in are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoServerPassword.Tests;

/// <summary>
/// Starts the plugin as the host does, in a new config folder, and plays the game through the host.
/// </summary>
public class PluginTests : IDisposable
{
    /// <summary>
    /// Declares a server and its password "secret", then joins it; the Saved entries below use this
    /// same address as the key and "My World" as the name.
    /// </summary>
    private const string MyWorld = "server 10.0.0.5:2456 secret My World";
    private const string Join = "join 10.0.0.5:2456";
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder, which
    /// Dispose deletes recursively.
    /// </summary>
    private readonly string _config = Directory.CreateTempSubdirectory().FullName;
    private Host? _host;

    private string SavedFile => Path.Combine(_config, "AutoServerPassword.SavedPasswords.json");

    private void Settings(string cfg) => File.WriteAllText(Path.Combine(_config, "Teltara.AutoServerPassword.cfg"), cfg);

    /// <summary>
    /// Writes a one-entry JSON array with the password and aliases inserted raw, so aliases must
    /// already be quoted and comma-separated; Saved("secret") gives "Aliases":[].
    /// </summary>
    private void Saved(string password, string aliases = "") => File.WriteAllText(SavedFile,
        $"[{{\"ServerKey\":\"10.0.0.5:2456\",\"Password\":\"{password}\",\"ServerName\":\"My World\",\"Aliases\":[{aliases}]}}]");

    /// <summary>Runs the lines in this session, starting it if needed, and returns what they printed.</summary>
    private string Play(params string[] lines)
    {
        // Captures everything the host and plugin print, including HUD, dialog and log lines, so
        // the tests can assert on it.
        var stdout = System.Console.Out;
        var output = new StringWriter();
        System.Console.SetOut(output);
        try
        {
            // Created only on the first call and then kept, so a second Play continues the same
            // connection and state.
            _host ??= new Host(_config);
            foreach (string line in lines) _host.Run(line);
        }
        finally
        {
            // Restored in finally so a throwing line cannot leave the console redirected for later
            // tests.
            System.Console.SetOut(stdout);
        }
        return output.ToString();
    }

    public void Dispose()
    {
        _host?.Quit();
        PasswordManagerGui.Visible = false;
        // Restores the default frame time that the window test changes.
        UnityEngine.Time.unscaledDeltaTime = 1f / 60f;
        MultiBackendMatchmaking.Servers.Clear();
        Directory.Delete(_config, true);
    }

    [Fact]
    public void TypedPasswordIsSavedAndNotifiedOnceTheWorldLoads()
    {
        string output = Play(MyWorld, Join, "password secret");

        // Empty quotes mean the dialog opened with no password filled in.
        Assert.Contains("password dialog: open \"\"", output);
        Assert.Contains("[HUD] AutoServerPassword: Password saved for My World", output);
        Assert.Matches("\"ServerKey\": \"10.0.0.5:2456\",\\s*\"Password\": \"secret\"", File.ReadAllText(SavedFile));
    }

    [Theory]
    [InlineData(true, "closed")]
    [InlineData(false, "open \"secret\"")]
    public void SavedPasswordIsAutoSubmitted(bool hideDialog, string dialog)
    {
        // Hiding the dialog leaves it closed; otherwise it opens already filled with the saved
        // password.
        Settings($"[General]\nHidePasswordDialog = {hideDialog}");
        Saved("secret");

        string output = Play(MyWorld, Join);

        Assert.Contains($"connection: Connected, password dialog: {dialog}", output);
        Assert.DoesNotContain("password dialog: open \"\"", output);
        Assert.Contains("[HUD] AutoServerPassword: Used saved password for My World", output);
    }

    [Fact]
    public void RejectedSavedPasswordIsRemovedAndNoted()
    {
        Saved("old");

        string output = Play(MyWorld, Join);

        // The plugin's note is appended to the game's own error text after a blank line.
        Assert.Contains("[Error] Incorrect password\n\n<color=#FFCC00>AutoServerPassword: Saved password for My World was incorrect", output);
        Assert.DoesNotContain("old", File.ReadAllText(SavedFile));
    }

    [Fact]
    public void RejectedSavedPasswordIsKeptWithoutPurgeAndPromptedUntilATypedOneWorks()
    {
        Settings("[General]\nPurgeOnWrongPassword = false");
        Saved("old");

        Assert.Contains("[Error] Incorrect password\n", Play(MyWorld, Join));
        Assert.Contains("\"old\"", File.ReadAllText(SavedFile));
        // No server line is needed again because the session persists; the kept wrong password is
        // not filled in, and the user is prompted.
        Assert.Contains("password dialog: open \"\"", Play(Join));

        // Leaving disconnects, so the next join tests the newly typed password.
        Play("password secret", "leave");
        Assert.Contains("Connected, password dialog: closed", Play(Join));
    }

    [Fact]
    public void AutoSubmitOffPromptsAndAutoSaveOffSavesNothing()
    {
        Settings("[General]\nAutoSubmit = false\nAutoSave = false");
        Saved("secret");

        Assert.Contains("password dialog: open \"\"", Play(MyWorld, Join));
        // Deleting the file first means any file present afterwards could only come from saving
        // the typed password.
        File.Delete(SavedFile);
        Assert.Contains("connection: Connected", Play("password secret"));
        Assert.False(File.Exists(SavedFile));
    }

    [Fact]
    public void ServerListTintsTheLockOfSavedServersOnly()
    {
        Saved("secret");

        string output = Play(MyWorld, "server 10.0.0.6:2456 pw Other", "servers");

        // A saved server gets a green-tinted lock and a tooltip note; an unsaved one stays white
        // with the plain tooltip.
        Assert.Contains("My World: lock RGBA(0.350, 1.000, 0.450, 1.000), tooltip: My World / 10.0.0.5:2456 / <color=#55FF55>Password Saved", output);
        Assert.Contains("Other: lock RGBA(1.000, 1.000, 1.000, 1.000), tooltip: Other / 10.0.0.6:2456\n", output);
    }

    [Fact]
    public void ConsoleCommandListsRemovesAndClears()
    {
        Saved("secret");

        // The masked form keeps the first and last characters, so "secret" shows as s****t.
        Assert.Contains("[1] \"My World\" (Key: 10.0.0.5:2456) -> Password: [s****t]", Play("console savedpasswords list"));
        Assert.Contains("Password: [secret]", Play("console savedpasswords list --show"));
        Assert.Contains("No saved password found matching 'No Such'", Play("console savedpasswords remove No Such"));
        // Extra spaces around and between words still match the name "My World".
        Assert.Contains("Removed saved password for 'My World'", Play("console savedpasswords  remove  My  World"));
        Assert.Contains("No saved server passwords found.", Play("console savedpasswords"));
        Saved("secret");
        Play("console savedpasswords clear");
        Assert.Equal("[]", File.ReadAllText(SavedFile));
        Assert.Contains("Unknown subcommand", Play("console savedpasswords purge"));
    }

    [Fact]
    public void WindowFiltersDeletesClearsAndReloads()
    {
        // The entries carry no Password field; the window only needs keys and names to list and
        // filter them.
        File.WriteAllText(SavedFile, "[{\"ServerKey\":\"a:1\",\"ServerName\":\"Alpha\"},{\"ServerKey\":\"b:1\",\"ServerName\":\"Beta\"}]");

        Assert.Contains("=== AutoServerPassword", Play("key F7"));
        string filtered = Play("type bet");
        Assert.Contains("Beta", filtered);
        Assert.DoesNotContain("Alpha", filtered);
        Assert.DoesNotContain("[Exception]", filtered);
        // The extra frame renders the status message that the click produced.
        Assert.Contains("Removed saved password for Beta.", Play("click Delete", "frame"));
        // Clearing the filter shows every entry, and the first Clear All click only asks for
        // confirmation, so Alpha is still on disk.
        Assert.DoesNotContain("[Exception]", Play("type ", "click Clear All"));
        Assert.Contains("Alpha", File.ReadAllText(SavedFile));
        Play("click CONFIRM CLEAR?");
        Assert.Equal("[]", File.ReadAllText(SavedFile));
        Saved("secret");
        Assert.Matches("Reloaded passwords from disk.(.|\n)*My World", Play("click Reload", "frame"));
        // With quarter-second frames, sixteen frames (four simulated seconds) are enough for the
        // copy notice to disappear.
        UnityEngine.Time.unscaledDeltaTime = 0.25f;
        Assert.Contains("Password copied to clipboard!", Play("click Copy"));
        Assert.DoesNotContain("[Exception]", Play(Enumerable.Repeat("frame", 15).ToArray()));
        Assert.DoesNotContain("Password copied", Play("frame"));
        // Pressing F7 again hides the window, so no header is drawn.
        Assert.DoesNotContain("===", Play("key F7", "frame"));
    }

    [Fact]
    public void ConsoleHotkeyTogglesTheConsole()
    {
        Settings("[General]\nConsoleHotkey = F5");

        Assert.Contains("console: open", Play("key F5"));
        Assert.Contains("console: closed", Play("key F5"));
    }

    [Fact]
    public void DisabledPluginSavesNothingAndOpensNoWindow()
    {
        Settings("[General]\nEnabled = false");

        string output = Play(MyWorld, Join, "password secret", "key F7");

        Assert.Contains("connection: Connected", output);
        Assert.False(File.Exists(SavedFile));
        Assert.DoesNotContain("===", output);
    }

    [Fact]
    public void SavedPasswordsFileThatIsNotJsonLoadsAsEmpty()
    {
        File.WriteAllText(SavedFile, "not json");

        string output = Play("console savedpasswords list");

        // An unparsable file is logged as an error and treated as an empty list rather than
        // failing.
        Assert.Contains("[Error  :AutoServerPassword] [AutoServerPassword] Could not read saved passwords", output);
        Assert.Contains("No saved server passwords found.", output);
    }

    [Fact]
    public void SavedPasswordMatchesByAliasWhenTheAddressChanged()
    {
        // The alias lets the saved entry match the same world at a new address; the output reports
        // which key matched.
        Saved("secret", "\"My World\"");

        string output = Play("server 10.0.0.9:2456 secret My World", "servers", "join 10.0.0.9:2456");

        Assert.Contains("My World: lock RGBA(0.350", output);
        Assert.Contains("matched key: 'My World'", output);
        Assert.Contains("connection: Connected, password dialog: closed", output);
    }
}
