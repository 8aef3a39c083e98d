/*
 * Reports objects whose unwired geometry parameters hold values with an empty reference ID,
 * meaning the geometry is stored in the definition rather than linked to a referenced object. A
 * component gets one entry that lists its offending inputs, and a standalone parameter gets one
 * entry of its own; both cases are decided by ContainsInternalizedGeometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Pancake.Utility;

namespace Pancake.Modules.PortabilityChecker
{
	internal class InternalizedGeometryLocator : Base
	{
		public override string Name => "Components and Params with internalized geometry";

		public override bool InternalModule => true;

		public override IEnumerable<ResultEntry> AnalyzeDocument(GH_Document doc)
		{
			foreach (IGH_DocumentObject obj in doc.Objects)
			{
				if (obj is GH_Component comp)
				{
					var issueIndices = new List<int>();

					var inputs = comp.Params.Input;
					for (var i = 0; i < inputs.Count; i++)
					{
						if (ContainsInternalizedGeometry(inputs[i]))
						{
							// Indices are 1-based, so flagged inputs at positions 0 and 2 are
							// reported as "Input 1, 3".
							issueIndices.Add(i + 1);
						}
					}

					if (issueIndices.Count > 0)
					{
						yield return ResultEntry.FromObject(Name, comp, $"Input {string.Join(", ", issueIndices)}");
					}
				}
				else if (obj is IGH_Param param && ContainsInternalizedGeometry(param))
				{
					yield return ResultEntry.FromObject(Name, param);
				}
			}
		}

		private static readonly Type GeometricType = typeof(GH_PersistentGeometryParam<>);

		private static bool ContainsInternalizedGeometry(IGH_Param param)
		{
			if (param is null) return false;
			// A wired parameter takes its data from upstream, so it cannot hold internalized
			// values of its own.
			if (param.SourceCount != 0) return false;
			if (!GeometricType.IsSubclassOfRawGeneric(param.GetType())) return false;

			var data = param.VolatileData.AllData(true);

			return data.OfType<IGH_GeometricGoo>().Any(goo => goo.ReferenceID == Guid.Empty);
		}

		public override string GetSectionName() => Name;
	}
}
