/*
 * Assembly attribute whose only job is storing one string in Value.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductAttribute(String jalvitorProduct)
        : base(jalvitorProduct)
    {
    }
}
