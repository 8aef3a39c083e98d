/*
 * Shared enums and an interface: a log severity scale, source parameters with negative named
 * values, a three-way lookup result, and a helper contract for localized descriptions.
 */
using Grasshopper.Kernel;
using Pancake.Utility.UniversalModifier;

namespace Pancake.Utility
{
    /// <summary>
    /// Implicit values run from 0 for Debug to 4 for Critical in declaration order.
    /// </summary>
    internal enum LogLevel
    {
        Debug,
        Information,
        Warning,
        Error,
        Critical,
    }

    /// <summary>
    /// Undefined is 0, the default, and each named source takes a distinct negative value from -1
    /// to -3.
    /// </summary>
    public enum UniversalSourceParameter : int
    {
        Undefined = default,
        FromLayer = -1,
        FromParent = -2,
        FromReferenceAttribute = -3,
    }

    public enum InContextState
    {
        NotFound,
        Found,
        FoundConflict,
    }

    /// <summary>
    /// For handling localized documentation where the IGH_InstanceDescription is not an IGH_DocumentObject
    /// </summary>
    internal interface ILocalizedDocObjectHelper
    {
        GH_Exposure Exposure { get; }

        bool IsRhinoVerSupported { get; }

        void RefreshLocalizationAppearance();
    }
}
