/*
 * Declares the callback for named pass or fail checks with optional detail, a handle to a running
 * job's process, and the file access needed to read a step.
 */
using System.IO;

namespace Calsavel
{
    internal delegate void CheckFn(string name, bool ok, string detail = null);

    public interface IRunHandle
    {
        string JobDir { get; }
        int Pid { get; }
        bool HasEnded { get; }
        int? ExitCode { get; }
        void Kill();
    }

    public interface IStepFiles
    {
        FileAttributes Attributes(string path);
        void ReadStart(string path);
    }
}
