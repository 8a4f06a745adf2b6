/*
 * Unit tests of JavaService's static parsing; no Java process is run. ParseProbeOutput turns the
 * property dump and version banner that a Java launcher prints into a runtime record, or null.
 * ParseMajor turns a version string into a major number. A temp root holds fake bin folders and is
 * deleted on Dispose.
 */
using Aurora.Core;

namespace Aurora.Tests;

public sealed class JavaServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("aurora-java-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void ProbeReadsThePropertiesAndPrefersJavaExeNextToTheChosenLauncher()
    {
        var home = Path.Combine(_root, "jdk-17");
        var bin = Directory.CreateDirectory(Path.Combine(home, "bin")).FullName;
        // The files are empty, because only their names and places matter. This folder also holds
        // javac.exe, and IsJre is expected false here but true in the next test's bare folder.
        foreach (var exe in new[] { "java.exe", "javaw.exe", "javac.exe" })
            File.WriteAllText(Path.Combine(bin, exe), "");
        var output = $"""
            Property settings:
                file.encoding = UTF-8
                java.home = {home}
                java.library.path = /usr/lib
                    /lib
                java.runtime.name = OpenJDK Runtime Environment
                java.specification.version = 17
                java.vendor = Eclipse Adoptium
                java.version = 17.0.10

            openjdk version "17.0.10" 2024-01-16
            """;

        // The probed program is javaw.exe, but the record must point to java.exe in the same
        // folder.
        var rt = JavaService.ParseProbeOutput(Path.Combine(bin, "javaw.exe"), output)!;

        Assert.Equal((Path.Combine(bin, "java.exe"), home, 17, "17.0.10"), (rt.Path, rt.Home, rt.Major, rt.Version));
        Assert.Equal(("Eclipse Adoptium", false, "Detected"), (rt.Vendor, rt.IsJre, rt.Source));
    }

    [Theory]
    [InlineData("java version \"1.8.0_412\"\nJava(TM) SE Runtime Environment (build 1.8.0_412-b08)", "1.8.0_412", 8, "")]
    [InlineData("    java.home = /no/such/jre\n    java.runtime.name = OpenJDK Runtime Environment\nopenjdk version \"21-ea\" 2023-09-19", "21-ea", 21, "OpenJDK Runtime Environment")]
    [InlineData("    java.version = ea-build\n    java.specification.version = 17", "ea-build", 17, "")]
    [InlineData("Error: could not create the Java Virtual Machine.", null, 0, null)]
    [InlineData("    java.version = ea-build", null, 0, null)]
    [InlineData("", null, 0, null)]
    public void ProbeFallsBackToTheBannerTheSpecVersionAndTheExeFolder(string output, string? version, int major, string? vendor)
    {
        var exe = Path.Combine(_root, "jre", "bin", "java.exe");
        var rt = JavaService.ParseProbeOutput(exe, output);
        if (version is null)
        {
            Assert.Null(rt);
            return;
        }

        Assert.Equal((version, major, vendor), (rt!.Version, rt.Major, rt.Vendor));
        // When java.home is missing or invalid, Home is the folder above bin.
        Assert.Equal((Path.Combine(_root, "jre"), exe, true), (rt.Home, rt.Path, rt.IsJre));
    }

    [Theory]
    [InlineData("1.8.0_401", 8)]
    [InlineData("17.0.2", 17)]
    [InlineData("21-ea", 21)]
    [InlineData(" 11", 11)]
    [InlineData("ea", 0)]
    [InlineData(null, 0)]
    public void ParseMajorMapsOldAndNewVersionStyles(string? version, int major)
        => Assert.Equal(major, JavaService.ParseMajor(version));
}
