/*
 * Carries a ticket, a printer address and the template content for a push print.
 */
namespace ElteLix.SecurePullPrint.Core
{
    using System;

    public class PushPrintRequest
    {
        public Guid Ticket { get; set; }
        public string PrinterAddress { get; set; }
        public TemplatePrintData Data { get; set; }
    }
}
