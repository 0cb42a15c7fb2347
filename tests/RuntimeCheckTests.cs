/*
 * Starts launcher.exe as a separate process under Mono, in a new folder that holds only the files
 * each case needs, then checks the exit code and console text. Pe builds a minimal PE image whose
 * machine field sets the architecture that PeArch reports. InstallDir adds tools\launch.js and
 * runtime\node.exe on request. Run starts the process with environment overrides and captures its
 * UTF-8 output. The last test calls PeArch and ArchCompatible directly, switching
 * PROCESSOR_ARCHITECTURE and restoring it at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

/// <summary>
/// The runtime checks of Main, run as a user runs the launcher: launcher.exe copied into a fresh
/// folder that holds only the files of the case, started under Mono.
/// </summary>
public class RuntimeCheckTests {
    // Smallest PE header: MZ, the PE offset at 0x3c, then "PE\0\0" and the machine type.
    static byte[] Pe(ushort machine) {
        // 0x46 bytes is just enough to hold the two-byte machine field at 0x44–0x45.
        byte[] b = new byte[0x46];
        b[0] = 0x4D; b[1] = 0x5A;
        // The offset stored at 0x3c is 0x40, where the signature goes. One byte is enough because
        // the offset is below 256.
        b[0x3c] = 0x40;
        b[0x40] = 0x50; b[0x41] = 0x45;
        // The machine field is little-endian, so 0xaa64 gives b[0x44]=0x64 and b[0x45]=0xaa.
        b[0x44] = (byte)(machine & 0xff); b[0x45] = (byte)(machine >> 8);
        return b;
    }

    static string InstallDir(bool launchJs, byte[] node) {
        string d = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        // The launcher is copied from the test output folder, so the build must place launcher.exe
        // there.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.exe"), Path.Combine(d, "launcher.exe"));
        if (launchJs) {
            Directory.CreateDirectory(Path.Combine(d, "tools"));
            // An empty file, because these cases check only that it exists.
            File.WriteAllText(Path.Combine(d, "tools", "launch.js"), "");
        }
        if (node != null) {
            Directory.CreateDirectory(Path.Combine(d, "runtime"));
            File.WriteAllBytes(Path.Combine(d, "runtime", "node.exe"), node);
        }
        return d;
    }

    static int Run(string dir, out string output) {
        // The relative launcher.exe path resolves against WorkingDirectory.
        ProcessStartInfo psi = new ProcessStartInfo("mono", "launcher.exe");
        psi.WorkingDirectory = dir;
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        // MONO_IOMAP=all lets Mono resolve the launcher's backslash paths on a Unix file system.
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["GMS_NO_PAUSE"] = "1";
        // Reports an x64 host, so the arm64 node.exe below counts as incompatible.
        psi.EnvironmentVariables["PROCESSOR_ARCHITECTURE"] = "AMD64";
        using (Process p = Process.Start(psi)) {
            // Output is read to the end before waiting, because waiting first could block if the
            // child fills the pipe.
            output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    [Fact]
    public void MissingLaunchJsExits2() {
        string output;
        // Without launch.js the launcher stops with 2 before any runtime check.
        Assert.Equal(2, Run(InstallDir(false, null), out output));
        Assert.Contains("缺少 tools\\launch.js", output);
    }

    [Fact]
    public void IncompatibleRuntimeWithoutNodeOnPathExits5WithGuide() {
        string output;
        // An arm64 node.exe on an AMD64 host gives 5, and the message names both architectures.
        Assert.Equal(5, Run(InstallDir(true, Pe(0xaa64)), out output));
        Assert.Contains("和这台电脑的架构不匹配", output);
        Assert.Contains(": arm64", output);
        Assert.Contains(": AMD64", output);
    }

    [Fact]
    public void NoRuntimeAtAllExits6WithGuide() {
        string output;
        // With launch.js present but no runtime folder, the code is 6.
        Assert.Equal(6, Run(InstallDir(true, null), out output));
        Assert.Contains("这一版安装包不自带运行环境", output);
    }

    [Fact]
    public void PeArchAndArchCompatibleRules() {
        string d = Path.Combine(Path.GetTempPath(), "pe-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        Func<byte[], string> arch = bytes => {
            string f = Path.Combine(d, Guid.NewGuid().ToString("N") + ".exe");
            File.WriteAllBytes(f, bytes);
            return Launcher.PeArch(f);
        };
        // A missing file gives "none", while a file too short for a header gives "unknown".
        Assert.Equal("none", Launcher.PeArch(Path.Combine(d, "missing.exe")));
        Assert.Equal("unknown", arch(new byte[] { 0x4D, 0x5A }));
        // A damaged MZ byte or a damaged PE signature both give "unknown".
        byte[] notMz = Pe(0x8664); notMz[0] = 0x7F;
        Assert.Equal("unknown", arch(notMz));
        byte[] badSig = Pe(0x8664); badSig[0x41] = 0;
        Assert.Equal("unknown", arch(badSig));
        Assert.Equal("x86", arch(Pe(0x014C)));
        Assert.Equal("x64", arch(Pe(0x8664)));
        Assert.Equal("arm64", arch(Pe(0xaa64)));
        // Machine values without a name come back as lowercase hex, so 0x01c0 gives "0x1c0".
        Assert.Equal("0x1c0", arch(Pe(0x01c0)));

        // The variable is process-wide, so it is saved and restored in finally for the tests that
        // follow.
        string saved = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
        try {
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "x86");
            Assert.True(Launcher.ArchCompatible("x86"));
            Assert.False(Launcher.ArchCompatible("x64"));
            // "unknown" and "none" pass on an x86 host.
            Assert.True(Launcher.ArchCompatible("unknown"));
            Assert.True(Launcher.ArchCompatible("none"));
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "AMD64");
            Assert.True(Launcher.ArchCompatible("x64"));
            Assert.False(Launcher.ArchCompatible("arm64"));
            // An arm64 host accepts x64 as well as arm64, but not an unnamed machine value.
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "arm64");
            Assert.True(Launcher.ArchCompatible("x64"));
            Assert.True(Launcher.ArchCompatible("arm64"));
            Assert.False(Launcher.ArchCompatible("0x1c0"));
        } finally {
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", saved);
        }
    }
}
