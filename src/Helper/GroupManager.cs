/*
 * Produces a short readable label for a Grasshopper group by trying, in order, the group's
 * nickname, its description, the first scribble text inside it that is longer than two characters,
 * and finally a summary of its objects. The summary names a lone object or a lone component.
 * Otherwise it names the most heavily wired component, or falls back to "Group".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Pancake.Utility;

namespace Pancake.Helper
{
    #region Group helpers

    /// <summary>
    /// Helper class for grasshopper group.
    /// </summary>
    internal class GroupManager
    {
        /// <summary>
        /// Minimum wiring score (input sources plus output recipients) a component must reach
        /// before the summary names it with an ", etc." suffix.
        /// </summary>
        private const int LeastImportance = 4;

        #region Group auxiliary properties

        private static readonly string[] _ignoredPrefixes = { "pc." };

        #endregion

        #region Group auxiliary methods

        /// <summary>
        /// Is this string starts with a ignored prefix.
        /// </summary>
        public static bool IsIgnoredPrefix(string groupName)
        {
            // The comparison is ordinal and case-sensitive, so "pc.Foo" matches but "PC.Foo" does
            // not. A null name throws here rather than returning false.
            return _ignoredPrefixes.Any(n => groupName.StartsWith(n, StringComparison.Ordinal));
        }

        /// <summary>
        /// Description of group.
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        public static string DescribeGroup(GH_Group group)
        {
            if (group is null)
            {
                return null;
            }
            if (!string.IsNullOrWhiteSpace(group.NickName))
            {
                return group.NickName;
            }
            if (!string.IsNullOrWhiteSpace(group.Description))
            {
                return group.Description;
            }
            foreach (var obj in group.Objects())
            {
                // Texts of one or two characters are passed over; the first longer scribble in
                // object order is returned.
                if (obj is GH_Scribble text && !string.IsNullOrWhiteSpace(text.Text) && text.Text.Length > 2)
                {
                    return text.Text;
                }
            }
            return GenerateObjectSummary(group.Objects());
        }

        /// <summary>
        /// Get summary from selected objects.
        /// </summary>
        public static string GenerateObjectSummary(IEnumerable<IGH_DocumentObject> objs)
        {
            var objList = objs.ToList();
            // A single object of any kind, component or not, labels the group by its own name.
            if (objList.Count == 1)
            {
                return objList.First().Name;
            }
            // With several objects but exactly one component, that component names the group; for
            // example, one component plus two panels yields the component's name.
            if (objList.Count(x => x is GH_Component) == 1)
            {
                return objList.OfType<GH_Component>().FirstOrDefault()?.Name;
            }
            // Example: a component with two wired inputs and three output recipients scores 5,
            // which meets the threshold and gives "Name, etc."; a best score of 3 falls through to
            // "Group".
            var mostImportant = objList.OfType<GH_Component>().MaxBy(CalculateComponentImportance);
            if (!(mostImportant is null) && CalculateComponentImportance(mostImportant) >= LeastImportance)
            {
                return mostImportant.Name + ", etc.";
            }
            return "Group";
        }
        #endregion

        #region Util functions

        /// <summary>
        /// Grade a component for calculate importance.
        /// </summary>
        private static int CalculateComponentImportance(GH_Component component)
        {
            // Counts wires rather than params: each input adds its source count and each output
            // adds its recipient count, so unwired params contribute nothing.
            return component.Params.Input.Sum(n=>n.SourceCount)+component.Params.Output.Sum(n => n.Recipients.Count);
        }
        #endregion
    }

    #endregion
}
