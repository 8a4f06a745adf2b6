// Stand-in for the game's metadata, libraries, assets, client jars, the mod loaders' metadata, mavens and installers, the mirror, and the Java download API.
namespace Aurora.Stubs;

public static class GameStub
{
    public static void Map(WebApplication app)
    {
    }
}
