using Evritro.Mps.PpdParser;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.SecurePullPrint.Service.Extensions
{
    public static class PpdKeywordExtensions
    {
        /// <summary>
        /// Maps a PPD option keyword (InputSlot, OutputBin or MediaType, e.g. "Tray1") back to its IPP
        /// keyword ("tray-1") through IppPpdMap. Null, or a keyword no map holds, gives null.
        /// </summary>
        public static string PpdToIppKeyword(this string ppdKeyword)
        {
            if (ppdKeyword == null)
            {
                return null;
            }

            return new[] { IppPpdMap.MediaSourceToInputSlotMap, IppPpdMap.OutputBinMap, IppPpdMap.MediaTypeMap }
                .SelectMany(map => map)
                .FirstOrDefault(pair => pair.Value == ppdKeyword)
                .Key;
        }
    }
}
