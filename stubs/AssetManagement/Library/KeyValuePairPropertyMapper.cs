// Stand-in for the maker's ElteLix.AssetManagement library: maps flat key/value pairs onto the
// properties of a new object through rules registered in order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.AssetManagement.Library
{
    /// <summary>
    /// Each pair is taken by the first registered rule whose key predicate matches it, so a
    /// general rule registered last (e.g. "Asset.*") only sees the keys no earlier rule took.
    /// A rule is applied only when it took at least one pair; rules apply in registration order.
    /// </summary>
    public class KeyValuePairPropertyMapper<TKey, TValue, TTarget> where TTarget : new()
    {
        private readonly List<Rule> rules = new List<Rule>();

        /// <summary>
        /// Calls the setter once for each pair whose key matches.
        /// </summary>
        public KeyValuePairPropertyMapper<TKey, TValue, TTarget> MapProperty(Func<TKey, bool> keyPredicate, Action<TTarget, TValue> setter)
        {
            rules.Add(new Rule(keyPredicate, (target, pairs) =>
            {
                foreach (var pair in pairs)
                {
                    setter(target, pair.Value);
                }
            }));
            return this;
        }

        /// <summary>
        /// Maps all matching pairs with another mapper onto a new TProperty and hands it to the setter.
        /// </summary>
        public KeyValuePairPropertyMapper<TKey, TValue, TTarget> MapProperties<TProperty>(Func<TKey, bool> keyPredicate, KeyValuePairPropertyMapper<TKey, TValue, TProperty> mapper, Action<TTarget, TProperty> setter)
            where TProperty : new()
        {
            rules.Add(new Rule(keyPredicate, (target, pairs) => setter(target, mapper.Map(pairs))));
            return this;
        }

        /// <summary>
        /// Hands all matching pairs to the setter at once.
        /// </summary>
        public KeyValuePairPropertyMapper<TKey, TValue, TTarget> MapProperties(Func<TKey, bool> keyPredicate, Action<TTarget, IEnumerable<KeyValuePair<TKey, TValue>>> setter)
        {
            rules.Add(new Rule(keyPredicate, (target, pairs) => setter(target, pairs)));
            return this;
        }

        /// <summary>
        /// Builds a new TTarget from the pairs.
        /// </summary>
        public TTarget Map(IEnumerable<KeyValuePair<TKey, TValue>> pairs)
        {
            var taken = rules.Select(_ => new List<KeyValuePair<TKey, TValue>>()).ToList();
            foreach (var pair in pairs)
            {
                var index = rules.FindIndex(rule => rule.KeyPredicate(pair.Key));
                if (index >= 0)
                {
                    taken[index].Add(pair);
                }
            }

            var target = new TTarget();
            for (int i = 0; i < rules.Count; i++)
            {
                if (taken[i].Count > 0)
                {
                    rules[i].Apply(target, taken[i]);
                }
            }
            return target;
        }

        private sealed class Rule
        {
            public Rule(Func<TKey, bool> keyPredicate, Action<TTarget, List<KeyValuePair<TKey, TValue>>> apply)
            {
                KeyPredicate = keyPredicate;
                Apply = apply;
            }

            public Func<TKey, bool> KeyPredicate { get; }

            public Action<TTarget, List<KeyValuePair<TKey, TValue>>> Apply { get; }
        }
    }
}
