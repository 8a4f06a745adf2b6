// Stand-in builder: compiles the stand-in Java programs under stubs/java with this machine's JDK
// when the stand-in starts (the game, the loader installers, the authlib-injector agent, the JRE).
namespace Aurora.Stubs;

public static class JavaStandIns
{
    /// <summary>The authlib-injector agent jar (a Java agent that does nothing).</summary>
    public static byte[] AuthlibAgentJar() => throw new NotImplementedException();
}
