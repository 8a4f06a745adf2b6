// Stand-in for the Forge/NeoForge launch main class: hands on to the stand-in game.
package cpw.mods.bootstraplauncher;

public class BootstrapLauncher {
    public static void main(String[] args) {
        System.out.println("Launching Minecraft with ModLauncher (stand-in)");
        net.minecraft.client.main.Main.main(args);
    }
}
