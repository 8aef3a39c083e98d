/*
 * Declares attributes that tag Grasshopper component classes and setting properties with metadata.
 * SettingEntryAttribute records a description, whether the entry is optional, an optional
 * parameter type override and an ordering value. ComponentCategoryAttribute names a section and
 * sub-panel index. MinimalVersionAttribute compares the running Rhino version with a required one.
 */
using System;

using Rhino;

using Grasshopper.Kernel;

namespace Pancake.Attributes
{
    internal class BetaAttribute : Attribute { }
    internal class SupersededByBetaAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class SettingEntryAttribute : Attribute
    {
        public string Description { get; private set; }
        public bool Optional { get; private set; }
        public Type OverrideParameterType { get; private set; }
        public int Order { get; private set; }

        public SettingEntryAttribute(string description, bool optional = true, [System.Runtime.CompilerServices.CallerLineNumber]int order = 0)
        {
            Description = description;
            Optional = optional;
            OverrideParameterType = null;
            Order = order;
        }
        public SettingEntryAttribute(string description, bool optional, Type overrideParameter, [System.Runtime.CompilerServices.CallerLineNumber] int order = 0)
        {
            Description = description;
            Optional = optional;
            OverrideParameterType = overrideParameter;
            Order = order;
        }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentCategoryAttribute : Attribute
    {
        public string SectionName { get; private set; } = "";
        public int SubPanelIndex { get; private set; } = -1;

        public ComponentCategoryAttribute(string section, int subPanelIndex)
        {
            SectionName = section;
            SubPanelIndex = subPanelIndex;
        }
    }
    public class MinimalVersionAttribute : Attribute
    {
        private readonly int _rhinoVer;

        public MinimalVersionAttribute(int rhinoVersion)
        {
            _rhinoVer = rhinoVersion;
        }

        /// <summary>
        /// RhinoApp.ExeVersion is the major version number, so a requirement of 7 passes on Rhino 7
        /// or 8 and fails on 6.
        /// </summary>
        public bool SatisfyRequirement()
            => RhinoApp.ExeVersion >= _rhinoVer;
    }
    internal sealed class VisibleGeometricComponentAttribute : Attribute { }
}
