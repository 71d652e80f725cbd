using Xunit;

// Every test runs in a folder of its own as the current directory, where the program's G:\ paths lie.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaneTia.Tests;

public abstract class TemporaryWorkingDirectory : IDisposable
{
    protected const string UpdateDirectory = @"G:\RO3LauncherRepair\QA-SelfUpdate-0614\Updates";
    protected static readonly string ErrorLog = Path.Combine(UpdateDirectory, "last-update-error.log");

    private readonly string previous = Directory.GetCurrentDirectory();
    protected readonly string Folder = Directory.CreateTempSubdirectory("quanetia-").FullName;

    protected TemporaryWorkingDirectory() => Directory.SetCurrentDirectory(Folder);

    public virtual void Dispose()
    {
        Directory.SetCurrentDirectory(previous);
        Directory.Delete(Folder, recursive: true);
    }
}
