/*
 * Carries a German error message that can be shown to the user; the API client throws it when
 * login, upload or download fails.
 */
namespace TypeMe.Core;

/// <summary>
/// Human-readable error for a rejected or failed server operation (login, search, …).
/// The text can be shown to the user verbatim.
/// </summary>
public sealed class TypeMeException : Exception
{
    public TypeMeException(string message) : base(message) { }
}
