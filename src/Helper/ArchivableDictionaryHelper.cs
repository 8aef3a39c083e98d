/*
 * Converts between Rhino's ArchivableDictionary and GhAssoc, in both directions. ReadToAssoc walks
 * the dictionary's entries: it recurses into nested dictionaries, wraps arrays as GhAtomList, and
 * copies every other value as it is. WriteTo goes the other way. It matches each named value
 * against a fixed set of types and calls the matching Set overload. A nested GhAssoc becomes a
 * fresh nested dictionary, and a GhAtomList goes through WriteList, which picks an array type from
 * the list's first element. A null or unsupported value throws, and entries already set before
 * that value stay in the target dictionary.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Pancake.GH.Params;
using Rhino.Collections;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Pancake.Helper
{
    internal static class ArchivableDictionaryHelper
    {
        public static GhAssoc ReadToAssoc(this ArchivableDictionary dict)
        {
            // The capacity is preset to dict.Count because each entry adds exactly one value.
            var nvs = new GhAssoc(dict.Count);

            foreach (var p in dict)
            {
                switch (p.Value)
                {
                    // Recursion keeps the nesting depth, so a dictionary inside a dictionary
                    // becomes a GhAssoc inside a GhAssoc.
                    case ArchivableDictionary subDict:
                        nvs.Add(p.Key, subDict.ReadToAssoc());
                        break;
                    // This case matches an array of any element type, such as a double[] written
                    // by WriteList, and the elements are not inspected here.
                    case Array array:
                        nvs.Add(p.Key, ReadToList(array));
                        break;
                    default:
                        nvs.Add(p.Key, p.Value);
                        break;
                }
            }

            return nvs;
        }
        private static GhAtomList ReadToList(Array arr)
        {
            return new GhAtomList(arr);
        }

        /// <summary>
        /// Writes each named value of data into dict and throws on the first value that is null or
        /// has no matching case.
        /// </summary>
        public static void WriteTo(this GhAssoc data, ArchivableDictionary dict)
        {
            foreach (var nameValuePair in data.GetNamedValues())
            {
                var name = nameValuePair.Key;
                if (nameValuePair.Value == null)
                {
                    throw new NotSupportedException("Null value is not supported in " + nameof(ArchivableDictionary) + ".");
                }
                // Struct cases match only the exact boxed type, so a float or long value matches
                // no case and reaches the throw below. GeometryBase comes first and catches every
                // geometry subclass.
                switch (nameValuePair.Value)
                {
                    case GeometryBase geometry:
                        dict.Set(name, geometry);
                        // Each case uses continue rather than break, because a break would leave
                        // the switch and fall into the unsupported-type throw.
                        continue;
                    case Interval interval:
                        dict.Set(name, interval);
                        continue;
                    case Line line:
                        dict.Set(name, line);
                        continue;
                    case MeshingParameters mp:
                        dict.Set(name, mp);
                        continue;
                    case Plane plane:
                        dict.Set(name, plane);
                        continue;
                    case Point3d pt3:
                        dict.Set(name, pt3);
                        continue;
                    case Transform trans:
                        dict.Set(name, trans);
                        continue;
                    case Vector3d v3:
                        dict.Set(name, v3);
                        continue;
                    case bool b:
                        dict.Set(name, b);
                        continue;
                    case double d:
                        dict.Set(name, d);
                        continue;
                    case Color col:
                        dict.Set(name, col);
                        continue;
                    case Guid guid:
                        dict.Set(name, guid);
                        continue;
                    case int i:
                        dict.Set(name, i);
                        continue;
                    case string text:
                        dict.Set(name, text);
                        continue;
                    case GhAssoc assoc:
                        // A nested GhAssoc is written recursively into a new dictionary, which is
                        // then stored under the entry's name.
                        var dictionary = new ArchivableDictionary();
                        WriteTo(assoc, dictionary);
                        dict.Set(name, dictionary);
                        continue;
                    case GhAtomList list:
                        WriteList(dict, name, list);
                        continue;
                }
                throw new InvalidOperationException(nameValuePair.Value.GetType().Name + " is not supported in " + nameof(ArchivableDictionary) + ".");
            }
        }

        /// <summary>
        /// The array type is chosen from the first element only, and ToArray&lt;T&gt; is then
        /// applied to the whole list. For example, a list starting with 1.0 goes to
        /// ToArray&lt;double&gt;, and if a later element makes that call throw InvalidCastException
        /// or NullReferenceException, the caller sees the heterogeneous-list error instead.
        /// </summary>
        private static void WriteList(ArchivableDictionary dict, string name, GhAtomList list)
        {
            var firstType = list.FirstElementType;
            try
            {
                if (firstType == typeof(bool))
                {
                    dict.Set(name, list.ToArray<bool>());
                    return;
                }
                if (firstType == typeof(double))
                {
                    dict.Set(name, list.ToArray<double>());
                    return;
                }
                if (firstType == typeof(Guid))
                {
                    dict.Set(name, list.ToArray<Guid>());
                    return;
                }
                if (firstType == typeof(int))
                {
                    dict.Set(name, list.ToArray<int>());
                    return;
                }
                if (firstType == typeof(string))
                {
                    dict.Set(name, list.ToArray<string>());
                    return;
                }
                // ReSharper disable once AssignNullToNotNullAttribute
                if (typeof(GeometryBase).IsAssignableFrom(firstType))
                {
                    // Lists whose first element derives from GeometryBase get a
                    // NotSupportedException, which is kept apart from the
                    // InvalidOperationException used for every other unmatched type.
                    throw new NotSupportedException("Geometry list is not currently supported.");
                }
                // A null first element type is reported by the name "Null".
                throw new InvalidOperationException((firstType?.Name ?? "Null") + " is not supported in " + nameof(ArchivableDictionary) + ".");
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is NullReferenceException)
            {
                // The exception filter lets the NotSupportedException and
                // InvalidOperationException thrown above pass unchanged, so only cast and null
                // failures are rewrapped with this message.
                throw new NotSupportedException("Heterogeneous list is not supported in " + nameof(ArchivableDictionary) + ".");
            }
        }
    }
}
