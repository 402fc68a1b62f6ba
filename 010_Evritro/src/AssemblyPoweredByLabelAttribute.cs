/*
 * Assembly-level attribute whose one string ends up in inherited Value.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyPoweredByLabelAttribute : AssemblyAttribute
{
    public AssemblyPoweredByLabelAttribute(String poweredByLabel)
        : base(poweredByLabel)
    {
    }
}
