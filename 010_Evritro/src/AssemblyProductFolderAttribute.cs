/*
 * Assembly-level attribute passing its single string on to inherited Value.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductFolderAttribute : AssemblyAttribute
{
    public AssemblyProductFolderAttribute(String productFolder)
        : base(productFolder)
    {
    }
}
