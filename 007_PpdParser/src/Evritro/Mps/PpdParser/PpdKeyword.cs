/*
 * Wraps a PPD keyword string and gives it value equality with ordinal, case-sensitive comparison.
 * A keyword parsed from a file therefore matches the static well-known instances by its text
 * rather than by reference. The == operator, Equals and GetHashCode all work on Key with ordinal
 * rules, which keeps them consistent when keywords are used as dictionary or set keys.
 */
using System;
using System.Collections.Generic;

namespace Evritro.Mps.PpdParser
{
    /// <summary>
    /// A PPD keyword such as "*PageSize" or an option keyword such as "Letter". Keywords compare
    /// case-sensitively, as the PPD specification requires.
    /// </summary>
    public class PpdKeyword : IEquatable<PpdKeyword>
    {
        /// <summary>
        /// Key may be null: two keywords with null keys are equal, and a null key hashes to 0.
        /// </summary>
        public PpdKeyword(string key)
        {
            this.Key = key;
        }

        public string Key { get; }

        #region Well-known keywords

        public static readonly PpdKeyword PPDAdobe = new PpdKeyword("*PPD-Adobe");
        public static readonly PpdKeyword Manufacturer = new PpdKeyword("*Manufacturer");
        public static readonly PpdKeyword Product = new PpdKeyword("*Product");
        public static readonly PpdKeyword ModelName = new PpdKeyword("*ModelName");
        public static readonly PpdKeyword ColorDevice = new PpdKeyword("*ColorDevice");
        public static readonly PpdKeyword OpenUI = new PpdKeyword("*OpenUI");
        public static readonly PpdKeyword CloseUI = new PpdKeyword("*CloseUI");
        public static readonly PpdKeyword cupsIPPFinishings = new PpdKeyword("*cupsIPPFinishings");

        /// <summary>
        /// Main keywords every PPD file must hold at top level.
        /// </summary>
        public static readonly IReadOnlyList<PpdKeyword> RequiredKeywords = new[]
        {
            new PpdKeyword("*FileVersion"),
            new PpdKeyword("*FormatVersion"),
            new PpdKeyword("*LanguageEncoding"),
            new PpdKeyword("*LanguageVersion"),
            Manufacturer,
            ModelName,
            new PpdKeyword("*NickName"),
            new PpdKeyword("*PCFileName"),
            Product,
            new PpdKeyword("*PSVersion"),
            new PpdKeyword("*ShortNickName"),
        };

        #endregion

        #region Equality

        /// <summary>
        /// Each cast makes a new instance, yet (PpdKeyword)"*Product" == Product is true because
        /// equality compares Key.
        /// </summary>
        public static explicit operator PpdKeyword(string key) => new PpdKeyword(key);

        /// <summary>
        /// ReferenceEquals covers two nulls and the same instance. A null a with a non-null b gives
        /// false, and a non-null a defers to Equals, which returns false for a null b.
        /// </summary>
        public static bool operator ==(PpdKeyword a, PpdKeyword b) => ReferenceEquals(a, b) || (a is object && a.Equals(b));

        public static bool operator !=(PpdKeyword a, PpdKeyword b) => !(a == b);

        public bool Equals(PpdKeyword other) => other is object && string.Equals(this.Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as PpdKeyword);

        /// <summary>
        /// Uses the same ordinal comparer as Equals so that equal keys always hash alike.
        /// </summary>
        public override int GetHashCode() => this.Key == null ? 0 : StringComparer.Ordinal.GetHashCode(this.Key);

        public override string ToString() => this.Key;

        #endregion
    }
}
