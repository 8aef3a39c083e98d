/*
 * Reports objects that hold referenced geometry, meaning geometric values whose
 * IsReferencedGeometry is true. Unwired floating parameters, and ordinary components with an
 * unwired input holding such values, get one entry each under this checker's section. Data Output
 * components are handled separately: each offending input, wired or not, gets its own entry named
 * by its nickname under a dedicated section, and the component itself is never added to the
 * general section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Pancake.GH.Tweaks;

namespace Pancake.Modules.PortabilityChecker
{
	public class ReferencedGeometryChecker : Base
	{
		private static readonly Guid GuidDataOutputComponent =
			new Guid("dcd23728-8e0e-4241-94b3-7cc3985031dd"); // Data Output component

		public override string Name => Strings.UsesReferencedGeometry;

		public override string GetSectionName() => Name;

		public override bool InternalModule => true;

		public override IEnumerable<ResultEntry> AnalyzeDocument(GH_Document doc)
		{
			foreach (var obj in doc.ObjectsRecursive())
			{
				var containsReferencedGeometry = false;

				// Only unwired free-standing parameters are checked, because wired ones receive their
				// data from objects that are checked themselves.
				if (obj is IGH_Param param && param.Kind == GH_ParamKind.floating && param.SourceCount == 0)
				{
					containsReferencedGeometry |= ContainsReferencedGeometry(param);
				}
				else if (obj is GH_Component comp)
				{
					if (comp.ComponentGuid == GuidDataOutputComponent) // Special handling for Data Output Component
					{
						foreach (var inputParam in comp.Params.Input)
						{
							if (!ContainsReferencedGeometry(inputParam))
							{
								continue;
							}

							yield return ResultEntry.FromObject(
								Strings.ReferencedGeometryInDataOutput,
								inputParam.NickName,
								comp,
								Strings.DataOutputCannotProcessReferencedGeometryCorrectly);
						}
					}
					else // Normal processing
					{
						foreach (var inputParam in comp.Params.Input)
						{
							if (inputParam.SourceCount != 0)
								continue;
							containsReferencedGeometry |= ContainsReferencedGeometry(inputParam);
							// One hit is enough for the component's single entry, so the remaining
							// inputs are not scanned.
							if (containsReferencedGeometry)
								break;
						}
					}
				}

				// Data Output components always reach this line with the flag still false.
				if (!containsReferencedGeometry) continue;

				yield return ResultEntry.FromObject(GetSectionName(), obj);
			}
		}

		private static bool ContainsReferencedGeometry(IGH_Param param) => param
			.VolatileData.AllData(true).OfType<IGH_GeometricGoo>().Any(goo => goo.IsReferencedGeometry);
	}
}
