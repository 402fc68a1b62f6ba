/*
 * Exception for printer-check failures that can carry a LocalizedMessage, whose AdminMessage
 * becomes the exception's Message.
 */
using System;
using System.Runtime.Serialization;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.JobManager
{
  [Serializable]
  public class CheckPrinterException : Exception
  {
    /// <summary>
    /// Set only by the LocalizedMessage constructor; every other constructor, including the
    /// serialization one, leaves it null.
    /// </summary>
    public LocalizedMessage LocalizedMessage { get; }

    public CheckPrinterException()
    {
    }

    /// <summary>
    /// The argument is dereferenced in the base call, so it must not be null.
    /// </summary>
    public CheckPrinterException(LocalizedMessage localizedMessage)
      : base(localizedMessage.AdminMessage)
    {
      LocalizedMessage = localizedMessage;
    }

    public CheckPrinterException(string message)
      : base(message)
    {
    }

    public CheckPrinterException(string message, Exception innerException)
      : base(message, innerException)
    {
    }

    protected CheckPrinterException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
  }
}
