/*
 * Flags components from a fixed GUID set whose inputs currently carry GhQuantity values, with one
 * result per such object. AnalyzeDocument passes every active object through CheckOperator, which
 * checks set membership first and then scans the volatile data of each input with
 * CheckDataStructure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Pancake.GH.Params;
using Pancake.GH.Tweaks;

namespace Pancake.Modules.PortabilityChecker
{
	public class QuantityOpCheck : Base
	{
		private static HashSet<Guid> _affectedList;

		public override string Name => "QuantityOpChecker";

		public override string GetSectionName() => Strings.QuantityIssues;

		public override bool InternalModule => true;

		public override IEnumerable<ResultEntry> AnalyzeDocument(GH_Document doc)
		{
			return doc.ObjectsRecursive().OfType<IGH_ActiveObject>()
				.Where(CheckOperator)
				.Select(obj => ResultEntry.FromObject(GetSectionName(), obj,
					Strings.FollowingQuantityInvolvedOperatorsWillOnlyWorkOnRhino6));
		}

		/// <returns>If meet the condition</returns>
		private static bool CheckOperator(IGH_ActiveObject it)
		{
			// This component has to be included
			if (!IsAffectedComponent(it.ComponentGuid))
			{
				// A GUID outside the set ends the check before any input data is read.
				return false;
			}

			// Check their inputs
			return it is GH_Component comp && comp.Params.Input.Any(ip => CheckDataStructure(ip.VolatileData));
		}

		/// <summary>
		/// Returns true at the first GhQuantity found; AllData(true) skips null entries, and an
		/// empty structure gives false.
		/// </summary>
		private static bool CheckDataStructure(IGH_Structure structure)
		{
			foreach (var g in structure.AllData(true))
				if (g is GhQuantity)
					return true;
			return false;
		}

		static QuantityOpCheck()
		{
			// The set is filled once here and is only read afterwards, through
			// IsAffectedComponent.
			_affectedList = new HashSet<Guid>()
			{
				new Guid("a0d62394-a118-422d-abb3-6af115c75b25"), // Addition
				new Guid("9c007a04-d0d9-48e4-9da3-9ba142bc4d46"), // Division
				new Guid("ce46b74e-00c9-43c4-805a-193b69ea4a11"), // Maximum
				new Guid("5b850221-b527-4bd6-8c62-e94168cd6efa"), // Minimum
				new Guid("e44c1bd7-72cc-4697-80c9-02787baf7bb4"), // Multiplication
			};
		}

		private static bool IsAffectedComponent(Guid guid) => _affectedList.Contains(guid);
	}
}
