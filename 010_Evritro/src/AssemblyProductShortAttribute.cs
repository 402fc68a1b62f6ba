/*
 * Assembly attribute storing its one string argument in Value.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductShortAttribute : AssemblyAttribute
{
    public AssemblyProductShortAttribute(String productShort)
        : base(productShort)
    {
    }
}
