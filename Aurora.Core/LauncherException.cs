namespace Aurora.Core;

/// <summary>
/// The launcher's error type, carrying a message and optionally the underlying exception.
/// </summary>
public class LauncherException : Exception
{
    public LauncherException(string message) : base(message) { }
    public LauncherException(string message, Exception inner) : base(message, inner) { }
}
