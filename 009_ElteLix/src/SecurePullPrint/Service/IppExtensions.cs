/*
 * Looks up a printer attribute by exact name and returns its value as T, or default(T), such as
 * null or 0, when the attribute is absent.
 */
using ElteLix.IppCore;
using System.Linq;

namespace ElteLix.SecurePullPrint.Service
{
    public static class IppExtensions
    {
        public static T GetPrinterAttribute<T>(this IppMessage msg, string attributeName)
        {
            var printerAttr = msg.PrinterAttributes.FirstOrDefault(x => x.Name == attributeName);

            if (printerAttr != null)
            {
                return printerAttr.GetValue<T>();
            }

            return default(T);
        }
    }
}
