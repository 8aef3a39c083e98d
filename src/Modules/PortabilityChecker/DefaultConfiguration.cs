/*
 * Registers the four portability checkers of the plug-in with the base configuration, in the order
 * they are listed.
 */
namespace Pancake.Modules.PortabilityChecker
{
    /// <summary>
    /// Every checker of the plug-in.
    /// </summary>
    public class DefaultConfiguration : StaticConfiguration
    {
        public override string Name => "Default";

        public DefaultConfiguration()
        {
            Add<InternalizedGeometryLocator>();
            Add<ReferencedGeometryChecker>();
            Add<QuantityOpCheck>();
            Add<ThirdPartyLibrary>();
        }
    }
}
