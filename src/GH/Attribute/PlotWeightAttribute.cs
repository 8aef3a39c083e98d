/*
 * Defines three small value types for object attributes that hold either a literal value or a
 * source: plot weight (a double), plot colour and display colour (both System.Drawing.Color). Each
 * pairs Value with a RawSource. Source converts RawSource to the matching Rhino source enum, and
 * ShouldUseSource says whether Value matters. TryParse turns Grasshopper goo into an instance
 * through GhExtensions.ProcessSourceLikeInput, producing either a literal carrying the parsed
 * value or a copy of a shared ByLayer, ByParent or ByRef instance. Equality, hashing and ToString
 * all branch on whether RawSource is Undefined, so the stored value only counts for literals.
 */
using System;
using Pancake.Interfaces;
using Pancake.Utility;
using System.Drawing;
using Rhino.DocObjects;
using Grasshopper.Kernel.Types;
using Pancake.Helper;

namespace Pancake.GH.Attribute
{
    /// <summary>
    /// Plot weight given either as a number or as a source. Value counts only when RawSource is
    /// Undefined.
    /// </summary>
    public struct PlotWeightAttribute : IEquatable<PlotWeightAttribute>, IAttributeWithSource<double>, INameCapable
    {
        public string TypeName => "Plot weight";
        public double Value { get; set; }
        public UniversalSourceParameter RawSource { get; set; }
        /// <summary>
        /// ToRhino converts the shared source enum to Rhino's plot-weight source enum; the other
        /// structs convert the same RawSource to their own Rhino enums.
        /// </summary>
        public ObjectPlotWeightSource Source => this.RawSource.ToRhino<ObjectPlotWeightSource>();
        /// <summary>
        /// Any source other than Undefined means Rhino takes the weight from that source and Value
        /// is ignored.
        /// </summary>
        public bool ShouldUseSource => this.RawSource != UniversalSourceParameter.Undefined;
        /// <summary>
        /// A boxed value of another type, or null, fails the pattern match and compares unequal.
        /// </summary>
        public override bool Equals(object obj) => obj is PlotWeightAttribute att && this.Equals(att);
        /// <summary>
        /// Values are compared only for Undefined; two ByLayer weights are equal whatever Value
        /// holds.
        /// </summary>
        public bool Equals(PlotWeightAttribute other)
        {
            // Sources are compared first, so a literal never equals a source-based instance even
            // if their Value fields match.
            if (this.RawSource != other.RawSource) { return false; }
            if (this.RawSource == UniversalSourceParameter.Undefined) { return this.Value.Equals(other.Value); }
            return true;
        }
        public override int GetHashCode()
        {
            // Hashing follows the same split as Equals. Undefined hashes the weight; anything else
            // hashes only the source, so equal ByLayer values hash alike whatever Value holds.
            if (this.RawSource == UniversalSourceParameter.Undefined) { return this.Value.GetHashCode(); }
            return this.Source.GetHashCode() + 1;
        }
        /// <summary>
        /// Maps a source to its shared static instance; an unlisted source returns the default,
        /// which holds Undefined (the enum's zero value) with weight 0.
        /// </summary>
        private static PlotWeightAttribute GetSpecialValue(UniversalSourceParameter source)
        {
            // The returned struct is a copy of the shared static field, so changing it does not
            // affect ByParent, ByLayer or ByRef.
            switch (source)
            {
                case UniversalSourceParameter.FromParent: return PlotWeightAttribute.ByParent;
                case UniversalSourceParameter.FromLayer: return PlotWeightAttribute.ByLayer;
                case UniversalSourceParameter.FromReferenceAttribute: return PlotWeightAttribute.ByRef;
                default: return default(PlotWeightAttribute);
            }
        }

        /// <summary>
        /// Converts goo with three outcomes: a literal weight, a copy of a shared source instance,
        /// or false with a default output.
        /// </summary>
        private static bool TryParse(IGH_Goo data, out PlotWeightAttribute obj, bool allowReferenceValue)
        {
            // The helper reports a carrier, the parsed number and the source; if it returns false,
            // nothing else is used.
            if (!GhExtensions.ProcessSourceLikeInput<PlotWeightAttribute, double>
                (data, out var carrier, out var value, out var src, allowReferenceValue))
            {
                obj = default(PlotWeightAttribute);
                return false;
            }
            if (src == UniversalSourceParameter.Undefined)
            {
                // A fresh default replaces the carrier, so the result keeps only the parsed
                // number. For example, input 0.35 gives a struct whose Value is 0.35 and whose
                // other fields are default.
                carrier = default(PlotWeightAttribute);
                carrier.Value = value;
                obj = carrier;
                return true;
            }
            // The reference source is refused here when not allowed, whatever the helper accepted.
            if (src == UniversalSourceParameter.FromReferenceAttribute && !allowReferenceValue)
            {
                obj = default(PlotWeightAttribute);
                return false;
            }
            // Every remaining source maps to its shared instance; an unlisted source falls to the
            // default case of GetSpecialValue.
            obj = PlotWeightAttribute.GetSpecialValue(src);
            return true;
        }
        /// <summary>
        /// The public overload passes false, so plot weights never accept the reference source.
        /// Both colour structs below pass true.
        /// </summary>
        public static bool TryParse(IGH_Goo data, out PlotWeightAttribute obj) => PlotWeightAttribute.TryParse(data, out obj, false);
        public override string ToString()
        {
            if (this.RawSource == UniversalSourceParameter.Undefined)
            {
                // A literal prints its number, e.g. "Plot weight: 0.35"; any other source prints
                // its friendly source name.
                return this.TypeName + ": " + this.Value.ToString();
            }
            return this.TypeName + ": " + this.RawSource.ToFriendlyString();
        }
        /// <summary>
        /// Shared source-only instances. Their Value is never compared or hashed, because RawSource
        /// is not Undefined.
        /// </summary>
        public static readonly PlotWeightAttribute ByLayer = new PlotWeightAttribute() { RawSource = UniversalSourceParameter.FromLayer };
        public static readonly PlotWeightAttribute ByParent = new PlotWeightAttribute() { RawSource = UniversalSourceParameter.FromParent };
        public static readonly PlotWeightAttribute ByRef = new PlotWeightAttribute() { RawSource = UniversalSourceParameter.FromReferenceAttribute };
    }

    /// <summary>
    /// Uses the same literal-or-source scheme as the plot weight, but for a plot colour; its public
    /// TryParse accepts the reference source.
    /// </summary>
    public struct PlotColorAttribute : IEquatable<PlotColorAttribute>, IAttributeWithSource<System.Drawing.Color>, INameCapable
    {
        public string TypeName => "Plot color";
        public Color Value { get; set; }
        public UniversalSourceParameter RawSource { get; set; }
        /// <summary>
        /// RawSource is converted to Rhino's plot-colour source enum.
        /// </summary>
        public ObjectPlotColorSource Source => this.RawSource.ToRhino<ObjectPlotColorSource>();
        public bool ShouldUseSource => this.RawSource != UniversalSourceParameter.Undefined;
        public override bool Equals(object obj) => obj is PlotColorAttribute att && this.Equals(att);
        /// <summary>
        /// Colours are compared only for Undefined; all instances of the same source are equal.
        /// </summary>
        public bool Equals(PlotColorAttribute other)
        {
            // Colours are only compared when both sides are literals; a literal and a source-based
            // value never match.
            if (this.RawSource != other.RawSource) { return false; }
            if (this.RawSource == UniversalSourceParameter.Undefined) { return this.Value.Equals(other.Value); }
            return true;
        }
        public override int GetHashCode()
        {
            // Literals hash their colour; source-based values hash only the source, which keeps
            // the hash consistent with Equals.
            if (this.RawSource == UniversalSourceParameter.Undefined) { return this.Value.GetHashCode(); }
            return this.Source.GetHashCode() + 1;
        }
        private static PlotColorAttribute GetSpecialValue(UniversalSourceParameter source)
        {
            switch (source)
            {
                case UniversalSourceParameter.FromParent: return PlotColorAttribute.ByParent;
                case UniversalSourceParameter.FromLayer: return PlotColorAttribute.ByLayer;
                case UniversalSourceParameter.FromReferenceAttribute: return PlotColorAttribute.ByRef;
                default: return default(PlotColorAttribute);
            }
        }

        /// <summary>
        /// Same three outcomes as the plot-weight parser: a literal colour, a copy of a shared
        /// source instance, or failure with a default output.
        /// </summary>
        private static bool TryParse(IGH_Goo data, out PlotColorAttribute obj, bool allowReferenceValue)
        {
            if (!GhExtensions.ProcessSourceLikeInput<PlotColorAttribute, System.Drawing.Color>
                (data, out var carrier, out var value, out var src, allowReferenceValue))
            {
                obj = default(PlotColorAttribute);
                return false;
            }
            if (src == UniversalSourceParameter.Undefined)
            {
                // A fresh default receives the parsed colour, so nothing else from the carrier
                // survives.
                carrier = default(PlotColorAttribute);
                carrier.Value = value;
                obj = carrier;
                return true;
            }
            if (src == UniversalSourceParameter.FromReferenceAttribute && !allowReferenceValue)
            {
                obj = default(PlotColorAttribute);
                return false;
            }
            obj = PlotColorAttribute.GetSpecialValue(src);
            return true;
        }
        /// <summary>
        /// Passes true, so the reference source parses to ByRef instead of failing.
        /// </summary>
        public static bool TryParse(IGH_Goo data, out PlotColorAttribute obj) => PlotColorAttribute.TryParse(data, out obj, true);
        public override string ToString()
        {
            if (this.RawSource == UniversalSourceParameter.Undefined)
            {
                // Literal colours print through ToRhinoStyleString rather than Color's own
                // ToString.
                return this.TypeName + ": " + this.Value.ToRhinoStyleString();
            }
            if (this.RawSource == UniversalSourceParameter.FromReferenceAttribute)
            {
                // The reference source reads ByDisplay here, while ObjectColorAttribute labels the
                // same source ByMaterial.
                return this.TypeName + ": ByDisplay";
            }
            return this.TypeName + ": " + this.RawSource.ToFriendlyString();
        }
        /// <summary>
        /// Shared source-only instances handed out by GetSpecialValue.
        /// </summary>
        public static readonly PlotColorAttribute ByLayer = new PlotColorAttribute() { RawSource = UniversalSourceParameter.FromLayer };
        public static readonly PlotColorAttribute ByParent = new PlotColorAttribute() { RawSource = UniversalSourceParameter.FromParent };
        public static readonly PlotColorAttribute ByRef = new PlotColorAttribute() { RawSource = UniversalSourceParameter.FromReferenceAttribute };
    }

    /// <summary>
    /// Object display colour with the same literal-or-source scheme; RawSource converts to Rhino's
    /// object colour source enum.
    /// </summary>
    public struct ObjectColorAttribute : IEquatable<ObjectColorAttribute>, IAttributeWithSource<System.Drawing.Color>, INameCapable
    {
        public string TypeName => "Color";
        public Color Value { get; set; }
        public UniversalSourceParameter RawSource { get; set; }
        public ObjectColorSource Source => this.RawSource.ToRhino<ObjectColorSource>();
        public bool ShouldUseSource => this.RawSource != UniversalSourceParameter.Undefined;


        public override bool Equals(object obj) => obj is ObjectColorAttribute att && this.Equals(att);
        /// <summary>
        /// Colours are compared only for Undefined; any two instances of the same other source are
        /// equal.
        /// </summary>
        public bool Equals(ObjectColorAttribute other)
        {
            if (this.RawSource != other.RawSource) { return false; }
            if (this.RawSource == UniversalSourceParameter.Undefined) { return this.Value.Equals(other.Value); }
            return true;
        }
        public override int GetHashCode()
        {
            // Literals hash the colour and other sources hash only the source, matching Equals,
            // which ignores Value outside Undefined.
            if (this.RawSource == UniversalSourceParameter.Undefined) { return this.Value.GetHashCode(); }
            return this.Source.GetHashCode() + 1;
        }
        public override string ToString()
        {
            if (this.RawSource == UniversalSourceParameter.Undefined)
            {
                return this.TypeName + ": " + this.Value.ToRhinoStyleString();
            }
            if (this.RawSource == UniversalSourceParameter.FromReferenceAttribute)
            {
                // For this type the reference source is labelled ByMaterial.
                return this.TypeName + ": ByMaterial";
            }
            return this.TypeName + ": " + this.RawSource.ToFriendlyString();
        }
        private static ObjectColorAttribute GetSpecialValue(UniversalSourceParameter source)
        {
            switch (source)
            {
                case UniversalSourceParameter.FromParent: return ObjectColorAttribute.ByParent;
                case UniversalSourceParameter.FromLayer: return ObjectColorAttribute.ByLayer;
                case UniversalSourceParameter.FromReferenceAttribute: return ObjectColorAttribute.ByRef;
                default: return default(ObjectColorAttribute);
            }
        }
        /// <summary>
        /// Parses goo into a literal colour, a copy of a shared source instance, or failure,
        /// exactly as in the two structs above.
        /// </summary>
        private static bool TryParse(IGH_Goo data, out ObjectColorAttribute obj, bool allowReferenceValue)
        {
            if (!GhExtensions.ProcessSourceLikeInput<ObjectColorAttribute, System.Drawing.Color>
                (data, out var carrier, out var value, out var src, allowReferenceValue))
            {
                obj = default(ObjectColorAttribute);
                return false;
            }
            if (src == UniversalSourceParameter.Undefined)
            {
                carrier = default(ObjectColorAttribute);
                carrier.Value = value;
                obj = carrier;
                return true;
            }
            // The reference source is rejected here whenever it is not allowed, regardless of the
            // helper's result.
            if (src == UniversalSourceParameter.FromReferenceAttribute && !allowReferenceValue)
            {
                obj = default(ObjectColorAttribute);
                return false;
            }
            obj = ObjectColorAttribute.GetSpecialValue(src);
            return true;
        }
        /// <summary>
        /// Passes true, so ByRef is accepted for object colour as well.
        /// </summary>
        public static bool TryParse(IGH_Goo data, out ObjectColorAttribute obj) => ObjectColorAttribute.TryParse(data, out obj, true);
        /// <summary>
        /// Shared source-only instances returned by GetSpecialValue.
        /// </summary>
        public static readonly ObjectColorAttribute ByLayer = new ObjectColorAttribute() { RawSource = UniversalSourceParameter.FromLayer };
        public static readonly ObjectColorAttribute ByParent = new ObjectColorAttribute() { RawSource = UniversalSourceParameter.FromParent };
        public static readonly ObjectColorAttribute ByRef = new ObjectColorAttribute() { RawSource = UniversalSourceParameter.FromReferenceAttribute };
    }
}
