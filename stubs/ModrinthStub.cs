// Stand-in for the mod catalogue API and its CDN.
namespace Aurora.Stubs;

public static class ModrinthStub
{
    public static void Map(WebApplication app)
    {
    }
}
