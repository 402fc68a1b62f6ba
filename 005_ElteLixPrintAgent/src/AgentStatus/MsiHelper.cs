/*
 * Asks Windows Installer, through msi.dll, for the product code of the first installed product
 * that shares a given upgrade code, returning null when there is none or the call fails.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ElteLix.PrintAgent.AgentStatus
{
    internal static class MsiHelper
    {
        public static string GetProductFromUpgradeCode(string upgradeCode)
        {
            // A product code is a braced GUID of 38 characters, so 39 leaves room for the
            // terminating null the API writes.
            StringBuilder productBuffer = new StringBuilder(39);

            // Index 0 asks only for the first related product, and the reserved argument must be
            // 0.
            var result = MsiEnumRelatedProductsW(upgradeCode, 0, 0, productBuffer);
            if (result == MSI_ERROR.ERROR_SUCCESS)
            {
                productBuffer.Length = 38;
                var product = productBuffer.ToString();
                return product;
            }

            return null;
        }

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern MSI_ERROR MsiEnumRelatedProductsW(string lpUpgradeCode, int dwReserved, int iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern MSI_ERROR MsiEnumProductsW(int iProductIndex, StringBuilder lpProductBuf);

        private enum MSI_ERROR
        {
            ERROR_SUCCESS = 0,

            ERROR_MORE_DATA = 234,

            ERROR_NO_MORE_ITEMS = 259,

            ERROR_INVALID_PARAMETER = 87,

            ERROR_BAD_CONFIGURATION = 1610,
        }
    }
}
