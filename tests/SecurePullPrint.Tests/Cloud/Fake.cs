using System;
using System.Reflection;

namespace SecurePullPrint.Tests.Cloud
{
    /// <summary>
    /// A stand-in for any interface: members answer from the handler (by member name), else their
    /// type's default.
    /// </summary>
    public class Fake<T> : DispatchProxy where T : class
    {
        private Func<string, object[], object> _handler;

        public static T Of(Func<string, object[], object> handler = null)
        {
            var fake = Create<T, Fake<T>>();
            ((Fake<T>)(object)fake)._handler = handler;
            return fake;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var result = _handler?.Invoke(targetMethod.Name, args);
            var type = targetMethod.ReturnType;
            return result ?? (type == typeof(void) || !type.IsValueType ? null : Activator.CreateInstance(type));
        }
    }
}
