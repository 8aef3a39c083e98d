/*
 * Contract for a settings page that reports its visibility, name and tooltip and builds its
 * controls into a given Eto panel.
 */
using Rhino.Geometry;

namespace Pancake.GH.Settings
{
    internal interface IPancakeSettingUi
    {
        bool Visible { get; }
        string Name { get; }
        string Tooltip { get; }
        void BuildUi(Eto.Forms.Panel parentPanel);
    }
}
