using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
	/// <summary>
	/// Applies a direct printer's print options to the description file of its OS queue.
	/// </summary>
	public interface IPrintOptionModifier
	{
		void UpdatePrintOptions(DirectPrinter printer);
	}
}
