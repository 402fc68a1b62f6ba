/*
 * Contracts for storing job document bytes, with write, read-back and length; for creating such
 * stores; and for releasing an IppJobObject.
 */
using System;
using System.IO;
namespace ElteLix.IppCore
{
    public interface IJobDataStorage : IDisposable
    {
        Int32 JobDataLength { get; }
        Stream OpenWrite();
        Stream OpenRead();
    }

    public interface IJobDataStorageFactory
    {
        IJobDataStorage Create();
    }

    public interface IJobReleaser
    {
        void ReleaseJob(IppJobObject job);
    }
}
