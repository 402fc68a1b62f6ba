/*
 * Assembly attribute storing its single constructor string in the base Value.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductShortAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductShortAttribute(String jalvitorProductShort)
        : base(jalvitorProductShort)
    {
    }
}
