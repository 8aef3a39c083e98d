/*
 * Maps the method a hang occurred in, given by method name and declaring type name, to a hint,
 * checking in order: "Mesh" in either name, the native-call class of RhinoCommon, this assembly,
 * an assembly that references it, then RhinoCommon and Grasshopper by assembly name. The declaring
 * assembly is found by the simple type name alone, so the first assembly holding any type of that
 * name decides.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Pancake.Helper
{
    /// <summary>
    /// Hint for the method the interface thread hung in, by the assembly that declares it.
    /// </summary>
    internal static class HangInfo
    {
        /// <summary>
        /// Null when nothing is known about the method.
        /// </summary>
        public static string QueryHangInfo(string methodName, string declaringTypeName)
        {
            // A case-insensitive substring test on the two names joined, so a method "Compute" on
            // a type "MeshBuilder" matches.
            if ((methodName + declaringTypeName).IndexOf("Mesh", StringComparison.OrdinalIgnoreCase) >= 0)
                return Strings.HangInfo_QueryHangInfo_Rhino_hangs_when_creating_mesh_of_GH_geometry__Check_if_your_geometry_is_too_far_away_from_origin_point_;
            if (string.IsNullOrEmpty(declaringTypeName)) return null;
            // RhinoCommon reaches the Rhino core through this class.
            if (declaringTypeName == "UnsafeNativeMethods")
                return Strings.HangInfo_QueryHangInfo_The_problem_is_related_to_Rhino_internal_implementation__Visit_https___discourse_mcneel_com;

            var own = typeof(HangInfo).Assembly;
            var asm = FindDeclaringAssembly(declaringTypeName, own);
            if (asm == null) return null;
            if (asm == own)
                return Strings.HangInfo_QueryHangInfo_Contact_us__The_problem_is_related_to_the_Pancake_core_;
            // An assembly referencing this one by simple name counts as an extension.
            if (asm.GetReferencedAssemblies().Any(n => n.Name == own.GetName().Name))
                return Strings.HangInfo_QueryHangInfo_Contact_us__The_problem_is_related_to_a_Pancake_extension_;

            switch (asm.GetName().Name)
            {
                case "RhinoCommon":
                    return Strings.HangInfo_QueryHangInfo_The_problem_is_related_to_RhinoCommon__the_interface_GH_used_to_communicate_with_Rhino__Visit_https___discourse_mcneel_com;
                case "Grasshopper":
                case "GH_IO":
                    return Strings.HangInfo_QueryHangInfo_The_problem_is_related_to_Grasshopper__Visit_https___discourse_mcneel_com;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The own assembly is searched first, then every loaded one.
        /// </summary>
        private static Assembly FindDeclaringAssembly(string typeName, Assembly own)
        {
            // This assembly is searched first, so a type name it shares with another assembly
            // resolves to it.
            foreach (var asm in new[] { own }.Concat(AppDomain.CurrentDomain.GetAssemblies()))
            {
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // Some types failed to load; those that did are still searched.
                    types = e.Types.Where(t => t != null).ToArray();
                }
                catch (Exception)
                {
                    continue;
                }

                // Compares only Name, without namespace.
                if (types.Any(t => t.Name == typeName)) return asm;
            }

            return null;
        }
    }
}
