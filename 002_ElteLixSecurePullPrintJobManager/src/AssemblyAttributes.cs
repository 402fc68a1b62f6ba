/*
 * Defines assembly-level attributes that each carry one string value, kept in a shared abstract
 * base. Every sealed subclass only forwards its constructor argument to the base, which exposes it
 * as a read-only Value, so code reading these attributes from an assembly reads Value whatever the
 * subclass. Warning 1591, for missing XML doc comments, is turned off for these types and restored
 * after the last one.
 */
using System;

#pragma warning disable 1591

[AttributeUsage(AttributeTargets.Assembly)]
internal abstract class AssemblyAttribute
  : Attribute
{
  /// <summary>
  /// Chains to the string constructor with an empty string, so this path leaves Value empty rather
  /// than null.
  /// </summary>
  protected AssemblyAttribute() : this(string.Empty) { }

  /// <summary>
  /// The argument is stored as given, with no check, so a null passed here stays null in Value.
  /// </summary>
  protected AssemblyAttribute(string value) => Value = value;

  /// <summary>
  /// The private setter means only the constructors assign Value, and it cannot change after the
  /// attribute is built.
  /// </summary>
  public string Value { get; private set; }
}

/// <summary>
/// Like every subclass below, this repeats the assembly-only usage and adds nothing beyond the
/// forwarding constructor.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyFolderAttribute
  : AssemblyAttribute
{
  public AssemblyCompanyFolderAttribute(string companyFolder) : base(companyFolder) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyCompanyShortcutFolderAttribute
  : AssemblyAttribute
{
  public AssemblyCompanyShortcutFolderAttribute(string companyShortcutFolder) : base(companyShortcutFolder) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductBrandAttribute
  : AssemblyAttribute
{
  public AssemblyProductBrandAttribute(string productBrand) : base(productBrand) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductFolderAttribute
  : AssemblyAttribute
{
  public AssemblyProductFolderAttribute(string productFolder) : base(productFolder) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyProductShortAttribute
  : AssemblyAttribute
{
  public AssemblyProductShortAttribute(string productShort) : base(productShort) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductAttribute
  : AssemblyAttribute
{
  public AssemblyJalvitorProductAttribute(string jalvitorProduct) : base(jalvitorProduct) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductFolderAttribute
  : AssemblyAttribute
{
  public AssemblyJalvitorProductFolderAttribute(string jalvitorProductFolder) : base(jalvitorProductFolder) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyJalvitorProductShortAttribute
  : AssemblyAttribute
{
  public AssemblyJalvitorProductShortAttribute(string jalvitorProductShort) : base(jalvitorProductShort) { }
}

/// <summary>
/// The last attribute follows the same pattern, and its label string is read back through Value.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class AssemblyPoweredByLabelAttribute
  : AssemblyAttribute
{
  public AssemblyPoweredByLabelAttribute(string poweredByLabel) : base(poweredByLabel) { }
}

#pragma warning restore 1591
