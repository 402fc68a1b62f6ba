/*
 * Assembly-level attribute that passes its single string to the base Value.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyCompanyShortcutFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyShortcutFolderAttribute(String companyShortcutFolder)
        : base(companyShortcutFolder)
    {
    }
}
