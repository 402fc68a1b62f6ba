using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;
using System;
using System.IO;

namespace ElteLix.SecurePullPrint.JobManager.JobStore
{
	/// <summary>
	/// Implementing class for IJobDataProvider that uses a file to store job data
	/// </summary>
	public class TempFileJobDataProvider : IJobDataProvider, IDisposable
	{
        /// <summary>
		/// Full path of the temp file in use
		/// </summary>
		protected readonly string tempFilename;

		/// <summary>
		/// Dispose has been called
		/// </summary>
		protected bool disposed;

		/// <summary>
		/// Instantiates a new TempFileJobDataProvider using a new temp file in the given folder.
		/// </summary>
		/// <param name="folder">folder for the temp file; the system temp folder if null</param>
		public TempFileJobDataProvider(string folder = null)
		{
			if (folder == null)
				folder = Path.GetTempPath();
			
			// A new unique name for each instance. The file itself is created only by OpenWrite.
			tempFilename = Path.Combine(folder, Guid.NewGuid().ToString() + ".tmp");
		}

		/// <summary>
		/// Instantiates a new TempFileJobDataProvider using the provided file, taking ownership of it.
		/// </summary>
		/// <param name="filename">filename to take ownership of</param>
		/// <param name="copyFile">If true, a copy of the provided file is made for the TempFileJobDataProvider to own</param>
		public TempFileJobDataProvider(string filename, bool copyFile)
		{
			if (String.IsNullOrEmpty(filename))
				throw new ArgumentException("filename");

            if (copyFile)
            {
                // The copy always goes to the system temp folder, whatever the source folder.
                // File.Copy fails if the target exists.
                tempFilename = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".tmp");
                File.Copy(filename, tempFilename);
            }
            else
            {
                // Without a copy, the caller's own file becomes owned here and is deleted on
                // dispose.
                tempFilename = filename;
            }
		}

		/// <summary>
		/// The full path of the temp file holding the job data
		/// </summary>
		public string TempFilename
		{
			get { return tempFilename; }
		}

		/// <summary>
		/// Number of bytes the provider is holding.
		/// 
		/// If the job data has some processing applied (such as compression) before it is written to disk,
		/// this value will be the size in bytes of the job data in the state in which it is stored (once
		/// the processing has been applied).
		/// 
		/// When requested, this method will attempt to return the size of the temp file
		/// </summary>
		public int JobDataLength
		{
			get {
				FileInfo fileInfo = new FileInfo(tempFilename);
				if (!fileInfo.Exists)
					return 0;

				// The cast is unchecked by default, so a file over int.MaxValue bytes gives a
				// wrapped value.
				return (int)fileInfo.Length;
			}
		}

		public Stream OpenRead()
		{
			return new FileStream(tempFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		public Stream OpenWrite()
		{
			// FileMode.Create truncates any existing content.
			return new FileStream(tempFilename, FileMode.Create);
		}

		/// <summary>
		/// Get a stream (probably one opened with FileStream) onto the target data
		/// 
		/// This stream will be disposed after use by system code.
		/// </summary>
		/// <returns>a ready-opened Stream from which to read the job data</returns>
		public Stream GetJobDataStream()
		{
			return OpenRead();
		}

        public Stream GetStreamAsPersisted()
        {
            return null;
        }

		#region Destructors
		/// <summary>
		/// Release resources and delete the temp file
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Protected dispose to allow subclasses to do any additional resource freeing
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			// The flag makes a second Dispose, or the finaliser after Dispose, do nothing. Delete
			// failures are only logged.
			if (!disposed)
			{
				disposed = true;

				try
				{
					File.Delete(tempFilename);
				}
				catch (Exception ex)
				{
					Logger.Log(
					   "[TempFileJobDataProvider.Dispose] Cannot delete file '{0}', error:{1}",
					   tempFilename,
					   ex.Message);
				}
			}

			if (disposing)
				GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Finalises the instance, deleting the temp file
		/// </summary>
		~TempFileJobDataProvider()
		{
			// Deletes the file when the owner never called Dispose.
			Dispose(false);
		}
		#endregion
		#region Overrides
		public override string ToString()
		{
			return "TempFileJobDataProvider:" + tempFilename;
		}

		#endregion
	}
}
