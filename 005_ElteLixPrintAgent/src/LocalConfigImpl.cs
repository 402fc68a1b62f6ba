using System;

namespace ElteLix.PrintAgent
{
    /// <summary>
    /// The configuration over the store the program chooses: each program sets
    /// KeyValueStorageFactory before the first use of LocalConfig.Current.
    /// </summary>
    public class LocalConfigImpl : LocalConfig
    {
        public static Func<IKeyValueStorage> KeyValueStorageFactory;

        private readonly IKeyValueStorage _storage;

        public LocalConfigImpl()
        {
            _storage = (KeyValueStorageFactory ?? throw new InvalidOperationException("LocalConfigImpl.KeyValueStorageFactory is not set"))();
            Load();
        }

        protected override IKeyValueStorage Storage => _storage;
    }
}
