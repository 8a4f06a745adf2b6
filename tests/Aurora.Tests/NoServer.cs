using System.Reflection;

namespace Aurora.Tests;

/// <summary>
/// For tests of code paths that must not reach a server: <c>DispatchProxy.Create&lt;IDownloader,
/// NoServer&gt;()</c> (or any other service interface) throws on every call.
/// </summary>
public class NoServer : DispatchProxy
{
    public static T Create<T>() where T : class => Create<T, NoServer>();

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        => throw new NotSupportedException("unexpected call: " + targetMethod?.Name);
}
