namespace Launcher.GameAdapters.Arma3;

/// <summary>
/// Holds the password of one protected Arma 3 server in memory for a single launch; it is never
/// written anywhere, and setting another server's password forgets the previous one.
/// </summary>
public static class Arma3LocalLaunchSecrets
{
    private static readonly object Gate = new();
    private static (string ServerId, string Password)? _current;

    /// <exception cref="ArgumentException">The password is empty, longer than 256 characters or holds a line break or NUL.</exception>
    public static void SetServerPassword(string serverId, string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverId);
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Enter the server password to continue.", nameof(password));
        if (password.Length > 256 || password.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new ArgumentException("That password contains unsupported characters.", nameof(password));
        lock (Gate)
            _current = (serverId, password);
    }

    public static bool TryGetServerPassword(string serverId, out string password)
    {
        lock (Gate)
        {
            if (_current is { } current && string.Equals(current.ServerId, serverId, StringComparison.Ordinal))
            {
                password = current.Password;
                return true;
            }
        }
        password = "";
        return false;
    }

    public static void Clear(string serverId)
    {
        lock (Gate)
        {
            if (_current is { } current && string.Equals(current.ServerId, serverId, StringComparison.Ordinal))
                _current = null;
        }
    }
}
