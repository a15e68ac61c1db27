/*
 * Exercises the launcher end to end. Each test gets a fresh temporary folder holding copies of the
 * built executables and jar, runs the launcher with some arguments, and checks the combined stdout
 * and stderr text. Some tests first change that folder, for example by deleting the admin
 * executable or writing conf/javahome.conf, and then call Run. Dispose removes the folder, so no
 * test sees another's changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Starts the built TCStart.exe under mono in a folder of its own, with stubs/ on PATH.
public class TCStartTests : IDisposable
{
    /// <summary>
    /// Climbs four levels from the test binary folder to the repository root, where the build
    /// output and stubs folder sit.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    readonly string folder = Directory.CreateTempSubdirectory("tcstart").FullName;

    public TCStartTests()
    {
        foreach (string name in new[] { "TCStart.exe", "TCStartAdmin.exe", "main.jar" })
            File.Copy(Path.Combine(Root, "src/bin/Debug/net48", name), Path.Combine(folder, name));
    }

    public void Dispose() => Directory.Delete(folder, true);

    string Run(params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", args) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        // Puts the launcher path ahead of the test arguments, so mono receives it as the program
        // to run.
        info.ArgumentList.Insert(0, Path.Combine(folder, "TCStart.exe"));
        // Prepending stubs makes its programs win over system ones; the colon separator only works
        // on Unix.
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
        info.Environment["MONO_IOMAP"] = "all";
        using Process process = Process.Start(info);
        // Stderr is drained asynchronously while stdout is read, so neither pipe can fill and
        // stall the child.
        var error = process.StandardError.ReadToEndAsync();
        // Reading to the end waits for main.jar too, since it writes to the same pipe.
        return process.StandardOutput.ReadToEnd() + error.Result;
    }

    [Fact]
    public void StartsMainJarWithQuotesAndPercentStripped()
    {
        // "a%b\"c" loses the percent sign and the quote, leaving abc.
        Assert.Contains("main.jar: arguments = abc\n", Run("a%b\"c"));
    }

    [Fact]
    public void NoArgumentStartsNothing()
    {
        string output = Run();
        Assert.Contains("missing function code", output);
        Assert.DoesNotContain("main.jar", output);
    }

    [Fact]
    public void AdminStartsThroughTCStartAdmin()
    {
        string output = Run("F1", "admin");
        Assert.Contains("TCStartAdmin.exe\" \"F1\"", output);
        Assert.Contains("executing java", output);
        Assert.DoesNotContain("Retry...", output);
        Assert.Contains("main.jar: arguments = F1\n", output);
    }

    [Fact]
    public void AdminFailureRetriesDirectly()
    {
        // Without this file, the admin start fails and the launcher must fall back.
        File.Delete(Path.Combine(folder, "TCStartAdmin.exe"));
        string output = Run("F1", "admin");
        Assert.Contains("Retry...", output);
        Assert.Contains("main.jar: arguments = F1\n", output);
    }

    void WriteJavaHome(string home)
    {
        Directory.CreateDirectory(Path.Combine(folder, "conf"));
        File.WriteAllText(Path.Combine(folder, "conf/javahome.conf"), home);
    }

    [Fact]
    public void StartsJavaFromTheJavaHomeBinFolder()
    {
        string java = Path.Combine(folder, "jdk/bin/java");
        Directory.CreateDirectory(Path.GetDirectoryName(java));
        // The marker file proves this script ran before it hands off to java from PATH.
        File.WriteAllText(java, "#!/bin/sh\ntouch \"$0.ran\"\nexec java \"$@\"\n");
        File.SetUnixFileMode(java, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        WriteJavaHome(Path.Combine(folder, "jdk"));
        Assert.Contains("main.jar: arguments = F1\n", Run("F1"));
        Assert.True(File.Exists(java + ".ran"));
    }

    [Fact]
    public void JavaHomeWithoutBinFolderFallsBackToPath()
    {
        // The folder itself has no bin/java, so the launcher has to use java from PATH.
        WriteJavaHome(folder);
        string output = Run("F1");
        Assert.Contains("WorkingDirectory = \n", output);
        Assert.Contains("main.jar: arguments = F1\n", output);
    }
}
