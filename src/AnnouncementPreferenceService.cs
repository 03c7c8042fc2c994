/*
 * Records that the announcement was dismissed for the current local day by writing that day's
 * yyyy-MM-dd string to a JSON file, and reports whether the stored string equals today's. Reading
 * treats a missing file, IO or access errors and bad JSON as not suppressed, and write failures
 * are swallowed, so a broken file just means the announcement shows again.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Jalnetia.Network.LegendPlatform;

public static class AnnouncementPreferenceService
{
    private static string PreferenceFile => Path.Combine(AppContext.BaseDirectory, "Data", "announcement-preferences.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static bool IsSuppressedToday()
    {
        try
        {
            if (!File.Exists(PreferenceFile))
                return false;

            var preference = JsonSerializer.Deserialize<AnnouncementPreference>(File.ReadAllText(PreferenceFile), JsonOptions);
            // A JSON null deserializes to a null preference and so compares as not suppressed.
            return preference?.SuppressedDate == Today;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (JsonException) { return false; }
    }

    public static void SuppressToday()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferenceFile)!);
            var json = JsonSerializer.Serialize(new AnnouncementPreference { SuppressedDate = Today }, JsonOptions);
            // Written to a temp file and then moved over the target, so a reader never sees a
            // half-written file.
            var temp = PreferenceFile + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, PreferenceFile, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Based on local time, so suppression ends at local midnight; the comparison is a plain string
    /// match.
    /// </summary>
    private static string Today => DateOnly.FromDateTime(DateTime.Now).ToString("yyyy-MM-dd");

    private sealed class AnnouncementPreference
    {
        public string SuppressedDate { get; set; } = string.Empty;
    }
}
