/*
 * Lists the third-party content a document uses, in three passes. The first gives an entry for
 * each active object from a non-core assembly, the second an entry for each distinct assembly, and
 * the third every file path gathered from those assemblies' locations and their dependency walk.
 * Results are produced lazily, so nothing runs until the sequence is enumerated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Pancake.GH.Tweaks;
using Pancake.Helper;
using Pancake.Utility;
using Grasshopper;
using Grasshopper.Kernel;
using System.Linq;

namespace Pancake.Modules.PortabilityChecker
{
	public class ThirdPartyLibrary : Base
	{
		public override string Name => Strings.ThirdPartyLibraries;

		public override bool InternalModule => true;

		public override string GetSectionName() => Name;

		public override IEnumerable<ResultEntry> AnalyzeDocument(GH_Document doc)
		{
			var componentServer = Instances.ComponentServer;

			var ids = new HashSet<Guid>();
			var guidName = new Dictionary<Guid, string>();
			foreach (var obj in doc.ObjectsRecursive().OfType<IGH_ActiveObject>())
			{
				var id = obj.ComponentGuid;
				// A repeated component GUID reuses the cached library name instead of looking up
				// the assembly again. Objects with no assembly, or with a core one, are never
				// cached and are looked up each time.
				if (guidName.TryGetValue(id, out var libName))
				{
					yield return ResultEntry.FromObject(Strings._3rdPartyComponents, obj,
						Strings.FromThirdParty + libName);
					continue;
				}

				var asm = componentServer.FindAssemblyByObject(obj);
				if (asm is null || asm.IsCoreLibrary) continue;
				yield return ResultEntry
					.FromObject(Strings._3rdPartyComponents, obj, Strings.FromThirdParty + asm.Name);
				guidName[id] = asm.Name;
				ids.Add(asm.Id);
			}

			foreach (var guid in ids)
			{
				var asm = componentServer.FindAssembly(guid);
				yield return ResultEntry.FromDesc(Strings._3rdPartyLibraries, asm.Name, asm.Description);
			}

			// Using a set means a file shared by several assemblies is listed only once.
			var filePaths = new HashSet<string>();
			foreach (var guid in ids)
			{
				var asm = componentServer.FindAssembly(guid);
				if (!File.Exists(asm.Location)) continue;

				filePaths.Add(asm.Location);
				DependencyWalker.WalkThroughAssemblyDependency(asm.Assembly, filePaths);
			}

			foreach (var path in filePaths)
			{
				yield return ResultEntry.FromFile(Strings.ReferencedFiles, path);
			}
		}
	}
}
