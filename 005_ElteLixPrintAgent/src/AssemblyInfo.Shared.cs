using System;

// The AssemblyCompanyFolderAttribute is needed to specify the folder name used in AppData, ProgramData and Program Files
[assembly: AssemblyCompanyFolder("ElteLix")]
// The AssemblyCompanyShortcutFolderAttribute is needed to specify the folder name used in start menu
[assembly: AssemblyCompanyShortcutFolder("ElteLix")]
// The AssemblyProductBrandAttribute is needed to specify the product brand which may be shown where it is not appropriate to use the ProductName below
[assembly: AssemblyProductBrand("Print Scout")]
// The AssemblyProductFolderAttribute is needed to specify the folder name used in AppData, ProgramData and Program Files
[assembly: AssemblyProductFolder("PrintScout")]
// The AssemblyProductShortAttribute is needed to specify the abbreviated product name used in some parts of the product UI
[assembly: AssemblyProductShort("PrintScout")]
// The AssemblyJalvitorProductAttribute is needed to specify the product name used when Jalvitor integration mode in LocalConfig is set to 'PrintAgent.Contracts.PrintAgentType.Jalvitor'
[assembly: AssemblyJalvitorProduct("Print Agent")]
// The AssemblyJalvitorProductFolderAttribute is needed to specify the folder name used in AppData, ProgramData and Program Files in Jalvitor mode
[assembly: AssemblyJalvitorProductFolder("Evritro\\PrintAgent")]
// The AssemblyJalvitorProductShortAttribute is needed to specify the abbreviated product name used in Jalvitor mode
[assembly: AssemblyJalvitorProductShort("PrintAgent")]
// The AssemblyPoweredByLabelAttribute is needed to specify branding text for 'Powered by ...' labels
[assembly: AssemblyPoweredByLabel("Scout License Technology")]

// The attribute classes below repeat 010's, which is the one built copy.
#if !CORE_ASSEMBLY_ATTRIBUTES
/// <summary>Base class for custom assembly attributes.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
abstract class AssemblyAttribute : Attribute
{
    /// <summary>
    /// A derived attribute built through this constructor reports an empty string, never null.
    /// </summary>
    protected AssemblyAttribute() : this(String.Empty)
    {
    }

    /// <summary>
    /// Value is fixed at construction; a null argument is stored as null.
    /// </summary>
    protected AssemblyAttribute(String value)
    {
        Value = value;
    }

    /// <summary>Gets the value represented by this attribute.</summary>
    public String Value { get; }
}

/// <summary>
/// AllowMultiple is left at its default of false, so each attribute appears at most once per
/// assembly, and BrandingHelper relies on exactly one through Single().
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyCompanyFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyFolderAttribute(String companyFolder) : base(companyFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyCompanyShortcutFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyShortcutFolderAttribute(String companyShortcutFolder) : base(companyShortcutFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductBrandAttribute : AssemblyAttribute
{
    public AssemblyProductBrandAttribute(String productBrand) : base(productBrand)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductFolderAttribute : AssemblyAttribute
{
    public AssemblyProductFolderAttribute(String productFolder) : base(productFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyProductShortAttribute : AssemblyAttribute
{
    public AssemblyProductShortAttribute(String productShort) : base(productShort)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductAttribute(String jalvitorProduct) : base(jalvitorProduct)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductFolderAttribute : AssemblyAttribute
{
    /// <summary>
    /// The value can span more than one folder level. The Jalvitor folder given above holds a
    /// backslash, so it names a parent and a child folder.
    /// </summary>
    public AssemblyJalvitorProductFolderAttribute(String jalvitorProductFolder) : base(jalvitorProductFolder)
    {
    }
}

[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyJalvitorProductShortAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductShortAttribute(String jalvitorProductShort) : base(jalvitorProductShort)
    {
    }
}

/// <summary>
/// Like the others, this is read from the assembly that contains BrandingHelper, so the same
/// attribute declared on a host executable has no effect.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
sealed class AssemblyPoweredByLabelAttribute : AssemblyAttribute
{
    public AssemblyPoweredByLabelAttribute(String poweredByLabel) : base(poweredByLabel)
    {
    }
}
#endif
