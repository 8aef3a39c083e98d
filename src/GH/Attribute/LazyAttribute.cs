/*
 * Base for export attributes that hold either a reference by name or a virtual definition in
 * Value, and resolve to a document table index only when asked. Derived classes implement ApplyTo
 * to set InDocumentIndex. EnsureReferenceIndex calls ApplyTo while the index is null, and keeps
 * the result for the current export context.
 */
using Pancake.Interfaces;
using System;

namespace Pancake.GH.Attribute
{
    public abstract class LazyAttribute<T> : IEquatable<LazyAttribute<T>>, ILazyAttribute, INameCapable where T : IVirtualDefinition
    {
        public T Value { get; set; } = default(T);
        public string ReferenceIdentifier { get; set; } = null;
        public int? InDocumentIndex
        {
            get;
            protected set;
        }
        protected void SetIndexIfValid(int index)
        {
            if (index >= 0)
                InDocumentIndex = index;
        }
        /// <summary>
        /// The cached index belongs to one context: a new UniqueRuntimeId clears it, so the next
        /// context resolves again instead of reusing an index from another document. Returns false
        /// when ApplyTo leaves the index null.
        /// </summary>
        public bool EnsureReferenceIndex(IExportContext context)
        {
            if (_lastCachedContextId != context.UniqueRuntimeId)
            {
                InDocumentIndex = null;
                _lastCachedContextId = context.UniqueRuntimeId;
            }

            if (InDocumentIndex == null)
            {
                this.ApplyTo(context);
                if (InDocumentIndex == null)
                    return false;
            }

            return true;
        }

        ulong _lastCachedContextId = 0;

        public bool IsReferenced => (this.ReferenceIdentifier != null);

        /// <summary>
        /// A referenced attribute equals only a referenced one with the same name. Otherwise the
        /// Values' runtime ids decide, so two definitions with equal content but different ids are
        /// unequal.
        /// </summary>
        public bool Equals(LazyAttribute<T> other)
        {
            if (IsReferenced != other.IsReferenced)
                return false;

            if (IsReferenced)
            {
                return ReferenceIdentifier == other.ReferenceIdentifier;
            }

            return Value.UniqueRuntimeId == other.Value.UniqueRuntimeId;
        }

        public override int GetHashCode()
        {
            // Matches Equals: reference name when referenced or there is no Value, otherwise the
            // definition's runtime id.
            if (this.Value == null || IsReferenced)
                return ReferenceIdentifier?.GetHashCode() ?? 0;

            return this.Value.UniqueRuntimeId.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is LazyAttribute<T> attribute && this.Equals(attribute);
        }

        public override string ToString()
        {
            if (IsReferenced)
                return $"Referenced {TypeName}: " + ReferenceIdentifier;
            else
                return $"{TypeName}: " + Value.Name;
        }

        public IVirtualDefinition GetLazyDefinitionIfAvailable()
        {
            return this.Value;
        }

        public abstract string TypeName { get; }
        public abstract void ApplyTo(IExportContext context);
    }
}
