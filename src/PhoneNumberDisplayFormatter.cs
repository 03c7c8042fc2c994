using System.Linq;

namespace Jalnetia.Network.LegendPlatform;

/// <summary>
/// Masks a Chinese mainland mobile number without exposing the complete value.
/// </summary>
internal static class PhoneNumberDisplayFormatter
{
    public static string Mask(string value)
    {
        var phone = value?.Trim() ?? string.Empty;
        // Anything other than exactly eleven ASCII digits comes back trimmed but unmasked; null
        // becomes an empty string.
        if (phone.Length != 11 || phone.Any(character => character is < '0' or > '9'))
        {
            return phone;
        }

        // Keeps the first three and last four digits, so "13812345678" shows as "138****5678".
        var prefix = phone[..3];
        var suffix = phone[^4..];
        return prefix + "****" + suffix;
    }
}
