using System;

namespace ElteLix.SecurePullPrint.JobManager.JobStore
{
	/// <summary>
	/// Defines an object which can decode coded document names into original document names
	/// </summary>
	public interface IJobNameCoder
	{
		/// <summary>
		/// Given the name of a PJL/Postscript document name originating from a Windows spool
		/// file, decode the original name, usually before passing to the usabilty layer
		/// </summary>
		/// <param name="documentName">codedname</param>
		/// <param name="jobId">salt - probably the job ID</param>
		/// <returns>original name</returns>
		string DecryptDocumentName(string documentName, Guid jobId);

		/// <summary>
		/// Given the name of a PJL/Postscript document name passed to the print driver by
		/// the usabilty layer, Encode the name so it gets passed unchanged to a Windows spool
		/// file, so it can be decoded by DecryptDocumentName()
		/// </summary>
		/// <param name="documentName">original name</param>
		/// <param name="jobId">salt - probably the job ID</param>
		/// <returns>codedname</returns>
		string EncryptDocumentName(string documentName, Guid jobId);
	}
}
