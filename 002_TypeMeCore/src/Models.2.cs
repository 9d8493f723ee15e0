namespace TypeMe.Core;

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
