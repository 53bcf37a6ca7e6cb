/*
 * Declares update check outcomes and install stages, plus interfaces for waiting on a child
 * process's exit and fetching bytes asynchronously.
 */
using System.Threading.Tasks;

namespace FenneFen;

public enum UpdateOutcome { Newer, UpToDate, NoRelease, Failed }

public enum UpdateStage { Ready, NotInstallable, Download, Size, Hash, Unpack, Version }

public interface IUpdateChild
{
    bool WaitForExit(int milliseconds);
    int ExitCode { get; }
}

public interface IUpdateFetching
{
    Task<byte[]> Fetch();
}

public interface ISyncable
{
    void Sync();
}
