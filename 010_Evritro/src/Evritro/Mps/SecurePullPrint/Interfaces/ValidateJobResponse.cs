/*
 * Reports whether a job can proceed, along with its cost, account and a cost warning flag.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    public class ValidateJobResponse
    {
        public bool? CanProceed { get; set; }

        public decimal? Cost { get; set; }

        public AccountInfo AccountInfo { get; set; }

        public bool ShowCostWarning { get; set; }
    }
}
