/*
 * Assembly attribute that keeps one string in the base Value.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductBrandAttribute : AssemblyAttribute
{
    public AssemblyProductBrandAttribute(String productBrand)
        : base(productBrand)
    {
    }
}
