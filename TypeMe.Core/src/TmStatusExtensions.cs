/*
 * Maps each presence status to a lowercase protocol string and back, and to a user-facing label.
 * Any value without its own arm falls through to offline, so Offline needs no explicit arm in any
 * of the three conversions.
 */
namespace TypeMe.Core;

/// <summary>Conversions for presence status values.</summary>
public static class TmStatusExtensions
{
    /// <summary>Wire value, e.g. "online", "away".</summary>
    public static string ToWire(this TmStatus status) => status switch
    {
        TmStatus.Online => "online",
        TmStatus.FreeChat => "freechat",
        TmStatus.Away => "away",
        TmStatus.NA => "na",
        TmStatus.Dnd => "dnd",
        TmStatus.Occupied => "occupied",
        TmStatus.Invisible => "invisible",
        _ => "offline",
    };

    /// <summary>
    /// Parses by exact, case-sensitive match, so "Online", an unknown string or null all yield
    /// Offline. Each status listed in ToWire round-trips through this method to itself.
    /// </summary>
    public static TmStatus FromWire(string wire) => wire switch
    {
        "online" => TmStatus.Online,
        "freechat" => TmStatus.FreeChat,
        "away" => TmStatus.Away,
        "na" => TmStatus.NA,
        "dnd" => TmStatus.Dnd,
        "occupied" => TmStatus.Occupied,
        "invisible" => TmStatus.Invisible,
        _ => TmStatus.Offline,
    };

    /// <summary>
    /// Gives the German label shown to users, and like ToWire, shows any unlisted value as Offline.
    /// </summary>
    public static string DisplayName(this TmStatus status) => status switch
    {
        TmStatus.Online => "Online",
        TmStatus.FreeChat => "Bereit zum Chatten",
        TmStatus.Away => "Abwesend",
        TmStatus.NA => "Nicht da",
        TmStatus.Dnd => "Bitte nicht stören",
        TmStatus.Occupied => "Beschäftigt",
        TmStatus.Invisible => "Unsichtbar",
        _ => "Offline",
    };
}
