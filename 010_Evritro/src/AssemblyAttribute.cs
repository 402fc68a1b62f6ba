/*
 * Base for single-string assembly attributes, keeping the string in read-only Value, empty by
 * default.
 */
using System;

[AttributeUsage(AttributeTargets.Assembly)]
abstract class AssemblyAttribute : Attribute
{
    protected AssemblyAttribute()
        : this(String.Empty)
    {
    }

    protected AssemblyAttribute(String value)
    {
        Value = value;
    }

    public String Value
    {
        get;
        private set;
    }
}
