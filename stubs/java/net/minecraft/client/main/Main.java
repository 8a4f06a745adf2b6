// Stand-in for the game: prints the player name given by --username, then its arguments, and exits 0.
package net.minecraft.client.main;

public class Main {
    public static void main(String[] args) {
        String user = "";
        for (int i = 0; i + 1 < args.length; i++)
            if (args[i].equals("--username")) user = args[i + 1];
        System.out.println("Setting user: " + user);
        for (String a : args) System.out.println(a);
        System.exit(0);
    }
}
