using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ElteLix.IppCore
{
    /// <summary>
    /// Base of the printer and job objects. Every attribute lives in <see cref="Attributes"/>,
    /// keyed by its IPP name. A property marked with <see cref="IppAttributeAttribute"/> reads
    /// and writes the entry named after it in dash-separated form, so PrinterName is
    /// "printer-name", and attributes added by name are seen through the same property.
    /// </summary>
    public abstract class IppObject : INotifyPropertyChanged
    {
        /// <summary>
        /// requested-attributes values that ask for every attribute.
        /// </summary>
        static readonly string[] AllAttributeGroups = { "all", "printer-description", "job-template", "job-description" };

        protected readonly Dictionary<string, RequiredByIpp> conditionallyRequiredAttributeNames = new Dictionary<string, RequiredByIpp>();

        public event PropertyChangedEventHandler PropertyChanged;

        [Browsable(false)]
        public Dictionary<string, IppAttribute> Attributes { get; } = new Dictionary<string, IppAttribute>();

        /// <summary>
        /// The marked properties of the concrete class, keyed by attribute name.
        /// </summary>
        protected abstract Dictionary<string, IppAttributeAttribute> ReflectedIppAttributes { get; }

        public abstract void Update();

        /// <summary>
        /// An attribute that is absent or holds no value gives default(T).
        /// </summary>
        protected T GetValue<T>([CallerMemberName] string propertyName = null)
        {
            IppAttribute attr;
            return Attributes.TryGetValue(IppFormatter.CamelCaseToDashSeparated(propertyName), out attr) ? attr.GetValue<T>() : default(T);
        }

        /// <summary>
        /// Encodes the value with the tag the property declares. Null is stored as a no-value
        /// attribute, as IPP reports an unset time-at-completed, for example.
        /// </summary>
        protected void SetValue<T>(T value, [CallerMemberName] string propertyName = null)
        {
            var name = IppFormatter.CamelCaseToDashSeparated(propertyName);
            Attributes[name] = value == null
                ? new IppAttribute(IppAttributeTag.NoValue, name, null)
                : new IppAttribute(ReflectedIppAttributes[name].Type, name, value);
            FirePropertyChanged(propertyName);
        }

        protected Dictionary<string, IppAttributeAttribute> GetReflectedIppAttributes()
        {
            return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => new { Name = IppFormatter.CamelCaseToDashSeparated(p.Name), Attribute = p.GetCustomAttribute<IppAttributeAttribute>() })
                .Where(x => x.Attribute != null)
                .ToDictionary(x => x.Name, x => x.Attribute);
        }

        /// <summary>
        /// With all, every attribute except those stored with the unsupported tag. With names,
        /// exactly those, an unknown name coming back as an unsupported-tag attribute. Otherwise
        /// the attributes required at the given level: a V11 attribute is required at every
        /// level, a V20 one at V20 and AirPrint.
        /// </summary>
        public List<IppAttribute> GetAttributes(bool all, RequiredByIpp requiredBy, string[] names = null)
        {
            if (all)
                return Attributes.Values.Where(x => x.Tag != IppAttributeTag.Unsupported).ToList();

            if (names != null && names.Length > 0)
            {
                return names.Distinct()
                    .Select(name => Attributes.TryGetValue(name, out var attr) ? attr : new IppAttribute(IppAttributeTag.Unsupported, name, null))
                    .ToList();
            }

            return Attributes.Values.Where(x => IsRequired(x.Name, requiredBy)).ToList();
        }

        /// <summary>
        /// Returns the requested-attributes names, or null when the request has none. all tells
        /// whether "all" or a whole group was asked for.
        /// </summary>
        public static string[] GetExplictlyRequestedAttributeNames(IppMessage request, out bool all)
        {
            var names = request.GetOperationAttr("requested-attributes")?.GetValue<string[]>();
            all = names != null && names.Any(x => AllAttributeGroups.Contains(x));
            return names;
        }

        /// <summary>
        /// Seconds since the machine started, the clock of printer-up-time and the job times.
        /// </summary>
        public int GetSecondsElapsed()
        {
            return (int)(Environment.TickCount64 / 1000);
        }

        protected void FirePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        bool IsRequired(string name, RequiredByIpp requiredBy)
        {
            IppAttributeAttribute reflected;
            RequiredByIpp conditional;
            if (ReflectedIppAttributes.TryGetValue(name, out reflected) && reflected.RequiredBy != 0 && reflected.RequiredBy <= requiredBy)
                return true;
            return conditionallyRequiredAttributeNames.TryGetValue(name, out conditional) && conditional <= requiredBy;
        }
    }
}
