// Stand-in for Microsoft, Xbox Live and the game services' sign-in, a Yggdrasil server and the authlib-injector download.
namespace Aurora.Stubs;

public static class AuthStub
{
    public static void Map(WebApplication app)
    {
    }
}
