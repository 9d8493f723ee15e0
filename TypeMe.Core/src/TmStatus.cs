/*
 * Lists the presence states a user can have, from Offline to Invisible.
 */
namespace TypeMe.Core;

/// <summary>
/// Presence states of a user.
/// </summary>
public enum TmStatus
{
    Offline, Online, FreeChat, Away, NA, Dnd, Occupied, Invisible
}
