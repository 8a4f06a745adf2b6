// Stand-in for the Forge/NeoForge installer: `--installClient <dir>` writes the loader's version json
// (install.json in this jar, id in install.properties) and the libraries under maven/ into <dir>.
package net.minecraftforge.installer;

import java.io.*;
import java.nio.file.*;
import java.util.*;
import java.util.zip.*;

public class SimpleInstaller {
    public static void main(String[] args) throws Exception {
        if (args.length < 2 || !args[0].equals("--installClient")) {
            System.out.println("usage: --installClient <dir>");
            System.exit(1);
        }
        Path dir = Paths.get(args[1]);
        if (!Files.exists(dir.resolve("launcher_profiles.json"))) {
            System.out.println("There is no minecraft launcher profile in " + dir + ", you need to run the launcher first!");
            System.exit(1);
        }
        Properties p = new Properties();
        p.load(SimpleInstaller.class.getResourceAsStream("/install.properties"));
        String id = p.getProperty("id");
        Path json = dir.resolve("versions").resolve(id).resolve(id + ".json");
        Files.createDirectories(json.getParent());
        Files.copy(SimpleInstaller.class.getResourceAsStream("/install.json"), json, StandardCopyOption.REPLACE_EXISTING);
        File self = new File(SimpleInstaller.class.getProtectionDomain().getCodeSource().getLocation().toURI());
        try (ZipFile zip = new ZipFile(self)) {
            for (ZipEntry e : Collections.list(zip.entries())) {
                if (e.isDirectory() || !e.getName().startsWith("maven/")) continue;
                Path target = dir.resolve("libraries").resolve(e.getName().substring(6));
                Files.createDirectories(target.getParent());
                Files.copy(zip.getInputStream(e), target, StandardCopyOption.REPLACE_EXISTING);
                System.out.println("Extracted " + target);
            }
        }
        System.out.println("Successfully installed client profile " + id);
        System.exit(0);
    }
}
