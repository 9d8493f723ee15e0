/*
 * Immutable records with value equality hold the data for contacts, chat messages, authorization
 * requests, logins and user searches.
 */
namespace TypeMe.Core;

public sealed record Contact(
    long Tmn,
    string Nick,
    string Group,
    bool Authorized,
    TmStatus Status);

/// <summary>
/// Two messages compare equal only when their Style records are also equal, because records compare
/// their members by value.
/// </summary>
public sealed record ChatMessage(
    long From,
    string FromNick,
    string Text,
    MessageStyle Style,
    DateTime Timestamp,
    bool Offline);

public sealed record MessageStyle(
    string Color,
    string Bg,
    string Font,
    int Size);

public sealed record AuthRequest(
    long Id,
    long From,
    string FromNick,
    string Text,
    DateTime Timestamp);

public sealed record LoginResult(
    long Tmn,
    string Nick,
    bool Premium,
    string Token);

public sealed record SearchResult(
    long Tmn,
    string Nick,
    string Interests,
    string About);

/// Room message with its sender and time.
public sealed record RoomMessage(string Room, long From, string FromNick, string Text, DateTime Timestamp);

/// Offline or live file offer.
public sealed record FileOffer(
    long From, string FromNick, string FileId, string Name, long Size, string Ticket, bool Offline);

/// User card.
public sealed record UserDetails(
    long Tmn, string Nick, bool Premium, string FirstName, string LastName,
    string Birthday, string About, string Interests, string Homepage);

/// File metadata of an uploaded file.
public sealed record UploadedFile(string FileId, string Name, long Size, string Ticket);
