/*
 * Wraps a block definition as Grasshopper data, turning incoming GUIDs, strings, block instance
 * goo and raw definitions into the definition they name or carry.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;
using Pancake.Block;
using Pancake.Interfaces;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Pancake.GH.Attribute;
using Pancake.Helper;
using Pancake.Utility;
using RhinoExtensions = Pancake.Utility.Extensions;
using Point3d = Rhino.Geometry.Point3d;

namespace Pancake.GH.Params
{
	public sealed class BlockDefinitionGoo : GH_Goo<BlockDefinition>
	{
		public override bool IsValid => Value != null;
		public override string TypeName => "Block Definition";

		public override string TypeDescription => "Represents a block definition";

		/// <summary>
		/// Returns this same object rather than a copy, so every duplicate shares one definition
		/// value.
		/// </summary>
		public override IGH_Goo Duplicate() => this;

		public override string ToString() => Value == null ? "Empty " + TypeName : Value.ToString();

		public override bool CastFrom(object source)
		{

			switch (source)
			{
				case GH_Guid guid:
					// A GUID is looked up among the document's definitions, and an unknown one
					// rejects the cast.
					var definition = BlockDefinitionInDoc.GetInDocumentDefinition(guid.Value);
					if (definition is null) return false;
					m_value = definition;
					return true;
				case GH_String str:
					// A string is resolved through the current UI document.
					m_value = BlockDefinitionInDoc.FromCurrentUiDoc(str.Value);
					return true;
				case BlockInstanceGoo blockInstance:
					// An instance yields the definition it refers to.
					m_value = blockInstance.Value.Definition;
					return true;
				case BlockDefinition blockDef:
					m_value = blockDef;
					return true;
				default:
					return base.CastFrom(source);
			}
		}
	}
}
