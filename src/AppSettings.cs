/*
 * Holds the download folder, the chosen version names and the checked part names between runs, and
 * moves them to and from a JSON file under the user's application-data folder. Load falls back to
 * empty defaults when the file is missing or unreadable. Save writes the whole record and silently
 * skips I/O and access failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obrazo.Downloader.Gui;

/// <summary>The settings remembered between runs; a per-user file, nothing tied to the manifest.</summary>
public sealed record AppSettings
{
    /// <summary>The chosen download folder; <see langword="null"/> when never chosen.</summary>
    public string? Folder { get; init; }

    /// <summary>The version names picked.</summary>
    public IReadOnlyList<string>? Versions { get; init; }

    /// <summary>The names of the checkable parts that are checked.</summary>
    public IReadOnlyList<string>? Checked { get; init; }

    /// <summary>
    /// Worked out again on each use; SpecialFolderOption.Create makes the application-data folder
    /// exist, and Save creates the program's own subfolder.
    /// </summary>
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "Shiurim Downloader", "settings.json");

    /// <summary>The remembered settings, or the defaults when there are none or the file is unreadable.</summary>
    public static AppSettings Load(string? path = null)
    {
        try
        {
            var file = path ?? FilePath;
            if (!File.Exists(file))
            {
                return new AppSettings();
            }

            // Uses the SettingsJson serializer context; a file holding only JSON null deserializes
            // to null, so the defaults are returned instead.
            return JsonSerializer.Deserialize(File.ReadAllText(file), SettingsJson.Default.AppSettings)
                   ?? new AppSettings();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Exception types outside this filter still reach the caller.
            return new AppSettings();
        }
    }

    public void Save(string? path = null)
    {
        try
        {
            var file = path ?? FilePath;
            // Creates the settings subfolder on the first save; File.WriteAllText then replaces
            // any earlier file whole.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(this, SettingsJson.Default.AppSettings));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Remembering is best-effort; failing to remember never ruins the program.
        }
    }
}

/// <summary>The source-generated serializer that Load and Save use.</summary>
[JsonSerializable(typeof(AppSettings))]
internal sealed partial class SettingsJson : JsonSerializerContext;
