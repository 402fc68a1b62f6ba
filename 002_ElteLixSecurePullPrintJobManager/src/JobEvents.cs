/*
 * Event argument types for a job's lifecycle: adding, added, paused, uploaded, failed, upload
 * failed, release results, batch release end and release pulses. Most derive from JobEventArgs and
 * carry the Job. Some expose settable properties, such as Cancel and Offline while a job is being
 * added, that handlers can change and the raiser can read after the event. Release results are
 * built from identifiers and then filled in through setters.
 */
using System;
using System.Threading;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.JobManager
{
  public class JobEventArgs : EventArgs
  {
    public JobEventArgs(Job job)
    {
      Job = job;
    }

    public Job Job { get; }
  }

  public class JobPausedEventArgs : JobEventArgs
  {
    /// <summary>
    /// Constant that can be passed as the reason when pausing a job.
    /// </summary>
    public const string PendingUserIdentity = "PendingUserIdentity";

    public JobPausedEventArgs(Job job, string reason) : base(job)
    {
      Reason = reason;
    }

    public string Reason { get; }
  }

  public class JobAddingEventArgs : JobEventArgs
  {
    public JobAddingEventArgs(Job job) : base(job)
    {
    }

    /// <summary>
    /// Both flags start false and are settable by handlers, so the raiser can read a handler's
    /// decision once the event returns.
    /// </summary>
    public bool Cancel { get; set; }
    public bool Offline { get; set; }
  }

  public class JobAddedEventArgs : JobEventArgs
  {
    public JobAddedEventArgs(Job job) : base(job)
    {
    }

    public bool IsOfflineJob { get; set; }
  }

  public class JobUploadedEventArgs : JobEventArgs
  {
    public JobUploadedEventArgs(Job job) : base(job) { }
  }

  public class JobFailedEventArgs : JobEventArgs
  {
    /// <summary>
    /// The failure is carried as a string, not as an Exception object.
    /// </summary>
    public JobFailedEventArgs(Job job, string exception) : base(job)
    {
      Exception = exception;
    }

    public string Exception { get; }
  }

  public class JobUploadFailedEventArgs : JobEventArgs
  {
    public JobUploadFailedEventArgs(Job job) : base(job)
    {
    }
  }

  public class JobReleaseResultEventArgs : EventArgs
  {
    public JobReleaseResultEventArgs(Guid jobReleaseId, Guid jobId, string printerAddress, JobReleaseTransactionType transactionType)
    {
      JobReleaseId = jobReleaseId;
      JobId = jobId;
      PrinterAddress = printerAddress;
      TransactionType = transactionType;
      // Reattempt is allowed unless something later sets it to false.
      CanReattempt = true;
    }


    /// <summary>
    /// Not set by the constructor, so it may be null even though JobId is always present.
    /// </summary>
    public Job Job { get; set; }
    public Guid JobReleaseId { get; }
    public Guid JobId { get; }
    /// <summary>
    /// Derived only from LocalizedReleaseError: it is false while that is null and turns true once
    /// any message is assigned.
    /// </summary>
    public bool HasError => !(LocalizedReleaseError is null);
    public bool CanReattempt { get; set; }
    public LocalizedMessage LocalizedReleaseError { get; set; }
    public string PrinterAddress { get; }
    public bool IsReprint { get; set; }
    public JobReleaseTransactionType TransactionType { get; }
    public JobOptions Options { get; set; }
  }

  public class JobBatchReleaseEndedEventArgs : EventArgs
  {
    /// <summary>
    /// All three start at default values, Guid.Empty and zero, until the raiser sets them.
    /// </summary>
    public Guid JobReleaseId { get; set; }
    public int JobsRequested { get; set; }
    public int JobsReleased { get; set; }
  }

  /// <summary>
  /// Unlike the other argument types, this one does not derive from EventArgs.
  /// </summary>
  public class JobReleasePulseEventArgs
  {
    /// <summary>
    /// The token is passed along so handlers of a pulse can watch for cancellation.
    /// </summary>
    public JobReleasePulseEventArgs(JobReleasePulse jobReleasePulse, CancellationToken cancellationToken)
    {
      JobReleasePulse = jobReleasePulse;
      CancellationToken = cancellationToken;
    }

    public JobReleasePulse JobReleasePulse { get; }
    public CancellationToken CancellationToken { get; }
  }
}
