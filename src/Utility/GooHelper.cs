/*
 * Converts values to and from Grasshopper's GH_IO chunks and .NET SerializationInfo. Each value is
 * stored as a type tag under DataType plus a payload under Data; goo goes into a nested chunk and
 * other serializable objects become BinaryFormatter bytes. Reading dispatches on the tag and
 * rebuilds goo by looking its type up by full name, through Grasshopper's own lookup or a local
 * fallback. Binary data is decoded only into RhinoCommon geometry types. The remaining helpers
 * unwrap, duplicate and cast values held in goo or GH_ObjectWrapper, parse text into points,
 * intervals and colours, hand out QuickCast ids, and find Rhino objects and guids from parameter
 * data.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Pancake.Dataset;
using Pancake.Interfaces;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using SD = System.Drawing;

namespace Pancake.Utility
{
    /// <summary>
    /// GooHelper primarily deals with serialization and deserialization of
    /// all types in the system.
    /// </summary>
    [SuppressMessage("ReSharper", "InvertIf", Justification = "Not too bothered about readability")]
    [SuppressMessage("Style", "IDE0019:Use pattern matching", Justification = "Are you kidding me?")]
    [SuppressMessage("ReSharper", "VariableHidesOuterVariable", Justification = "Meh")]
    internal static class GooHelper
    {
        /// <summary>
        /// Process-wide switch held in an AtomicBool. When true, WriteObject stores values it
        /// cannot write natively as their ToString text instead of first trying GH_Convert.ToGoo.
        /// </summary>
        private static AtomicBool _compatibleBehavior = new AtomicBool(false);

        internal static bool CompatibleBehavior
        {
            get => _compatibleBehavior.Value;
            set => _compatibleBehavior.Value = value;
        }

        #region "Data IO (New)"
        /// <summary>
        /// Type tags stored under IoLabelDataType. ReadObject switches on these exact strings, so a
        /// tag it does not know reads back as null.
        /// </summary>
        private const string IoTypeNull = "null";
        private const string IoTypeBool = "bool";
        private const string IoTypeInt = "int";
        private const string IoTypeDouble = "double";
        private const string IoTypeString = "string";
        private const string IoTypeGuid = "guid";
        private const string IoTypeDate = "date";
        private const string IoTypeColor = "color";
        private const string IoTypeGoo = "goo";
        private const string IoTypeSerializable = "serializable";

        /// <summary>
        /// Key names. The SerializationInfo overloads append a tag to each of them so that several
        /// values can share one container.
        /// </summary>
        private const string IoLabelDetailedType = "TypeName";
        private const string IoLabelDataType = "DataType";
        private const string IoLabelData = "Data";
        private const string IoLabelGooContainer = "GooData";

        /// <summary>
        /// Always writes the DataType tag. Primitives, guids, dates and colours go straight under
        /// Data, while every other value takes the default branch.
        /// </summary>
        public static void WriteObject(GH_IWriter writer, object data)
        {
            if (data == null)
            {
                writer.SetString(IoLabelDataType, IoTypeNull);
                return;
            }

            // Each boxed primitive matches exactly one case, so 3 is stored as int and 3.0 as
            // double, and each reads back as that same type.
            switch (data)
            {
                case int i32:
                    writer.SetString(IoLabelDataType, IoTypeInt);
                    writer.SetInt32(IoLabelData, i32);
                    break;
                case bool i1:
                    writer.SetString(IoLabelDataType, IoTypeBool);
                    writer.SetBoolean(IoLabelData, i1);
                    break;
                case double f64:
                    writer.SetString(IoLabelDataType, IoTypeDouble);
                    writer.SetDouble(IoLabelData, f64);
                    break;
                case string text:
                    writer.SetString(IoLabelDataType, IoTypeString);
                    writer.SetString(IoLabelData, text);
                    break;
                case Guid guid:
                    writer.SetString(IoLabelDataType, IoTypeGuid);
                    writer.SetGuid(IoLabelData, guid);
                    break;
                case DateTime dateTime:
                    writer.SetString(IoLabelDataType, IoTypeDate);
                    writer.SetDate(IoLabelData, dateTime);
                    break;
                case SD.Color color:
                    writer.SetString(IoLabelDataType, IoTypeColor);
                    writer.SetDrawingColor(IoLabelData, color);
                    break;
                default:
                    // Goo keeps its full type name next to the tag so that ReadGoo can recreate an
                    // instance before letting it read its own chunk.
                    if (data is IGH_Goo goo)
                    {
                        writer.SetString(IoLabelDetailedType, data.GetType().FullName);
                        writer.SetString(IoLabelDataType, IoTypeGoo);

                        var container = writer.CreateChunk(IoLabelGooContainer);
                        goo.Write(container);
                        break;
                    }

                    // Binary serialization is tried only for ISerializable values. If
                    // SerializeObject returns null, nothing is written here and the value falls
                    // through to the text or goo conversion below.
                    if (data is ISerializable)
                    {
                        var serialized = SerializeObject(data);
                        if (serialized != null)
                        {
                            writer.SetString(IoLabelDetailedType, data.GetType().FullName);
                            writer.SetString(IoLabelDataType, IoTypeSerializable);
                            writer.SetByteArray(IoLabelData, serialized);
                            break;
                        }
                    }

                    // The recursive call passes a string, which the string case handles, so this
                    // branch does not recurse further.
                    if (CompatibleBehavior)
                    {
                        WriteObject(writer, data.ToString());
                        break;
                    }

                    // A GH_ObjectWrapper result means no specific goo fits. Any other result goes
                    // through the recursive call: null becomes the null tag, and real goo lands in
                    // the goo branch.
                    var result = GH_Convert.ToGoo(data);
                    if (result is GH_ObjectWrapper)
                    {
                        // cannot serialize (not serializable and not convertible)
                        WriteObject(writer, data.ToString());
                    }
                    else
                    {
                        WriteObject(writer, result);
                    }

                    break;
            }
        }

        /// <summary>
        /// Reads the tag and branches. An unrecognised tag yields null rather than an exception,
        /// and goo needs both the TypeName string and the GooData chunk that WriteObject wrote.
        /// </summary>
        public static object ReadObject(GH_IReader reader)
        {
            return reader.GetString(IoLabelDataType) switch
            {
                IoTypeNull => null,
                IoTypeBool => reader.GetBoolean(IoLabelData),
                IoTypeInt => reader.GetInt32(IoLabelData),
                IoTypeDouble => reader.GetDouble(IoLabelData),
                IoTypeString => reader.GetString(IoLabelData),
                IoTypeGuid => reader.GetGuid(IoLabelData),
                IoTypeDate => reader.GetDate(IoLabelData),
                IoTypeColor => reader.GetDrawingColor(IoLabelData),
                IoTypeGoo => ReadGoo(reader.GetString(IoLabelDetailedType), reader.FindChunk(IoLabelGooContainer)),
                IoTypeSerializable => DeserializeObject(reader.GetByteArray(IoLabelData)),
                _ => null
            };
        }
        #endregion

        #region "Data IO (Old)"
        /// <summary>
        /// Same scheme over SerializationInfo, with tag appended to every key. Tag "A" stores under
        /// "DataTypeA" and "DataA", so several values fit in one container. Only int, bool, double
        /// and string have native cases here.
        /// </summary>
        public static void WriteObject(System.Runtime.Serialization.SerializationInfo writer, string tag, object data)
        {
            if (data == null)
            {
                writer.AddValue(IoLabelDataType + tag, IoTypeNull);
                return;
            }

            switch (data)
            {
                case int i32:
                    writer.AddValue(IoLabelDataType + tag, IoTypeInt);
                    writer.AddValue(IoLabelData + tag, i32);
                    break;
                case bool i1:
                    writer.AddValue(IoLabelDataType + tag, IoTypeBool);
                    writer.AddValue(IoLabelData + tag, i1);
                    break;
                case double f64:
                    writer.AddValue(IoLabelDataType + tag, IoTypeDouble);
                    writer.AddValue(IoLabelData + tag, f64);
                    break;
                case string text:
                    writer.AddValue(IoLabelDataType + tag, IoTypeString);
                    writer.AddValue(IoLabelData + tag, text);
                    break;
                default:
                    // Unlike the GH_IWriter path, the SerializeObject result is stored even when
                    // it is null. ReadObject then hands null to DeserializeObject, which returns
                    // null.
                    if (data is ISerializable)
                    {
                        writer.AddValue(IoLabelDetailedType + tag, data.GetType().FullName);
                        writer.AddValue(IoLabelDataType + tag, IoTypeSerializable);
                        writer.AddValue(IoLabelData + tag, SerializeObject(data));
                    }
                    else
                    {
                        // A value that is not ISerializable is kept only as its ToString text and
                        // reads back as a string.
                        WriteObject(writer, tag, data.ToString());
                    }

                    break;
            }
        }

        /// <summary>
        /// Keys mirror the writer. The byte array is fetched through GetValue with an explicit type
        /// because SerializationInfo has no typed getter for byte arrays.
        /// </summary>
        public static object ReadObject(System.Runtime.Serialization.SerializationInfo reader, string tag)
        {
            return reader.GetString(IoLabelDataType + tag) switch
            {
                IoTypeNull => null,
                IoTypeBool => reader.GetBoolean(IoLabelData + tag),
                IoTypeInt => reader.GetInt32(IoLabelData + tag),
                IoTypeDouble => reader.GetDouble(IoLabelData + tag),
                IoTypeString => reader.GetString(IoLabelData + tag),
                IoTypeSerializable => DeserializeObject((byte[]) reader.GetValue(IoLabelData + tag, typeof(byte[]))),
                _ => null
            };
        }
        #endregion

        /// <summary>
        /// Searches this plug-in's assembly first, then the assembly that holds GH_Arc, and returns
        /// null if neither has a type of that full name.
        /// </summary>
        private static Type FindGooTypeFallback(string typeFullName)
        {
            Type type = typeof(GooHelper).Assembly.GetType(typeFullName);
            if (type != null)
                return type;
            type = typeof(GH_Arc).Assembly.GetType(typeFullName);
            return type;
        }

        /// <summary>
        /// Holds the method chosen by MethodFindGooType after its first use.
        /// </summary>
        private static MethodInfo _methodFindGooType = null;

        private static MethodInfo MethodFindGooType
        {
            get
            {
                if (_methodFindGooType != null)
                {
                    return _methodFindGooType;
                }

                // Grasshopper's FindGooType is looked up by name as a non-public static method. If
                // it is not found, the local fallback, which takes the same single string
                // argument, is used instead.
                var method = typeof(GH_Structure<IGH_Goo>).GetMethod("FindGooType", BindingFlags.NonPublic | BindingFlags.Static);
                if (method == null)
                {
                    method = typeof(GooHelper).GetMethod(nameof(FindGooTypeFallback), BindingFlags.NonPublic | BindingFlags.Static);
                }

                return _methodFindGooType = method;
            }
        }

        private static Type LookUpType(string typeName)
        {
            // Invokes whichever method was chosen, passing the full type name. A result that is
            // not a Type becomes null through the as cast.
            return MethodFindGooType.Invoke(null, new object[] { typeName }) as Type;
        }

        /// <summary>
        /// Returns null when the type is not found or does not implement IGH_Goo. Otherwise
        /// Activator.CreateInstance needs a public parameterless constructor, and the new goo then
        /// fills itself from the chunk.
        /// </summary>
        private static object ReadGoo(string typeName, GH_IReader reader)
        {
            var goo_type = LookUpType(typeName);
            if (goo_type == null)
            {
                // If type cannot be found, return null instead of crashing GH.
                return null;
            }

            var goo = Activator.CreateInstance(goo_type) as IGH_Goo;
            if (goo == null) return null;

            goo.Read(reader);
            return goo;
        }

        #region "Serialization"
        /// <summary>
        /// Any BinaryFormatter failure, such as an object in the graph that is not marked
        /// serializable, is caught and reported as null. WriteObject treats that null as not
        /// serializable.
        /// </summary>
        public static byte[] SerializeObject(object obj)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    var bf = new BinaryFormatter();
                    bf.Serialize(ms, obj);
                    return ms.ToArray();
                }
            }
            catch (Exception)
            {
                return null;
            }            
        }

        /// <summary>
        /// Returns null for null or empty input, in untrusted mode, and for any failure, including
        /// a type the binder refuses, so callers cannot tell these cases apart.
        /// </summary>
        public static object DeserializeObject(byte[] byteArray)
        {
            if (byteArray == null || byteArray.Length == 0)
                return null;

            // See https://stackoverflow.com/questions/28296092/binary-serialization-in-net-why-it-is-insecure
            // In order to reduce the number of circumstances in which this ever arises, we will simply disable ever 
            // deserializing anything.
            if (Config.IsInUntrustedMode)
            {
                return null;
            }

            try
            {
                using (var ms = new MemoryStream(byteArray, false))
                {
                    ms.Seek(0, SeekOrigin.Begin);
                    // The binder resolves every type in the stream. A refusal throws
                    // SerializationException, which the catch below turns into null.
                    var bf = new BinaryFormatter { Binder = new OwnTypesBinder() };
                    return bf.Deserialize(ms);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Admits only what SerializeObject writes for the plug-in: host geometry (the Rhino.Geometry
        /// types of RhinoCommon), the one serializable kind a GhAssoc takes from a user dictionary.
        /// Any other type in the data is refused, so the value reads as null.
        /// </summary>
        private sealed class OwnTypesBinder : SerializationBinder
        {
            /// <summary>
            /// The assembly name from the stream is ignored and the type name is resolved only in
            /// the RhinoCommon assembly. The namespace must equal Rhino.Geometry exactly, so types
            /// in a nested namespace such as Rhino.Geometry.Collections are refused as well.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = typeof(GeometryBase).Assembly.GetType(typeName);
                if (type == null || type.Namespace != typeof(GeometryBase).Namespace)
                    throw new SerializationException("Type not admitted: " + typeName);
                return type;
            }
        }
        #endregion

        #region "Conversion"
        /// <summary>
        /// Goo is checked before ICloneable, so goo that is both is copied through Duplicate. Any
        /// other object is returned as the same reference, not a copy.
        /// </summary>
        public static object DuplicateIfPossible(object obj)
        {
            switch (obj)
            {
                case null:
                    return null;
                case IGH_Goo goo:
                    return goo.Duplicate();
                case ICloneable clonable:
                    return clonable.Clone();
                default:
                    return obj;
            }
        }

        /// <summary>
        /// IKeepGooWrapped is tested before IGH_Goo so that types implementing it keep their
        /// wrapper. For other goo, a null ScriptVariable falls back to the goo itself.
        /// </summary>
        public static object UnwrapIfPossible(object obj)
        {
            switch (obj)
            {
                case null:
                    return null;
                case IKeepGooWrapped _:
                    return obj;
                case IGH_Goo goo:
                    return goo.ScriptVariable() ?? obj;
                default:
                    return obj;
            }
        }

        /// <summary>
        /// Unwraps only these four basic goo kinds, reading Value without calling ScriptVariable.
        /// Other goo, such as GH_Point, is returned unchanged.
        /// </summary>
        public static object UnwrapLight(object obj)
        {
            switch (obj)
            {
                case null:
                    return null;
                case GH_String s:
                    return s.Value;
                case GH_Integer i:
                    return i.Value;
                case GH_Number n:
                    return n.Value;
                case GH_Boolean b:
                    return b.Value;
                default:
                    return obj;
            }
        }
        #endregion

        #region "Casting"
        /// <summary>
        /// Compares full type names exactly, so a subclass does not match. A GH_ObjectWrapper is
        /// looked through recursively via ScriptVariable, so nested wrappers are peeled until
        /// something else is reached.
        /// </summary>
        internal static bool IsTypeOrWrapper(object obj, string typeFullName)
        {
            switch (obj)
            {
                case null:
                    return false;
                default:
                    {
                        if (obj.GetType()?.FullName == typeFullName)
                        {
                            return true;
                        }

                        if (obj is GH_ObjectWrapper w && IsTypeOrWrapper(w.ScriptVariable(), typeFullName))
                        {
                            return true;
                        }

                        return false;
                    }
            }
        }

        /// <summary>
        /// Generic form of the check above: it uses exact type equality and unwraps
        /// GH_ObjectWrapper through Value rather than ScriptVariable.
        /// </summary>
        internal static bool IsTypeOrWrapper<T>(object obj)
        {
            switch (obj)
            {
                case null:
                    return false;
                default:
                    {
                        if (obj.GetType() == typeof(T))
                        {
                            return true;
                        }

                        if (obj is GH_ObjectWrapper w && IsTypeOrWrapper<T>(w.Value))
                        {
                            return true;
                        }

                        return false;
                    }
            }
        }
        #endregion

        #region "QuickCast"
        /// <summary>
        /// Counter behind GetAvailableQuickCastId. The first call returns 255, the next 256, and
        /// each later call returns one more.
        /// </summary>
        private static int _nextQuickCastId = StartQuickCastId;
        private const int StartQuickCastId = 255;

        /// <summary>
        /// Returns an available QuickCast ID.
        /// </summary>
        internal static int GetAvailableQuickCastId()
        {
            return _nextQuickCastId++;
        }
        #endregion

        #region "Parse data into goo"
        /// <summary>
        /// The token checks expect "{1, 2}" to split into five tokens, giving a point with z = 0,
        /// and "{1, 2, 3}" into seven. Any other count or layout returns false, and null input or a
        /// bad number throws inside the try and is also reported as false.
        /// </summary>
        internal static bool TryParsePoint(string strData, out GH_Point point)
        {
            try
            {
                string[] tokens = strData.SplitWhile(StringUtility.IsNumericAndNegative).Select(s => s.Trim()).ToArray();
                if (tokens.Length == 5)
                {
                    // format {x, y}
                    if (tokens[0] == "{" && tokens[4] == "}" && tokens[2] == ",")
                    {
                        point = new GH_Point(new Point3d(Convert.ToDouble(tokens[1]), Convert.ToDouble(tokens[3]), 0));
                        return true;
                    }
                }
                else if (tokens.Length == 7)
                {
                    // format {x, y, z}
                    if (tokens[0] == "{" && tokens[6] == "}" && tokens[2] == "," && tokens[4] == ",")
                    {
                        point = new GH_Point(new Point3d(Convert.ToDouble(tokens[1]), Convert.ToDouble(tokens[3]), Convert.ToDouble(tokens[5])));
                        return true;
                    }
                }
            }
            catch
            {
                // ignored
            }

            point = null;
            return false;
        }

        /// <summary>
        /// Needs exactly three tokens with "To", "~" or "-&gt;" in the middle. For example "0 To 5"
        /// gives Interval(0, 5), and since bounds keep their order, "5 ~ 0" gives a decreasing
        /// interval.
        /// </summary>
        internal static bool TryParseInterval(string strData, out GH_Interval domain)
        {
            try
            {
                string[] tokens = strData.SplitWhile(StringUtility.IsNumericAndNegative).Select(s => s.Trim()).ToArray();
                if (tokens.Length == 3)
                {
                    // format a to b
                    if (tokens[1] == "To" || tokens[1] == "~" || tokens[1] == "->")
                    {
                        domain = new GH_Interval(new Interval(Convert.ToDouble(tokens[0]), Convert.ToDouble(tokens[2])));
                        return true;
                    }
                }
            }
            catch
            {
                // ignored
            }

            domain = null;
            return false;
        }

        /// <summary>
        /// Spaces are removed before splitting, so "u:{0 To 1} v:{2 To 3}" must come out as the
        /// nine tokens u:{, 0, To, 1, }v:{, 2, To, 3, }. The u interval is built from tokens 1 and
        /// 3 and the v interval from tokens 5 and 7.
        /// </summary>
        internal static bool TryParseInterval2D(string strData, out GH_Interval2D domain)
        {
            try
            {
                string[] tokens = strData.Replace(" ", "").SplitWhile(StringUtility.IsNumericAndNegative).ToArray();
                if (tokens.Length == 9)
                {
                    if (tokens[0] == "u:{" && tokens[2] == "To" && tokens[4] == "}v:{" && tokens[6] == "To" && tokens[8] == "}")
                    {
                        domain = new GH_Interval2D(new UVInterval(new Interval(Convert.ToDouble(tokens[1]), Convert.ToDouble(tokens[3])), new Interval(Convert.ToDouble(tokens[5]), Convert.ToDouble(tokens[7]))));
                        return true;
                    }
                }
            }
            catch
            {
                // ignored
            }

            domain = null;
            return false;
        }

        /// <summary>
        /// Accepts only a "#" followed by six or eight hex digits. A non-hex digit makes int.Parse
        /// throw, which the catch reports as false, as it does for null input.
        /// </summary>
        internal static bool TryParseColor(string strData, out GH_Colour color)
        {            
            try
            {
                if (strData.Length == 7 || strData.Length == 9)
                {
                    if (strData.StartsWith("#", StringComparison.Ordinal))
                    {
                        int r = int.Parse(strData.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                        int g = int.Parse(strData.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
                        int b = int.Parse(strData.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);

                        // Alpha stays 0 in the seven-character case, but that branch calls
                        // FromArgb without it, which gives an opaque colour.
                        int a = 0;
                        if (strData.Length == 9)
                        {
                            a = int.Parse(strData.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);
                        }

                        // For "#10203040", r is 0x10 = 16, so the first branch gives alpha 0x40
                        // with red 16, green 32 and blue 48. For "#C0203040", r is 192 and a is
                        // 64, so the second branch gives alpha 192 with red 32, green 48 and blue
                        // 64. When both end bytes exceed 100, the text is refused.
                        if (strData.Length == 9)
                        {
                            // Alpha is the end that is not small: #RRGGBBAA when the first byte is
                            // small, else #AARRGGBB when the last one is.
                            if (r <= 100)
                            {
                                color = new GH_Colour(SD.Color.FromArgb(a, r, g, b));
                            }
                            else if (a <= 100)
                            {
                                color = new GH_Colour(SD.Color.FromArgb(r, g, b, a));
                            }
                            else
                            {
                                color = null;
                                return false;
                            }
                        }
                        else
                        {
                            color = new GH_Colour(SD.Color.FromArgb(r, g, b));
                        }

                        return true;
                    }
                }
            }
            catch
            {
                // ignored
            }

            color = null;
            return false;
        }
        #endregion

        /// <summary>
        /// Uses is-patterns, so subclasses and implementers of T match, unlike IsTypeOrWrapper. A
        /// wrapper is tried through its Value, then any goo, wrappers included, through
        /// ScriptVariable.
        /// </summary>
        public static bool IsInstanceOrWrapper<T>(this object obj)
        {
            switch (obj)
            {
                case null:
                    return false;
                case T _:
                    return true;
                case GH_ObjectWrapper wrapper when wrapper.Value != null && wrapper.Value is T:
                    return true;
                case IGH_Goo goo when goo.ScriptVariable() is T:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Follows the same order as IsInstanceOrWrapper. For value types a failed match returns
        /// default, for example 0 for int, which a caller cannot tell apart from a stored 0.
        /// </summary>
        public static T GetInstance<T>(this object obj)
        {
            switch (obj)
            {
                case null:
                    return default(T);
                case T instance:
                    return instance;
                case GH_ObjectWrapper wrapper when wrapper.Value != null && wrapper.Value is T:
                    return (T)wrapper.Value;
                case IGH_Goo goo when goo.ScriptVariable() is T:
                    return (T)goo.ScriptVariable();
                default:
                    return default(T);
            }
        }

        /// <summary>
        /// Discards the success flag, so a failed cast also yields default(T).
        /// </summary>
        public static T GetOrCastToInstance<T>(this object obj)
        {
            TryGetOrCastToInstance(obj, out T val);
            return val;
        }

        /// <summary>
        /// Adds two goo routes to the GetInstance checks. A GH_Goo&lt;T&gt; returns its Value
        /// directly, even when that Value is null; any other goo tries ScriptVariable and then its
        /// own CastTo.
        /// </summary>
        public static bool TryGetOrCastToInstance<T>(this object obj, out T val)
        {
            switch (obj)
            {
                case null:
                    val = default(T);
                    return false;
                case T instance:
                    val = instance;
                    return true;
                case GH_ObjectWrapper wrapper when wrapper.Value != null && wrapper.Value is T:
                    val = (T)wrapper.Value;
                    return true;
                case IGH_Goo goo:
                    {
                        switch (goo)
                        {
                            // A GH_Number asked for double matches GH_Goo<double> here. Asked for
                            // int it falls through, and unless its ScriptVariable is an int, the
                            // result comes from the goo's CastTo.
                            case GH_Goo<T> gooT:
                                val = gooT.Value;
                                return true;
                            default:
                                {
                                    if (goo.ScriptVariable() is T)
                                    {
                                        val = (T)goo.ScriptVariable();
                                        return true;
                                    }

                                    if (goo.CastTo(out T t))
                                    {
                                        val = t;
                                        return true;
                                    }
                                    else
                                    {
                                        val = default(T);
                                        return false;
                                    }
                                }
                        }
                    }
                default:
                    val = default(T);
                    return false;
            }
        }

        /// <summary>
        /// Takes an object from a GH_Param and attempts to retrieve a rhino document object
        /// from it. If that cannot be done, null is returned.
        ///
        /// Setting 'ghAsRef' to true allows the method to return the RhinoObject referenced by a geometric goo.
        /// </summary>
        public static RhinoObject GetReferenceObject(RhinoDoc doc, object obj, bool ghAsRef = false)
        {
            // The RhinoObject route runs first and needs no document. A null doc stops only the id
            // and reference lookups below.
            RhinoObject instance = obj.GetInstance<RhinoObject>();
            if (instance != null) { return instance; }
            if (doc == null) return null;
            switch (obj)
            {
                case GH_Guid ghid:
                    return doc.Objects.Find(ghid.Value);
                // A bare Guid arrives boxed in obj and is looked up the same way as a GH_Guid.
                case Guid guid:
                    return doc.Objects.Find(guid);
                default:
                    {
                        // Geometric goo counts only when ghAsRef is true and the goo refers to a
                        // document object; its ReferenceID is then found like any other id.
                        if (ghAsRef && obj is IGH_GeometricGoo goo && goo.IsReferencedGeometry)
                        {
                            return doc.Objects.Find(goo.ReferenceID);
                        }

                        return null;
                    }
            }
        }

        /// <summary>
        /// Appends <paramref name="value"/> to the current persistent data
        /// of the given <paramref name="param"/>. This method should be used
        /// only during <see cref="IGH_VariableParameterComponent.VariableParameterMaintenance"/>
        /// and not after that.
        /// </summary>
        public static void AppendPersistentData(this Param_String param, string value)
        {
            // Any exception from the parameter's data is caught, so a failed append passes without
            // notice.
            try { param.PersistentData.Append(new GH_String(value)); } catch { }
        }

        /// <summary>
        /// Appends <paramref name="value"/> to the current persistent data
        /// of the <paramref name="inputIndex"/>-th input parameter of the given
        /// <paramref name="paramServer"/>. This method should be used
        /// only during <see cref="IGH_VariableParameterComponent.VariableParameterMaintenance"/>
        /// and not after that.
        /// </summary>
        public static void AppendPersistentData(this GH_ComponentParamServer paramServer, int inputIndex, string value)
        {
            // If the input is not a Param_String, the as cast gives null and the inner call fails
            // inside its own catch. An index out of range throws here and is caught, so both cases
            // quietly do nothing.
            try { (paramServer.Input[inputIndex] as Param_String).AppendPersistentData(value); } catch { }
        }

        /// <summary>
        /// Only GH_Guid and GH_String are read. A GH_String that does not parse, and any other
        /// object including a bare Guid, returns false with Guid.Empty.
        /// </summary>
        public static bool TryGetGuid(object source, out Guid guid)
        {
            switch (source)
            {
                case GH_Guid ghGuid:
                    guid = ghGuid.Value;
                    return true;
                case GH_String ghString:
                    return Guid.TryParse(ghString.Value, out guid);
                default:
                    guid = Guid.Empty;
                    return false;
            }
        }
    }
}
