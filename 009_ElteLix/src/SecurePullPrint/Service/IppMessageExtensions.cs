/*
 * Builds job options from the color mode, sides and copies attributes of a parsed IPP message, and
 * returns null for a null message.
 */
using ElteLix.IppCore;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    public static class IppMessageExtensions
    {
        public static IppJobOptions ToIppJobOptions(this IppMessage ippMessage)
        {
            if (ippMessage == null)
            {
                return null;
            }

            var colorMode = ippMessage.JobAttributes?.Find(a => a.Name == "print-color-mode")?.GetValue<string>();
            var sides = ippMessage.JobAttributes?.Find(a => a.Name == "sides")?.GetValue<string>();
            var copies = ippMessage.JobAttributes?.Find(a => a.Name == "copies")?.GetValue<int>();
            // Color stays on unless the mode is exactly monochrome, so a missing attribute means
            // color; copies is null when absent.
            return new IppJobOptions(colorMode != "monochrome", sides, copies);
        }
    }
}
