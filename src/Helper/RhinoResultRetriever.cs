using System;

namespace Pancake.Helper
{
    /// <summary>
    /// Reads the result of a host method invoked by reflection, whose return type differs between
    /// versions: a bool, or a result enum such as WriteFileResult.
    /// </summary>
    public static class RhinoResultRetriever
    {
        /// <summary>
        /// Null when the result cannot be interpreted.
        /// </summary>
        public static bool? IsSuccessful(object result)
        {
            switch (result)
            {
                case bool b:
                    return b;
                case Enum e:
                    return e.ToString() == "Success";
                default:
                    return null;
            }
        }
    }
}
