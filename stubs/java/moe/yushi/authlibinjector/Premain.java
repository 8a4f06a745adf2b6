// Stand-in for the authlib-injector agent: a Java agent that does nothing.
package moe.yushi.authlibinjector;

public class Premain {
    public static void premain(String arg) {
    }
}
