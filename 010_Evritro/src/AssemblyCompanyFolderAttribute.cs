/*
 * Assembly attribute that keeps its one string argument in inherited Value.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyCompanyFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyFolderAttribute(String companyFolder)
        : base(companyFolder)
    {
    }
}
