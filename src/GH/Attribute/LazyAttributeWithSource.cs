/*
 * Adds a symbolic source to lazy attributes. RawSource can name a source such as parent, layer or
 * reference attribute instead of a concrete value, and Source converts it to the Rhino enum TEnum.
 * TryParse turns Grasshopper input into one of two things: a new attribute wrapping a parsed
 * value, or one of three shared per-type instances from CacheClass. Equality, hashing and ToString
 * look at RawSource first and fall back to LazyAttribute only when it is Undefined.
 */
using System;
using Pancake.Interfaces;
using Grasshopper.Kernel.Types;
using Pancake.Utility;

namespace Pancake.GH.Attribute
{
    public abstract class LazyAttributeWithSource<T, TEnum> : LazyAttribute<T>, IEquatable<LazyAttributeWithSource<T, TEnum>> where T : IVirtualDefinition where TEnum : struct, Enum
    {
        public bool ShouldUseSource => (RawSource != UniversalSourceParameter.Undefined);

        /// <summary>
        /// Two attributes with the same defined source are equal whatever their Value: two
        /// FromLayer attributes match even if only one carries a definition.
        /// </summary>
        public bool Equals(LazyAttributeWithSource<T, TEnum> other)
        {
            if (this.RawSource != other.RawSource)
                return false;

            return RawSource != UniversalSourceParameter.Undefined || base.Equals(other);
        }

        public override bool Equals(object obj)
        {
            return obj is LazyAttributeWithSource<T, TEnum> attribute && this.Equals(attribute);
        }

        public UniversalSourceParameter RawSource { get; set; } = UniversalSourceParameter.Undefined;

        public TEnum Source => RawSource.ToRhino<TEnum>();

        public override int GetHashCode()
        {
            if (RawSource == UniversalSourceParameter.Undefined)
                return base.GetHashCode();

            return Source.GetHashCode() + 1; // Must be different than the base one
        }

        /// <summary>
        /// Hands back the cached instance for the source, so every caller for that derived type
        /// gets the same object. Setting its Value or RawSource would change it for all of them.
        /// </summary>
        private static TDerived GetSpecialValue<TDerived>(UniversalSourceParameter source) where TDerived : LazyAttributeWithSource<T, TEnum>, new()
        {
            switch (source)
            {
                case UniversalSourceParameter.FromParent: return CacheClass<TDerived>.FromParent;
                case UniversalSourceParameter.FromLayer: return CacheClass<TDerived>.FromLayer;
                case UniversalSourceParameter.FromReferenceAttribute: return CacheClass<TDerived>.FromReference;
                default: return null;
            }
        }

        public static bool TryParse<TDerived>(IGH_Goo data, out TDerived obj, bool allowReferenceValue = false) where TDerived : LazyAttributeWithSource<T, TEnum>, new()
        {
            if (data.ProcessSourceLikeInput<TEnum, T>(out var parsed, out var value, out var symbolicSource, allowReferenceValue) == false)
            {
                obj = null;
                return false;
            }

            // Undefined means a concrete value was parsed, so a fresh attribute wraps it.
            if (symbolicSource == UniversalSourceParameter.Undefined)
            {
                obj = new TDerived { Value = value };
                return true;
            }
            else if (symbolicSource == UniversalSourceParameter.FromReferenceAttribute && (allowReferenceValue == false))
            {
                // If we receive a direct reference, but we were never expecting a reference
                obj = null; return false;
            }

            obj = GetSpecialValue<TDerived>(symbolicSource);
            return true;
        }

        /// <summary>
        /// Derived classes override these to allow by-reference input and to set the text ToString
        /// shows for it.
        /// </summary>
        public virtual bool AllowByReferenceValue => false;

        public virtual string ByReferenceString => "ByReference";

        public override string ToString()
        {
            switch (this.RawSource)
            {
                case UniversalSourceParameter.FromReferenceAttribute:
                    return $"{TypeName}: " + this.ByReferenceString;
                case UniversalSourceParameter.Undefined:
                    return base.ToString();
            }

            return $"{TypeName}: " + RawSource.ToFriendlyString();
        }

        /// <summary>
        /// Holds one instance per source for each closed TDerived type, built when the class is
        /// first used.
        /// </summary>
        protected static class CacheClass<TDerived> where TDerived : LazyAttributeWithSource<T, TEnum>, new()
        {
            public static readonly TDerived FromLayer = new TDerived() { RawSource = UniversalSourceParameter.FromLayer };
            public static readonly TDerived FromParent = new TDerived() { RawSource = UniversalSourceParameter.FromParent };
            public static readonly TDerived FromReference = new TDerived() { RawSource = UniversalSourceParameter.FromReferenceAttribute };
        }
    }
}
