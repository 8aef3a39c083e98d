using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Pancake.Utility;

namespace Pancake.GH.Tweaks
{
    /// <summary>
    /// Reaches the parts of a cluster that the host keeps non-public: its inner document and the
    /// map between its outer params and the inner hooks.
    /// </summary>
    internal static class GhCluster
    {
        public enum HookMapDirection
        {
            /// <summary>Outer param InstanceGuid to inner hook InstanceGuid.</summary>
            Param,
            /// <summary>Inner hook InstanceGuid to outer param InstanceGuid.</summary>
            Hook
        }

        /// <summary>
        /// Null when the cluster has no readable inner document (e.g. password-protected).
        /// </summary>
        public static GH_Document GetInternalDocument(GH_Cluster cluster)
        {
            return ReflectionHelper.GetField(cluster, "m_internalDocument") as GH_Document;
        }

        /// <summary>
        /// Null when the map cannot be read.
        /// </summary>
        public static IDictionary<Guid, Guid> GetClusterHookmap(GH_Cluster cluster, HookMapDirection direction)
        {
            if (!(ReflectionHelper.GetField(cluster, "m_hookMap") is IDictionary<Guid, Guid> map))
                return null;
            return direction == HookMapDirection.Param
                ? new Dictionary<Guid, Guid>(map)
                : map.ToDictionary(pair => pair.Value, pair => pair.Key);
        }

        /// <summary>
        /// Tells the cluster its inner document changed, so it rebuilds its params from the hooks
        /// and solves again. Failures are ignored.
        /// </summary>
        public static void SafeInternalDocumentModified(GH_Cluster cluster)
        {
            try
            {
                cluster.DocumentModified(GetInternalDocument(cluster));
            }
            catch (Exception)
            {
                // the cluster keeps its previous state
            }
        }
    }
}
