using System;
using Grasshopper.Kernel.Types;
using Pancake.Interfaces;

namespace Pancake.Utility
{
    public static class GhExtensions
    {
        /// <summary>
        /// Reads a goo that holds either a value or a source. A carrier (an attribute or a Rhino
        /// source enum) gives its own source and value, a keyword ("ByLayer", "ByParent",
        /// "ByReference") gives a source, anything else is cast to the value with source Undefined.
        /// The reference source is refused unless allowReference is set.
        /// </summary>
        public static bool ProcessSourceLikeInput<TCarrier, TValue>(this IGH_Goo data, out TCarrier carrier, out TValue value,
            out UniversalSourceParameter source, bool allowReference)
        {
            value = default;
            source = UniversalSourceParameter.Undefined;

            if (data is null)
            {
                carrier = default;
                return false;
            }

            if (data.TryGetOrCastToInstance(out carrier))
            {
                switch (carrier)
                {
                    case IAttributeWithSource<TValue> attr:
                        source = attr.RawSource;
                        value = attr.Value;
                        break;
                    case Enum rhinoSource:
                        source = Convert.ToInt32(rhinoSource).ToUniversal();
                        break;
                }

                return allowReference || source != UniversalSourceParameter.FromReferenceAttribute;
            }

            if (data.TryGetOrCastToInstance(out string text) && TryParseSource(text, out source))
                return allowReference || source != UniversalSourceParameter.FromReferenceAttribute;

            return data.TryGetOrCastToInstance(out value);
        }

        private static bool TryParseSource(string text, out UniversalSourceParameter source)
        {
            text = text?.Trim();
            foreach (var candidate in new[] { UniversalSourceParameter.FromLayer, UniversalSourceParameter.FromParent, UniversalSourceParameter.FromReferenceAttribute })
            {
                if (string.Equals(text, candidate.ToFriendlyString(), StringComparison.OrdinalIgnoreCase))
                {
                    source = candidate;
                    return true;
                }
            }

            source = UniversalSourceParameter.Undefined;
            return false;
        }
    }
}
