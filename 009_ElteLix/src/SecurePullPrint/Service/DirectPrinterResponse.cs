/*
 * Wraps one DirectPrinter together with the error code and message inherited from ResponseBase.
 */
using System.Runtime.Serialization;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    [DataContract]
    public class DirectPrinterResponse : ResponseBase
    {
        [DataMember]
        public DirectPrinter DirectPrinter { get; set; }
    }
}
