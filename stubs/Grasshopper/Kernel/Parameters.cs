// Stand-in for Grasshopper: the standard parameter types.
using System;
using System.Collections.Generic;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{
    public interface IGH_ExpressionParameter
    {
        string Expression { get; set; }
    }

    /// <summary>Plumbing shared by the standard persistent parameters (no prompting without a Rhino UI).</summary>
    public abstract class GH_StandardParam<T> : GH_PersistentParam<T>, IGH_ExpressionParameter where T : class, IGH_Goo
    {
        private string _expression = string.Empty;

        protected GH_StandardParam(string name, string nickname, string description)
            : base(name, nickname, description, "Params", "Primitive") { }

        public string Expression
        {
            get => _expression;
            set
            {
                _expression = value ?? string.Empty;
                OnObjectChanged(GH_ObjectEventType.DataMapping);
            }
        }

        protected override GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;
    }

    /// <summary>Shared plumbing of the geometry parameters, which keep their data as persistent geometry.</summary>
    public abstract class GH_StandardGeometryParam<T> : GH_PersistentGeometryParam<T> where T : class, IGH_GeometricGoo
    {
        protected GH_StandardGeometryParam(string name, string nickname, string description)
            : base(new GH_InstanceDescription(name, nickname, description, "Params", "Geometry")) { }

        /// <summary>
        /// Always returns cancel, so nothing is ever picked; Grasshopper's geometry parameters
        /// prompt for geometry in the Rhino viewport.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;
    }

    public class Param_String : GH_StandardParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments") { }
        public override Guid ComponentGuid => new Guid("3ede854e-c753-40eb-84cb-b48008f14fd4");
    }

    public class Param_Number : GH_StandardParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers") { }
        public override Guid ComponentGuid => new Guid("3e8ca6be-fda8-4aaf-b5c0-3c54c8bb7312");
    }

    public class Param_Integer : GH_StandardParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers") { }
        public override Guid ComponentGuid => new Guid("2e3ab970-8545-46bb-836c-1c11e5610bce");
    }

    public class Param_Boolean : GH_StandardParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values") { }
        public override Guid ComponentGuid => new Guid("cb95db89-6165-43b6-9c41-5702bc5bf137");
    }

    public class Param_FilePath : GH_StandardParam<GH_String>
    {
        public Param_FilePath() : base("File Path", "File", "Contains a collection of file paths") { }
        public override Guid ComponentGuid => new Guid("06953bda-1d37-4d58-9b38-4b3c74e54c8f");
        public static string AllFilesFilter => "All files (*.*)|*.*";
        public string FileFilter { get; set; } = AllFilesFilter;
    }

    public class Param_GenericObject : GH_StandardParam<IGH_Goo>
    {
        public Param_GenericObject() : base("Generic Data", "Data", "Contains a collection of generic data") { }
        public override Guid ComponentGuid => new Guid("8ec86459-bf01-4409-baee-174d0d2b13d0");
        public override string TypeName => "Generic Data";
        protected override IGH_Goo PreferredCast(object data) => GH_Convert.ToGoo(data);
    }

    public class Param_Geometry : GH_StandardGeometryParam<IGH_GeometricGoo>
    {
        public Param_Geometry() : base("Geometry", "Geo", "Contains a collection of generic geometry") { }
        public override Guid ComponentGuid => new Guid("ac2bc2cb-70fb-4dd5-9c78-7e1ea97fe278");
        public override string TypeName => "Geometry";
        protected override IGH_GeometricGoo PreferredCast(object data) => GH_Convert.ToGeometricGoo(data);
    }

    public class Param_Vector : GH_StandardParam<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec", "Contains a collection of three-dimensional vectors") { }
        public override Guid ComponentGuid => new Guid("16ef3e75-e315-4899-b531-d3166b42dac9");
    }

    public class Param_Curve : GH_StandardGeometryParam<GH_Curve>
    {
        public Param_Curve() : base("Curve", "Crv", "Contains a collection of generic curves") { }
        public override Guid ComponentGuid => new Guid("d5967b9f-e8ee-436b-a8ad-29fdcecf32d5");
    }

    public class Param_Surface : GH_StandardGeometryParam<GH_Surface>
    {
        public Param_Surface() : base("Surface", "Srf", "Contains a collection of generic surfaces") { }
        public override Guid ComponentGuid => new Guid("deaf8653-5528-4286-807c-3de8b8dad781");
    }

}
