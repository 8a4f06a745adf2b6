// Stand-in for the Quilt loader's main class: hands on to the stand-in game.
package org.quiltmc.loader.impl.launch.knot;

public class KnotClient {
    public static void main(String[] args) {
        System.out.println("Loading Minecraft with Quilt Loader (stand-in)");
        net.minecraft.client.main.Main.main(args);
    }
}
