/*
 * Tests Program.Main and LauncherSelfUpdater.ApplyFromVerifiedExecutable inside a per-test
 * temporary working directory. A plain launch must return 0, record the version in the result file
 * and print it. A helper launch with bad arguments or from an unstaged location must return 1 and
 * write a message to the error log.
 */
using System.Diagnostics;
using QuaneTia.Patching;
using Xunit;

namespace QuaneTia.Tests;

public sealed class ProgramTests : TemporaryWorkingDirectory
{
    private const string ResultFile = @"G:\RO3LauncherRepair\QA-SelfUpdate-0614\Result.txt";

    [Fact]
    public async Task PlainLaunchRecordsAndPrintsTheVersion()
    {
        TextWriter console = Console.Out;
        StringWriter output = new();
        // The console is captured and restored in finally so later tests keep the real output.
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, await Program.Main([]));
        }
        finally { Console.SetOut(console); }

        // The printed line must be the prefix plus exactly the result file's contents.
        Assert.Equal("QA_UPDATED_VERSION=" + File.ReadAllText(ResultFile) + Environment.NewLine, output.ToString());
    }

    [Fact]
    public void BuildStampsAPlainProductVersion()
    {
        Assert.Equal("0.6.0", FileVersionInfo.GetVersionInfo(typeof(Program).Assembly.Location).ProductVersion);
    }

    [Fact]
    public async Task HelperLaunchWithBadArgumentsFailsBeforeRecordingTheVersion()
    {
        Assert.Equal(1, await Program.Main(["--pk-apply-self-update", "nada"]));

        Assert.False(File.Exists(ResultFile));
        Assert.Contains("Argumentos de actualización inválidos.", File.ReadAllText(ErrorLog));
    }

    [Fact]
    public void HelperRefusesEachKindOfBadArgument()
    {
        // 64 lowercase hex characters form a well-formed hash, so each case below breaks one other
        // rule.
        string hash = new('a', 64);
        string[][] cases =
        [
            ["--pk-apply-self-update", "123", hash],
            ["--pk-apply-self-update", "x", hash, "0.7.0"],
            ["--pk-apply-self-update", "0", hash, "0.7.0"],
            ["--pk-apply-self-update", "123", hash.ToUpperInvariant(), "0.7.0"],
            ["--pk-apply-self-update", "123", hash, "siete"],
        ];
        foreach (string[] args in cases)
        {
            Assert.Contains("Argumentos de actualización inválidos.", ApplyAndReadLog(args));
        }
    }

    [Fact]
    public void HelperRunsOnlyFromAStagedNameInTheUpdateFolder()
    {
        // All arguments are well formed, but the running test process is not a staged file in the
        // update folder.
        string[] args = ["--pk-apply-self-update", Environment.ProcessId.ToString(), new string('a', 64), "0.7.0"];

        Assert.Contains("Se rechazó una ubicación de actualización insegura.", ApplyAndReadLog(args));
    }

    private static string ApplyAndReadLog(string[] args)
    {
        // Deleting the log first means the text read back comes only from this call.
        if (File.Exists(ErrorLog)) File.Delete(ErrorLog);
        Assert.Equal(1, LauncherSelfUpdater.ApplyFromVerifiedExecutable(args));
        return File.ReadAllText(ErrorLog);
    }
}
