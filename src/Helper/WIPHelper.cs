/*
 * Wraps Rhino members that may be missing from the running Rhino version. The static constructor
 * looks each one up once through reflection and caches it as a MethodInfo, PropertyInfo or typed
 * delegate. Wrappers that find their cached member null throw NotSupportedException. The two
 * availability flags let callers probe the bounding box and hatch base point features before
 * calling them. Document creation, import, export and disposal run through MethodInfo.Invoke,
 * while the bounding box and hatch base point use delegates bound directly to the found methods.
 */
using System;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Geometry;
using Pancake.Utility;
using Rhino.DocObjects;
using Rhino.Runtime;
using System.Collections.Generic;
using Rhino.FileIO;

namespace Pancake.Helper
{
    /// <summary>
    /// API whose signature is subjected to be changed in future version
    /// so they are put in this static class
    /// </summary>
    public static class WIPHelper
    {
        /// <summary>
        /// Each wrapper below treats a null cached member as unsupported instead of failing inside
        /// reflection.
        /// </summary>
        private static MethodInfo _createHeadless;
        private static MethodInfo _import;
        private static MethodInfo _export;
        private static MethodInfo _dispose;
        private static PropertyInfo _suppressAllInput;
        private static FuncGetTightBoundingBox _getTightBoundingBox;
        private static HatchBasePointGetter _getHatchBasePoint;
        private static HatchBasePointSetter _setHatchBasePoint;
        public static bool IsGetTightBoundingBoxFuncAvailable { get; private set; }
        public static bool IsHatchBasePointAvailable { get; private set; }
        /// <summary>
        /// Runs once, before any member of the class is first used, so all wrappers see the
        /// finished lookup.
        /// </summary>
        static WIPHelper()
        {
            LookUpReflectionMethod();
        }
#pragma warning disable CS0618 // Type or member is obsolete
        private static void LookUpReflectionMethod()
        {
            _createHeadless = ReflectionHelper.GetForeignMethod(typeof(RhinoDoc), "CreateHeadless", true, typeof(string));
            _import = ReflectionHelper.GetForeignMethod(typeof(RhinoDoc), "Import", true, typeof(string));
            _export = ReflectionHelper.GetForeignMethod(typeof(RhinoDoc), "Export", true, typeof(string));
            _dispose = ReflectionHelper.GetForeignMethod(typeof(RhinoDoc), "Dispose", true);
            _suppressAllInput = ReflectionHelper.GetPropertyInternal(typeof(FileWriteOptions), "SuppressAllInput", false);
            // Takes the first public static overload with exactly two parameters. CreateDelegate
            // then requires it to match FuncGetTightBoundingBox, including the out BoundingBox, or
            // it throws.
            var tightBoundingBoxMethod = typeof(RhinoObject).GetMethods(BindingFlags.Static | BindingFlags.Public).Where(method => method.Name == "GetTightBoundingBox" && method.GetParameters().Length == 2).FirstOrDefault();
            IsGetTightBoundingBoxFuncAvailable = tightBoundingBoxMethod != null;
            if (tightBoundingBoxMethod != null)
            {
                _getTightBoundingBox = (FuncGetTightBoundingBox)tightBoundingBoxMethod.CreateDelegate(typeof(FuncGetTightBoundingBox));
            }

            // Both accessors are required, so a read-only BasePoint leaves
            // IsHatchBasePointAvailable false and both delegates null.
            var property = typeof(Hatch).GetProperty("BasePoint", BindingFlags.Public | BindingFlags.Instance);
            if (property != null)
            {
                var getterMethod = property.GetMethod;
                var setterMethod = property.SetMethod;
                if(getterMethod != null && setterMethod != null)
                {
                    IsHatchBasePointAvailable = true;
                    // The accessors become open-instance delegates, whose first parameter receives
                    // the Hatch the accessor runs on.
                    _getHatchBasePoint = (HatchBasePointGetter)getterMethod.CreateDelegate(typeof(HatchBasePointGetter));
                    _setHatchBasePoint = (HatchBasePointSetter)setterMethod.CreateDelegate(typeof(HatchBasePointSetter));
                }
            }
        }


        /// <summary>
        /// Calls the delegate bound in the static constructor, which is set only when
        /// IsGetTightBoundingBoxFuncAvailable is true.
        /// </summary>
        public static bool GetTightBoundingBox(IEnumerable<RhinoObject> objs, out BoundingBox bbox)
        {
            return _getTightBoundingBox(objs, out bbox);
        }

        public static RhinoDoc CreateHeadlessDoc(string template3dmPath = null)
        {
            if (_createHeadless == null)
            {
                throw new NotSupportedException(nameof(CreateHeadlessDoc));
            }
            // A null template path is passed through unchanged. The as cast turns a non-RhinoDoc
            // result into null instead of throwing.
            return _createHeadless.Invoke(null, new object[] { template3dmPath }) as RhinoDoc;
        }

        public static bool ImportToDoc(this RhinoDoc doc, string filePath)
        {
            if (_import == null)
            {
                throw new NotSupportedException(nameof(ImportToDoc));
            }
            // The doc is the instance target, and the boxed result is unboxed to bool.
            return (bool)_import.Invoke(doc, new object[] { filePath });
        }

        public static bool Export(this RhinoDoc doc, string filepath)
        {
            if (_export == null)
            {
                throw new NotSupportedException(nameof(Export));
            }
            return (bool)_export.Invoke(doc, new object[] { filepath });
        }

        public static void DisposeDoc(this RhinoDoc doc)
        {
            if (_dispose == null)
            {
                throw new NotSupportedException(nameof(DisposeDoc));
            }
            // Passes an empty argument array to match the parameterless Dispose found in the
            // lookup.
            _dispose.Invoke(doc, new object[] { });
        }

        public static RhinoDoc GetDocument(this ObjectAttributes attributes)
        {
            // Reads the non-public parent field declared on CommonObject. The document is returned
            // only when that parent is a RhinoObject; otherwise the result is null.
            var field = typeof(CommonObject).GetField("m__parent", BindingFlags.NonPublic | BindingFlags.Instance);
            return (field.GetValue(attributes) as RhinoObject)?.Document;
        }

        public static void SuppressAllInput(this FileWriteOptions options)
        {
            // On Rhino 6 this returns without touching the options, so a missing property never
            // throws there.
            if(RhinoApp.ExeVersion == 6)
            {
                return;
            }
            if (_suppressAllInput == null)
            {
                throw new NotSupportedException(nameof(SuppressAllInput));
            }
            _suppressAllInput.SetValue(options, true);
        }

        public static void SetBasepoint(this Hatch hatch, Point3d pt)
        {
            if (!IsHatchBasePointAvailable)
            {
                throw new NotSupportedException(nameof(SetBasepoint));
            }

            _setHatchBasePoint(hatch, pt);
        }

        public static Point3d GetBasepoint(this Hatch hatch)
        {
            if (!IsHatchBasePointAvailable)
            {
                throw new NotSupportedException(nameof(GetBasepoint));
            }

            return _getHatchBasePoint(hatch);
        }

        /// <summary>
        /// The delegate signatures must match the reflected members exactly, or CreateDelegate
        /// fails during the static constructor.
        /// </summary>
        private delegate bool FuncGetTightBoundingBox(IEnumerable<RhinoObject> rhinoObjects, out BoundingBox boundingBox);

        /// <summary>
        /// Open-instance signature: the hatch argument is the object whose BasePoint is read or
        /// written.
        /// </summary>
        private delegate Point3d HatchBasePointGetter(Hatch hatch);
        private delegate void HatchBasePointSetter(Hatch hatch, Point3d pt);

#pragma warning restore CS0618 // Type or member is obsolete

    }
}
