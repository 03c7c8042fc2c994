/*
 * Immutable record carrying one icon source string, compared by value.
 */
namespace Jalnetia.Network.LegendPlatform;

internal sealed record MembershipIconVisual(string IconSource);
