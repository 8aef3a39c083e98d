using Grasshopper.Kernel;

namespace Pancake.Utility
{
    /// <summary>
    /// Places objects on the ribbon: the sub-category of a section and the panel of an index.
    /// </summary>
    internal static class ComponentLibrary
    {
        private static readonly GH_Exposure[] Panels =
        {
            GH_Exposure.primary, GH_Exposure.secondary, GH_Exposure.tertiary, GH_Exposure.quarternary,
            GH_Exposure.quinary, GH_Exposure.senary, GH_Exposure.septenary,
        };

        public static string GetCategoryString(string sectionName)
        {
            var text = sectionName switch
            {
                "input" => Strings.Input,
                "output" => Strings.Output,
                "logic" => Strings.Logic,
                _ => null,
            };
            if (!string.IsNullOrEmpty(text) || string.IsNullOrEmpty(sectionName)) return text ?? string.Empty;
            return char.ToUpperInvariant(sectionName[0]) + sectionName.Substring(1);
        }

        /// <summary>
        /// Index 0 is the primary panel; an object without an index goes there too.
        /// </summary>
        public static GH_Exposure TranslateIndex(int subPanelIndex, bool obsecure)
        {
            var exposure = subPanelIndex > 0 && subPanelIndex < Panels.Length ? Panels[subPanelIndex] : GH_Exposure.primary;
            return obsecure ? exposure | GH_Exposure.obscure : exposure;
        }
    }
}
