/*
 * Extension helpers for Rhino geometry and Grasshopper data. They detect and apply translations
 * and transforms to lists and arrays of curves, points and lines, make shallow clones, build group
 * bounding boxes, offer list utilities and string run splitting, and convert between Rhino's
 * numeric attribute sources and the universal source type. Value-type elements such as Point3d and
 * Line are changed through array slots, or are copied out and written back, while curves are
 * changed in place as reference objects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Pancake.Utility
{
    public static class Extensions
    {
        /// <summary>
        /// True when the transform only moves; isIdentity tells that it does not even move.
        /// </summary>
        public static bool IsTranslation(this ref Rhino.Geometry.Transform x, out bool isIdentity)
        {
            // Compared exactly with no tolerance: every entry outside the last column must match
            // the identity matrix, so a diagonal entry of 0.9999999 fails.
            var translation = x.M00 == 1 && x.M01 == 0 && x.M02 == 0
                              && x.M10 == 0 && x.M11 == 1 && x.M12 == 0
                              && x.M20 == 0 && x.M21 == 0 && x.M22 == 1
                              && x.M30 == 0 && x.M31 == 0 && x.M32 == 0 && x.M33 == 1;
            // The last column holds the move; e.g. M03=5, M13=0, M23=0 is a translation but not
            // the identity.
            isIdentity = translation && x.M03 == 0 && x.M13 == 0 && x.M23 == 0;
            return translation;
        }

        public static Vector3d ToTranslationVector(this ref Rhino.Geometry.Transform x)
        {
            // Reads that same last column; meaningful only when IsTranslation is true, since all
            // other entries are ignored.
            return new Vector3d(x.M03, x.M13, x.M23);
        }

        /// <summary>
        /// The existing transform applies first, then the additional one.
        /// </summary>
        public static Rhino.Geometry.Transform CombineTransform(this Rhino.Geometry.Transform xform, Rhino.Geometry.Transform additional)
        {
            return additional * xform;
        }

        public static List<Curve> CloneTransformed(this List<Curve> list, Rhino.Geometry.Transform xform)
        {
            // A null list gives null; each curve is duplicated before transforming, so the input
            // curves stay unchanged.
            if (list is null) return null;
            var result = new List<Curve>(list.Count);
            foreach (var crv in list)
            {
                var dup = crv.DuplicateCurve();
                dup.Transform(xform);
                result.Add(dup);
            }

            return result;
        }

        public static void TransformDispatched<T>(this List<T> list, Rhino.Geometry.Transform xform)
        {
            switch (list)
            {
                case null:
                    return;
                // This pattern only matches when T is Point3d; the list indexer returns a copy, so
                // each point is transformed and then written back.
                case List<Point3d> points:
                    for (var i = 0; i < points.Count; i++)
                    {
                        var pt = points[i];
                        pt.Transform(xform);
                        points[i] = pt;
                    }
                    return;
                case List<Line> lines:
                    for (var i = 0; i < lines.Count; i++)
                    {
                        var line = lines[i];
                        line.Transform(xform);
                        lines[i] = line;
                    }
                    return;
                default:
                    // Any other element type throws, even for an empty list of that type.
                    throw new NotSupportedException(typeof(T).Name + " cannot be transformed.");
            }
        }

        public static T[] NullIfEmpty<T>(this List<T> list)
        {
            // Null and empty both give null; otherwise a new array holding the same elements.
            return list is null || list.Count == 0 ? null : list.ToArray();
        }

        public static bool IsEmpty<T>(this List<T> list)
        {
            return list is null || list.Count == 0;
        }

        public static void EnsureExtraCapacity<T>(this List<T> list, int extra)
        {
            // E.g. Count 10, extra 5 and Capacity 12 raise Capacity to 15; a Capacity of 16 is
            // left as is, so this never shrinks the list.
            var needed = list.Count + extra;
            if (list.Capacity < needed)
                list.Capacity = needed;
        }

        /// <summary>
        /// The element with the largest key (the first of equals), or default when there is none.
        /// </summary>
        public static T MaxBy<T>(this IEnumerable<T> source, Func<T, int> keySelector)
        {
            var best = default(T);
            var bestKey = 0;
            // found lets the first element win whatever its key, even a negative one. Later
            // elements replace it only with a strictly larger key, so ties keep the earlier
            // element. An empty source returns default(T).
            var found = false;
            foreach (var item in source)
            {
                var key = keySelector(item);
                if (found && key <= bestKey) continue;
                best = item;
                bestKey = key;
                found = true;
            }

            return best;
        }

        /// <summary>
        /// Splits text into runs of characters that do or do not satisfy the predicate, e.g.
        /// "{1, 2}" gives "{", "1", ", ", "2", "}".
        /// </summary>
        public static IEnumerable<string> SplitWhile(this string text, Func<char, bool> predicate)
        {
            var start = 0;
            // The loop runs one past the end to flush the last run; an empty string yields
            // nothing. E.g. with char.IsDigit on "{1, 2}", i stops at 1, 2, 4, 5 and 6, giving the
            // five runs shown.
            for (var i = 1; i <= text.Length; i++)
            {
                if (i < text.Length && predicate(text[i]) == predicate(text[start])) continue;
                yield return text.Substring(start, i - start);
                start = i;
            }
        }

        /// <summary>
        /// The branch table of the structure itself (not a copy), or null when it cannot be reached.
        /// </summary>
        public static SortedList<GH_Path, List<T>> GetInternalData<T>(this GH_Structure<T> structure) where T : IGH_Goo
        {
            // Changes to the returned table change the structure directly; null when no accessor
            // is available for this T.
            return StructureAccessor<T>.Accessor?.Invoke(structure);
        }

        private static class StructureAccessor<T> where T : IGH_Goo
        {
            /// <summary>
            /// Built once per element type T, on first use of that closed generic class, and reused
            /// for every later call.
            /// </summary>
            public static readonly Func<GH_Structure<T>, SortedList<GH_Path, List<T>>> Accessor
                = ReflectionHelper.BuildStructureInternalAccessor<T>();
        }

        /// <summary>
        /// Rhino source numbers (0 layer, 1 object, 2 material/display, 3 parent) to the universal
        /// source.
        /// </summary>
        public static UniversalSourceParameter ToUniversal(this int rhinoSourceEnum)
        {
            // Source 1 (object) and any unknown number fall to Undefined; ToRhino turns Undefined
            // back into 1, so 1 round-trips.
            switch (rhinoSourceEnum)
            {
                case 0: return UniversalSourceParameter.FromLayer;
                case 2: return UniversalSourceParameter.FromReferenceAttribute;
                case 3: return UniversalSourceParameter.FromParent;
                default: return UniversalSourceParameter.Undefined;
            }
        }

        public static TEnum ToRhino<TEnum>(this UniversalSourceParameter source) where TEnum : struct, Enum
        {
            int value;
            switch (source)
            {
                case UniversalSourceParameter.FromLayer: value = 0; break;
                case UniversalSourceParameter.FromReferenceAttribute: value = 2; break;
                case UniversalSourceParameter.FromParent: value = 3; break;
                default: value = 1; break;
            }

            // Converts the number by value into the Rhino enum given as TEnum; e.g. FromParent
            // becomes the TEnum member with value 3.
            return (TEnum)Enum.ToObject(typeof(TEnum), value);
        }

        public static string ToFriendlyString(this UniversalSourceParameter source)
        {
            switch (source)
            {
                case UniversalSourceParameter.FromLayer: return "ByLayer";
                case UniversalSourceParameter.FromParent: return "ByParent";
                case UniversalSourceParameter.FromReferenceAttribute: return "ByReference";
                // Undefined and any other value read as ByValue, matching the 1 that ToRhino gives
                // them.
                default: return "ByValue";
            }
        }

        public static string ToRhinoStyleString(this Color color)
        {
            // Alpha is written only when the colour is not fully opaque: opaque red gives
            // "255,0,0", and half-transparent red gives "255,0,0,128".
            return color.A == 255
                ? $"{color.R},{color.G},{color.B}"
                : $"{color.R},{color.G},{color.B},{color.A}";
        }

        public static BoundingBox GetGroupBoundingBox(this Curve[] items)
        {
            // Starts empty, so an empty array returns an invalid box; null curves are skipped.
            // GetBoundingBox(false) asks for the fast, possibly loose box.
            var box = BoundingBox.Empty;
            foreach (var item in items)
                if (item != null)
                    box.Union(item.GetBoundingBox(false));
            return box;
        }

        public static BoundingBox GetGroupBoundingBox(this Point3d[] items)
        {
            var box = BoundingBox.Empty;
            foreach (var item in items)
                box.Union(item);
            return box;
        }

        public static BoundingBox GetGroupBoundingBox(this Line[] items)
        {
            var box = BoundingBox.Empty;
            foreach (var item in items)
            {
                // Both endpoints are added, which bounds the whole segment.
                box.Union(item.From);
                box.Union(item.To);
            }

            return box;
        }

        public static void Union(this ref BoundingBox box, BoundingBox? other)
        {
            // Because box is passed by ref, the caller's box grows; a null other leaves it
            // unchanged.
            if (other.HasValue)
                box.Union(other.Value);
        }

        public static Mesh CloneShallow(this Mesh mesh)
        {
            // Null gives null; the duplicate is shallow, so it may share underlying data with the
            // original.
            return mesh?.DuplicateShallow() as Mesh;
        }

        public static Curve[] CloneShallow(this Curve[] curves)
        {
            if (curves is null) return null;
            var result = new Curve[curves.Length];
            for (var i = 0; i < curves.Length; i++)
                result[i] = curves[i]?.DuplicateShallow() as Curve;
            return result;
        }

        public static T[] CloneValueArray<T>(this T[] items) where T : struct
        {
            // Copies the struct values, so changing the clone does not affect the source; null
            // gives null.
            return (T[])items?.Clone();
        }

        public static void Translate(this Curve[] items, Vector3d v)
        {
            if (items is null) return;
            // Curves are moved in place, and null entries are skipped.
            foreach (var item in items)
                item?.Translate(v);
        }

        public static void Translate(this Point3d[] items, Vector3d v)
        {
            if (items is null) return;
            for (var i = 0; i < items.Length; i++)
                items[i] += v;
        }

        public static void Translate(this Line[] items, Vector3d v)
        {
            if (items is null) return;
            // Each line is rebuilt from its moved endpoints and stored back in the same slot.
            for (var i = 0; i < items.Length; i++)
                items[i] = new Line(items[i].From + v, items[i].To + v);
        }

        public static void Transform(this Curve[] items, Rhino.Geometry.Transform xform)
        {
            if (items is null) return;
            foreach (var item in items)
                item?.Transform(xform);
        }

        public static void Transform(this Point3d[] items, Rhino.Geometry.Transform xform)
        {
            if (items is null) return;
            // Array elements are variables, so Transform on items[i] changes the stored point
            // itself, unlike the list case, which copies out and back.
            for (var i = 0; i < items.Length; i++)
                items[i].Transform(xform);
        }

        public static void Transform(this Line[] items, Rhino.Geometry.Transform xform)
        {
            if (items is null) return;
            for (var i = 0; i < items.Length; i++)
                items[i].Transform(xform);
        }
    }
}
