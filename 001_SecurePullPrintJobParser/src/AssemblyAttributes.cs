/*
 * Defines assembly-level attributes that each carry a single string, read back through the shared
 * Value property. An abstract base stores the string, and each sealed subclass only forwards its
 * constructor argument to that base. Code reading these settings would fetch the attribute type
 * from the assembly and take its Value.
 */
using System;

/// <summary>
/// AllowMultiple is left at its default of false, so each attribute type can be applied at most
/// once per assembly.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal abstract class AssemblyAttribute : System.Attribute
{
    /// <summary>
    /// Chains to the one-argument constructor so that both constructors set Value through the same
    /// assignment.
    /// </summary>
    protected AssemblyAttribute()
        : this(string.Empty)
    {
    }

    protected AssemblyAttribute(string value)
    {
        // Value is assigned only here, and its private setter keeps it fixed after construction.
        Value = value;
    }

    public string Value { get; private set; }
}

/// <summary>
/// Repeats the assembly-only usage on each concrete type, so none of them can be placed on classes
/// or members.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyFolderAttribute(string companyFolder)
        : base(companyFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyShortcutFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyShortcutFolderAttribute(string companyShortcutFolder)
        : base(companyShortcutFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductBrandAttribute : AssemblyAttribute
{
    public AssemblyProductBrandAttribute(string productBrand)
        : base(productBrand)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductFolderAttribute : AssemblyAttribute
{
    public AssemblyProductFolderAttribute(string productFolder)
        : base(productFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductShortAttribute : AssemblyAttribute
{
    public AssemblyProductShortAttribute(string productShort)
        : base(productShort)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductAttribute(string jalvitorProduct)
        : base(jalvitorProduct)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductFolderAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductFolderAttribute(string jalvitorProductFolder)
        : base(jalvitorProductFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductShortAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductShortAttribute(string jalvitorProductShort)
        : base(jalvitorProductShort)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyPoweredByLabelAttribute : AssemblyAttribute
{
    public AssemblyPoweredByLabelAttribute(string poweredByLabel)
        : base(poweredByLabel)
    {
    }
}
