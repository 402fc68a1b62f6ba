#pragma warning disable 1591

[global::System.AttributeUsage(global::System.AttributeTargets.Assembly)]
internal abstract class AssemblyAttribute : global::System.Attribute
{
    protected AssemblyAttribute() : this(string.Empty) 
    {
    }

    protected AssemblyAttribute(string value)
    {
        this.Value = value;
    }

    public string Value { get; private set; }
}

[global::System.AttributeUsage(global::System.AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyFolderAttribute(string companyFolder)
        : base(companyFolder)
    {
    }
}

[global::System.AttributeUsage(global::System.AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyShortcutFolderAttribute : AssemblyAttribute
{
    public AssemblyCompanyShortcutFolderAttribute(string companyShortcutFolder)
        : base(companyShortcutFolder)
    {
    }
}

[global::System.AttributeUsage(global::System.AttributeTargets.Assembly)]
internal sealed class AssemblyProductBrandAttribute : AssemblyAttribute
{
    public AssemblyProductBrandAttribute(string productBrand)
        : base(productBrand)
    {
    }
}

[global::System.AttributeUsage(global::System.AttributeTargets.Assembly)]
internal sealed class AssemblyProductFolderAttribute : AssemblyAttribute
{
    public AssemblyProductFolderAttribute(string productFolder)
        : base(productFolder)
    {
    }
}

[global::System.AttributeUsage(global::System.AttributeTargets.Assembly)]
internal sealed class AssemblyProductShortAttribute : AssemblyAttribute
{
    public AssemblyProductShortAttribute(string productShort)
        : base(productShort)
    {
    }
}

[global::System.AttributeUsage(global::System.AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductAttribute(string jalvitorProduct)
        : base(jalvitorProduct)
    {
    }
}

[global::System.AttributeUsage(global::System.AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductFolderAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductFolderAttribute(string jalvitorProductFolder)
        : base(jalvitorProductFolder)
    {
    }
}

[global::System.AttributeUsage(global::System.AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductShortAttribute : AssemblyAttribute
{
    public AssemblyJalvitorProductShortAttribute(string jalvitorProductShort)
        : base(jalvitorProductShort)
    {
    }
}

[global::System.AttributeUsage(global::System.AttributeTargets.Assembly)]
internal sealed class AssemblyPoweredByLabelAttribute : AssemblyAttribute
{
    public AssemblyPoweredByLabelAttribute(string poweredByLabel)
        : base(poweredByLabel)
    {
    }
}
