/*
 * Runs the built MicCli once per call as a dotnet process, passing in environment variables a
 * state file and a flag saying whether the device is absent. Each test class shares one fixture,
 * and so one state file, across its tests; Dispose deletes the folder. Tests check the exit code
 * (0 success, 2 bad arguments, 3 no device) and the stdout text, and the upgrade test also checks
 * the image left beside the state file.
 */
using System.Diagnostics;

namespace BraroNo.Tests.MicCli;

/// <summary>
/// Runs the built MicCli (its own output folder, beside the USB-mic stand-in) as a process, with the
/// stand-in's state file in a temp folder of the test's own.
/// </summary>
public sealed class MicCliFixture : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("miccli-").FullName;

    public string StatePath => Path.Combine(dir, "mic.state");

    public (int Code, string Out, string Err) Run(params string[] args) => RunWith(false, args);

    /// <summary>
    /// absent=true sets the flag to "1", and the run then reports no device found.
    /// </summary>
    public (int Code, string Out, string Err) RunWith(bool absent, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(CliPath());
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["BRARONO_MIC_STUB_STATE"] = StatePath;
        psi.Environment["BRARONO_MIC_STUB_ABSENT"] = absent ? "1" : "0";
        using var p = Process.Start(psi)!;
        // stderr is drained asynchronously while stdout is read, so a full pipe cannot block the
        // child before it exits.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Carriage returns are dropped so the expected text can use "\n" alone.
        return (p.ExitCode, output.Replace("\r", ""), err.Result);
    }

    private static string CliPath()
    {
        // tests/BraroNo.Tests/bin/<Configuration>/<tfm>/ -> BraroNo.MicCli/bin/<Configuration>/<tfm>/
        var tfm = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        // BaseDirectory ends in a separator, trimmed so the DirectoryInfo names the tfm folder.
        // The five Parents walk <Configuration>, bin, BraroNo.Tests and tests up to the repository
        // root.
        var root = tfm.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        return Path.Combine(root, "BraroNo.MicCli", "bin", tfm.Parent.Name, tfm.Name, "BraroNo.MicCli.dll");
    }

    public void Dispose() => Directory.Delete(dir, true);
}

public class MicCliTests : IClassFixture<MicCliFixture>
{
    private readonly MicCliFixture cli;

    public MicCliTests(MicCliFixture cli) => this.cli = cli;

    [Fact]
    public void ReadVersionPrintsTheDeviceVersion()
    {
        var (code, output, _) = cli.Run("read_version");
        Assert.Equal(0, code);
        Assert.Matches(@"^Version: \d+\.\d+\.\d+\n$", output);
    }

    [Fact]
    public void GenericSetIsReadBackInBothEncodings()
    {
        Assert.Equal(0, cli.Run("set", "0x21", "1", "int", "-7").Code);
        // 33 is 0x21 and 0x01 is 1, so the decimal and hex forms read back the same parameter.
        Assert.Equal((0, "-7\n"), Pick(cli.Run("get", "33", "0x01", "int")));
        Assert.Equal("done\n", cli.Run("set", "0x21", "2", "float", "1.5").Out);
        Assert.Equal((0, "1.5\n"), Pick(cli.Run("get", "0x21", "2", "float")));
        // The 1.5 written as a float reads back as 1 when asked for as an int.
        Assert.Equal((0, "1\n"), Pick(cli.Run("get", "0x21", "2", "int")));
    }

    [Fact]
    public void NamedParamsAreWrittenReadAndRefusedByAccess()
    {
        Assert.Equal((0, "done\n"), Pick(cli.Run("agcgain", "6")));
        // Parameter names match regardless of case: written as agcgain, read as AGCGAIN.
        Assert.Equal((0, "6\n"), Pick(cli.Run("AGCGAIN")));

        var readOnly = cli.Run("RT60", "1");
        // Access errors go to stderr with exit code 2 and nothing on stdout.
        Assert.Equal((2, "RT60 is read-only"), (readOnly.Code, readOnly.Err.Trim()));
        var writeOnly = cli.Run("MAX_RT60");
        Assert.Equal(2, writeOnly.Code);
        Assert.StartsWith("MAX_RT60 is write-only", writeOnly.Err);
    }

    [Fact]
    public void DumpListsEveryParamWithWriteOnlyOnesUnread()
    {
        Assert.Equal(0, cli.Run("BEAMANGLE", "-2.25").Code);
        var (code, output, _) = cli.Run("dump");
        Assert.Equal(0, code);
        var lines = output.TrimEnd().Split('\n');
        Assert.Equal(49, lines.Length);
        // The value written at the start of this test appears in the dump; each line ends with two
        // numbers in parentheses after three spaces.
        Assert.Contains(lines, l => l.StartsWith("BEAMANGLE ") && l.EndsWith(" = -2.25   (0x13:9)"));
        Assert.Contains(lines, l => l.StartsWith("MAX_RT60 ") && l.Contains("= <write-only>   (0x12:36)"));
    }

    [Fact]
    public void RebootAndRevertAnswerDone()
    {
        Assert.Equal((0, "done\n"), Pick(cli.Run("reboot")));
        Assert.Equal((0, "done\n"), Pick(cli.Run("revert")));
    }

    [Theory]
    [InlineData("")] // no arguments: usage
    [InlineData("NOSUCHPARAM")]
    [InlineData("get 300 0 int")] // resid past a byte
    [InlineData("get 0x13 0")] // too few arguments
    [InlineData("write_upgrade /nonexistent/image.bin")]
    public void BadArgumentsExitWithTwo(string commandLine)
    {
        // RemoveEmptyEntries turns the "" case into an empty argument list.
        var (code, output, err) = cli.Run(commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(2, code);
        Assert.Equal("", output);
        Assert.NotEqual("", err);
    }

    [Fact]
    public void NoDeviceExitsWithThree()
    {
        var (code, _, err) = cli.RunWith(true, "read_version");
        Assert.Equal(3, code);
        Assert.StartsWith("No WinUSB braroNo mic found", err);
    }

    /// <summary>
    /// Drops stderr so results compare as (code, stdout).
    /// </summary>
    private static (int, string) Pick((int Code, string Out, string Err) r) => (r.Code, r.Out);
}

/// <summary>In a class of its own: the upgrade waits 30 s after announcing the size.</summary>
public class MicCliUpgradeTests : IClassFixture<MicCliFixture>
{
    private readonly MicCliFixture cli;

    public MicCliUpgradeTests(MicCliFixture cli) => this.cli = cli;

    [Fact]
    public void WriteUpgradeSendsThePaddedImageWithProgress()
    {
        // 700 bytes (0x2BC, as the first line expects), each i*7+1 cut to a byte.
        var image = Enumerable.Range(0, 700).Select(i => (byte)(i * 7 + 1)).ToArray();
        var file = cli.StatePath + ".bin";
        File.WriteAllBytes(file, image);

        var (code, output, _) = cli.Run("write_upgrade", file);

        Assert.Equal(0, code);
        var lines = output.TrimEnd().Split('\n');
        Assert.Equal(new[] { "Sending file size: 0x2BC", "Progress: 0%", "Progress: 4%" }, lines[..3]);
        Assert.Equal(new[] { "Progress: 95%", "Progress: 100%", "done" }, lines[^3..]);
        // The image the device receives is the 700 bytes followed by 68 zero bytes, 768 in all.
        Assert.Equal(image.Concat(new byte[68]), File.ReadAllBytes(cli.StatePath + ".img"));
    }
}
