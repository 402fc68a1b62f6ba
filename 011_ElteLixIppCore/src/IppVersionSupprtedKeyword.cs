/*
 * IPP version keywords, each with its text form in a Description attribute; for example, V11
 * carries "1.1".
 */
using System.ComponentModel;

namespace ElteLix.IppCore
{
    internal enum IppVersionSupprtedKeyword
    {

        [Description("1.0")]
        V10 = 0,
        [Description("1.1")]
        V11 = 1,
        [Description("2.0")]
        V20 = 2,
        [Description("2.1")]
        V21 = 3,
        [Description("2.2")]
        V22 = 4,

    }
}
