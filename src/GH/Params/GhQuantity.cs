using GH_IO.Serialization;
using Grasshopper.Kernel.Types;

namespace Pancake.GH.Params
{
    /// <summary>
    /// A quantity value. Arithmetic components only take it through a hook into the host's
    /// operators; HookPlaced tells whether that hook is in place.
    /// </summary>
    public sealed class GhQuantity : GH_Goo<double>
    {
        public static bool HookPlaced { get; }

        public GhQuantity()
        {
        }

        public GhQuantity(double value)
        {
            Value = value;
        }

        public override bool IsValid => !double.IsNaN(Value);
        public override string TypeName => "Quantity";
        public override string TypeDescription => "A quantity value.";

        public override IGH_Goo Duplicate() => new GhQuantity(Value);

        public override string ToString() => Value.ToString();

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDouble("Value", Value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            Value = reader.GetDouble("Value");
            return true;
        }
    }
}
