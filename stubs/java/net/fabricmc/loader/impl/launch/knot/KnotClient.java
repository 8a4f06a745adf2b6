// Stand-in for the Fabric loader's main class: hands on to the stand-in game.
package net.fabricmc.loader.impl.launch.knot;

public class KnotClient {
    public static void main(String[] args) {
        System.out.println("Loading Minecraft with Fabric Loader (stand-in)");
        net.minecraft.client.main.Main.main(args);
    }
}
