/*
 * Orders block definitions so that every nested definition comes before the definitions that
 * contain it. A Calculate overload takes a starting set and walks each definition's nested
 * instances recursively. Each definition is recorded once in a shared flag table, and each
 * parent-child link is recorded as a pair. CalculateTopo then peels off, pass by pass, the
 * definitions with no remaining children, appending them to Result or ResultInDocBlocks.
 * IncludeInDocDefinitions and DocumentContext must be set before Calculate, and the walk state and
 * result lists are not cleared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;
using Pancake.GH.Params;
using Rhino;
using Rhino.DocObjects;

namespace Pancake.Block
{
    internal class BlockDependencyWalker
    {
        #region Nested types

        /// <summary>
        /// Puts runtime serial numbers and document Guids in one key space. Only the field chosen
        /// by IsVirtualBlock takes part in equality and hashing, and a ulong key never equals a
        /// Guid key.
        /// </summary>
        private readonly struct UnifiedUniqueId : IEquatable<UnifiedUniqueId>
        {
            public readonly bool IsVirtualBlock;

            public readonly ulong VirtualBlockSN;

            public readonly Guid InDocBlockSN;

            public UnifiedUniqueId(ulong sn)
            {
                VirtualBlockSN = sn;
                InDocBlockSN = default;
                IsVirtualBlock = true;
            }

            public UnifiedUniqueId(Guid sn)
            {
                VirtualBlockSN = default;
                InDocBlockSN = sn;
                IsVirtualBlock = false;
            }

            public bool Equals(UnifiedUniqueId other)
            {
                if (other.IsVirtualBlock != IsVirtualBlock)
                    return false;

                if (IsVirtualBlock)
                    return VirtualBlockSN == other.VirtualBlockSN;
                else
                    return InDocBlockSN == other.InDocBlockSN;
            }

            public override bool Equals(object obj)
            {
                if (obj is UnifiedUniqueId id)
                    return Equals(id);
                return false;
            }

            public override int GetHashCode()
            {
                if (IsVirtualBlock)
                    return VirtualBlockSN.GetHashCode();
                else
                    return InDocBlockSN.GetHashCode();
            }

            public static bool operator ==(UnifiedUniqueId a, UnifiedUniqueId b)
            {
                return a.Equals(b);
            }

            public static bool operator !=(UnifiedUniqueId a, UnifiedUniqueId b)
            {
                return !a.Equals(b);
            }

            public static implicit operator UnifiedUniqueId(ulong sn)
            {
                return new UnifiedUniqueId(sn);
            }

            public static implicit operator UnifiedUniqueId(Guid sn)
            {
                return new UnifiedUniqueId(sn);
            }
        }

        /// <summary>
        /// A directed edge from a containing definition to a nested one. There is no constructor
        /// for a Guid parent with a ulong child, since a document definition is never walked into a
        /// virtual one.
        /// </summary>
        private readonly struct Pair : IEquatable<Pair>
        {
            public readonly UnifiedUniqueId Parent;

            public readonly UnifiedUniqueId Child;

            public bool Equals(Pair other)
            {
                return Parent == other.Parent && Child == other.Child;
            }

            public override bool Equals(object obj)
            {
                if (obj is Pair pair)
                    return Equals(pair);
                return false;
            }

            public override int GetHashCode()
            {
                return Parent.GetHashCode() * 1337 + Child.GetHashCode();
            }

            public Pair(ulong from, ulong to)
            {
                Parent = new UnifiedUniqueId(from);
                Child = new UnifiedUniqueId(to);
            }
            
            public Pair(Guid from, Guid to)
            {
                Parent = new UnifiedUniqueId(from);
                Child = new UnifiedUniqueId(to);
            }
            
            public Pair(ulong from, Guid to)
            {
                Parent = new UnifiedUniqueId(from);
                Child = new UnifiedUniqueId(to);
            }
        }

        #endregion

        /// <summary>
        /// Dedupes virtual definitions by UniqueRuntimeId and also supplies the objects that
        /// CalculateTopo adds to Result.
        /// </summary>
        private readonly Dictionary<ulong, BlockDefinitionVirtual> _idCaches =
            new Dictionary<ulong, BlockDefinitionVirtual>();

        /// <summary>
        /// BlockDefinitionInDoc and InstanceDefinition visits share this Guid set, so a Guid
        /// reached by either path is walked only once.
        /// </summary>
        private readonly HashSet<Guid> _inDocIdCaches = new HashSet<Guid>();

        // <definition Id, whether to have an internal definition>
        private Dictionary<UnifiedUniqueId, bool> _hasDependency =
            new Dictionary<UnifiedUniqueId, bool>();

        /// <summary>
        /// Parent-child edges still waiting; CalculateTopo removes an edge once its child has been
        /// emitted.
        /// </summary>
        private readonly HashSet<Pair> _dependencies = new HashSet<Pair>();

        /// <summary>
        /// When false, definitions from the document are dropped from the input geometry and never
        /// followed from virtual definitions.
        /// </summary>
        public bool IncludeInDocDefinitions { get; set; }

        /// <summary>
        /// Without a document, definitions from the document are recorded but their contents are
        /// not walked.
        /// </summary>
        public RhinoDoc DocumentContext { get; set; }

        /// <summary>
        /// Filled leaves first: each Guid appears after every definition it contains.
        /// </summary>
        public List<Guid> ResultInDocBlocks { get; } = new List<Guid>();

        public List<BlockDefinitionVirtual> Result { get; } = new List<BlockDefinitionVirtual>();

        public void Calculate(IEnumerable<IGH_GeometricGoo> geos)
        {
            var defs = ExtractDefinitionFromGeometry(geos);
            Calculate(defs);
        }

        public void Calculate(IEnumerable<BlockDefinition> defs)
        {
            foreach (var def in defs)
            {
                EnumerateDef(def);
            }

            CalculateTopo();
        }

        public void Calculate(IEnumerable<InstanceDefinition> defs)
        {
            foreach (var def in defs)
            {
                EnumerateDef2(def);
            }

            CalculateTopo();
        }

        /// <summary>
        /// Repeatedly emits every definition whose flag is false, then clears the flags of parents
        /// with no remaining edges. For A containing B and B containing C: pass one emits C and
        /// drops B→C, which frees B; pass two emits B; pass three emits A; a fourth pass finds
        /// nothing and returns.
        /// </summary>
        private void CalculateTopo()
        {
            var oneTimeResults = new HashSet<UnifiedUniqueId>();
            var parentNeeded = new HashSet<UnifiedUniqueId>();
            int counter = 0;

            while (true)
            {
                // The check runs at the top of each pass, including the final empty one, so
                // nesting 257 or more levels deep throws.
                if (counter > 256)
                    throw new InvalidOperationException("Block topology analysis failed. Too deep recursion.");

                // find results
                oneTimeResults.Clear();
                foreach (var kv in _hasDependency)
                {
                    if (kv.Value == false)
                        oneTimeResults.Add(kv.Key);
                }

                // topology is not directed acyclic graph
                if (oneTimeResults.Count == 0)
                {
                    // Nothing was emitted this pass. If no edges remain, every definition has been
                    // emitted; otherwise the remaining ones all wait on each other.
                    if (_dependencies.Count == 0)
                        return;
                    else
                        throw new InvalidOperationException("Block topology analysis failed. Loop found.");
                }

                // add result
                foreach (var result in oneTimeResults)
                {
                    _hasDependency.Remove(result);

                    if (result.IsVirtualBlock)
                        Result.Add(_idCaches[result.VirtualBlockSN]);
                    else
                        ResultInDocBlocks.Add(result.InDocBlockSN);
                }

                // Edges whose child has been emitted no longer hold their parent back.
                _dependencies.RemoveWhere(pair => oneTimeResults.Contains(pair.Child));

                parentNeeded.Clear();
                // A definition still has to wait exactly when it remains a parent in some
                // remaining edge; the table is rebuilt from that set rather than by clearing flags
                // one at a time.
                parentNeeded.UnionWith(_dependencies.Select(pair => pair.Parent));
                _hasDependency =
                    _hasDependency.ToDictionary(kv => kv.Key, kv => parentNeeded.Contains(kv.Key));

                counter++;
            }
        }

        /// <summary>
        /// AddBlkDef returning false stops the recursion on a definition already seen, which also
        /// keeps cycles from recursing forever. A definition that nests itself gets its flag set by
        /// AddDependency, and the early return leaves it set, so CalculateTopo reports a loop.
        /// </summary>
        private void EnumerateDef2(BlockDefinitionVirtual def)
        {
            if (!AddBlkDef(def))
                return;

            foreach (var block in def.NestedBlockInstances)
            {
                if (block.Definition is BlockDefinitionVirtual virtualDef)
                {
                    // The edge is recorded before the child is visited. A first visit sets the
                    // child's own flag to false, while the parent's flag stays true.
                    AddDependency(def, virtualDef);
                    EnumerateDef2(virtualDef);
                }

                if (IncludeInDocDefinitions)
                {
                    if (block.Definition is BlockDefinitionInDoc inDocDef)
                    {
                        AddDependency(def, inDocDef);
                        EnumerateDef2(inDocDef);
                    }
                }
            }
        }

        private void EnumerateDef2(BlockDefinitionInDoc def)
        {
            if (!AddBlkDef(def))
                return;

            if (DocumentContext == null)
                return;

            // Only the document table gives the members of the definition, so the walk moves to
            // InstanceDefinition objects from here on.
            var idef = DocumentContext.InstanceDefinitions.Find(def.InDocumentGuid, true);
            if (idef == null)
                return;

            foreach (var iobj in idef.GetObjects())
            {
                // Only nested instances create edges; other member geometry is ignored.
                if (iobj is InstanceObject instObj)
                {
                    var idef2 = instObj.InstanceDefinition;

                    AddDependency(def, idef2);
                    EnumerateDef2(idef2);
                }
            }
        }

        private void EnumerateDef2(InstanceDefinition idef)
        {
            if (!AddBlkDef(idef))
                return;

            // The children are walked only when DocumentContext is set, even though idef is
            // already available here.
            if (DocumentContext == null)
                return;

            foreach (var iobj in idef.GetObjects())
            {
                if (iobj is InstanceObject instObj)
                {
                    var idef2 = instObj.InstanceDefinition;

                    AddDependency(idef, idef2);
                    EnumerateDef2(idef2);
                }
            }
        }

        /// <summary>
        /// Input that is neither kind of definition, including null, is skipped silently.
        /// </summary>
        private void EnumerateDef(BlockDefinition def)
        {
            if (def is BlockDefinitionVirtual virtualDef)
            {
                EnumerateDef2(virtualDef);
                return;
            }

            if (def is BlockDefinitionInDoc indocDef)
            {
                EnumerateDef2(indocDef);
                return;
            }
        }

        /// <summary>
        /// Returns false on a repeat visit. A first visit gets a false flag, meaning no children
        /// are known yet.
        /// </summary>
        private bool AddBlkDef(InstanceDefinition def)
        {
            var sn = def.Id;
            if (!_inDocIdCaches.Add(sn))
                return false;

            // AddDependency may set this to true right after, once a nested instance is found.
            _hasDependency[sn] = false;
            return true;
        }

        private bool AddBlkDef(BlockDefinitionVirtual def)
        {
            var sn = def.UniqueRuntimeId;
            if (_idCaches.ContainsKey(sn))
                return false;

            _idCaches[sn] = def;
            _hasDependency[sn] = false;
            return true;
        }

        private bool AddBlkDef(BlockDefinitionInDoc def)
        {
            var sn = def.InDocumentGuid;
            if (!_inDocIdCaches.Add(sn))
                return false;

            _hasDependency[sn] = false;
            return true;
        }

        private void AddDependency(BlockDefinitionVirtual parent, BlockDefinitionVirtual child)
        {
            // Marking the parent ensures it is not emitted before its children.
            _hasDependency[parent.UniqueRuntimeId] = true;
            _dependencies.Add(new Pair(parent.UniqueRuntimeId, child.UniqueRuntimeId));
        }

        private void AddDependency(BlockDefinitionVirtual parent, BlockDefinitionInDoc child)
        {
            _hasDependency[parent.UniqueRuntimeId] = true;
            _dependencies.Add(new Pair(parent.UniqueRuntimeId, child.InDocumentGuid));
        }

        private void AddDependency(BlockDefinitionInDoc parent, InstanceDefinition child)
        {
            _hasDependency[parent.InDocumentGuid] = true;
            _dependencies.Add(new Pair(parent.InDocumentGuid, child.Id));
        }

        private void AddDependency(InstanceDefinition parent, InstanceDefinition child)
        {
            _hasDependency[parent.Id] = true;
            _dependencies.Add(new Pair(parent.Id, child.Id));
        }

        /// <summary>
        /// Returns a deferred query evaluated by Calculate. A goo with a null Value yields a null
        /// definition; OfType drops it, and otherwise EnumerateDef ignores it.
        /// </summary>
        private IEnumerable<BlockDefinition> ExtractDefinitionFromGeometry(IEnumerable<IGH_GeometricGoo> geo)
        {
            var defs = geo.OfType<BlockInstanceGoo>().Select(bi => bi.Value?.Definition);
            if (!IncludeInDocDefinitions)
            {
                defs = defs.OfType<BlockDefinitionVirtual>();
            }

            return defs;
        }
    }
}
