/*
 * The failures ApiClient reports. Every one is an ApiException whose Message is written for a
 * person, so the model can show it as it is.
 */
namespace Breeze.Core;

/// <summary>A call to the service failed; the message is the one to show.</summary>
public abstract class ApiException(string message) : Exception(message);

/// <summary>The server answered with an error: its status, its own code and its message.</summary>
public sealed class ServerException(int status, string code, string message) : ApiException(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

/// <summary>No answer came: no network, or the server did not answer in time.</summary>
public sealed class OfflineException() : ApiException("You seem to be offline. Check your connection and try again.");

/// <summary>There is no session, or the server refused to renew it.</summary>
public sealed class SignedOutException() : ApiException("You have been signed out. Sign in again.");

/// <summary>An answer came that could not be read; the detail is for the log, not for the person.</summary>
public sealed class DecodingException(string detail) : ApiException("Breeze could not read the server's answer.")
{
    public string Detail { get; } = detail;
}
