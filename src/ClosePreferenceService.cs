/*
 * Stores the close-button choice as JSON under local app data. Load returns Ask when the file is
 * missing, unreadable or holds anything other than Exit or MinimizeToTray, since it catches every
 * exception. Save writes only Exit or MinimizeToTray, so Ask never replaces a saved choice, and
 * any write errors propagate to the caller.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Jalnetia.Network.LegendPlatform;

public static class ClosePreferenceService
{
    private static readonly string PreferencePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalnetiaNetworkLegendPlatform", "close-preferences.json");

    public static ClosePreference Load()
    {
        try
        {
            if (!File.Exists(PreferencePath))
            {
                return ClosePreference.Ask;
            }

            var data = JsonSerializer.Deserialize<ClosePreferenceData>(File.ReadAllText(PreferencePath));
            return data?.Preference is ClosePreference.Exit or ClosePreference.MinimizeToTray
                ? data.Preference
                : ClosePreference.Ask;
        }
        catch
        {
            return ClosePreference.Ask;
        }
    }

    public static void Save(ClosePreference preference)
    {
        if (preference is not (ClosePreference.Exit or ClosePreference.MinimizeToTray))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
        File.WriteAllText(PreferencePath, JsonSerializer.Serialize(new ClosePreferenceData
        {
            Preference = preference
        }));
    }

    private sealed class ClosePreferenceData
    {
        /// <summary>
        /// With default serializer options the enum is stored as its number.
        /// </summary>
        public ClosePreference Preference { get; init; }
    }
}
