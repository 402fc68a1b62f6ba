/*
 * Assembly-level attribute that hands its one string argument to inherited Value.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductFolderAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductFolderAttribute(String jalvitorProductFolder)
        : base(jalvitorProductFolder)
    {
    }
}
