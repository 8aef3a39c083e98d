/*
 * Gives a Grasshopper component parameters that appear in levels. A derived class lists every
 * input and output once, each tagged with a visibility level, and the component starts with the
 * level-0 parameters. Inserting adds the next level's parameters to the end, and removing takes
 * away everything above the new level. Definitions are generated once and sorted by level, so a
 * position in Params lines up with a position in the definition array. CreateParameter and
 * DestroyParameter only change the level and set a flag, and VariableParameterMaintenance then
 * acts on that flag. The current levels are saved and read back with the document.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pancake.Component
{
    public abstract class PancakeFlexibleComponent : PancakeComponent, IGH_VariableParameterComponent
    {
        /// <summary>
        /// Pairs a parameter with the level at which it becomes visible; level-0 parameters are
        /// present from the start.
        /// </summary>
        protected struct ParameterDefinition
        {
            public IGH_Param Parameter;
            public int VisibilityLevel;

            public ParameterDefinition(IGH_Param parameter) : this(parameter, 0) { }
            public ParameterDefinition(IGH_Param parameter, int visibility)
            {
                // Negative levels are rejected with an ArgumentException, so level 0 is the lowest
                // level and the first one shown.
                if (visibility < 0) throw new ArgumentException(nameof(visibility) + " is smaller than 0.");
                this.Parameter = parameter;
                this.VisibilityLevel = visibility;
            }
        }

        /// <summary>
        /// Sorted by VisibilityLevel, so each level forms one contiguous block; FirstIndexOf finds
        /// the start of a block and the loops stop at the first entry of another level.
        /// </summary>
        private ParameterDefinition[] _inputs;
        private ParameterDefinition[] _outputs;
        /// <summary>
        /// Highest level on each side; CanInsertParameter refuses once the current level reaches
        /// it.
        /// </summary>
        private int _maxInputLevel;
        private int _maxOutputLevel;
        /// <summary>
        /// Guards EnsureParamInit so the definitions, and the parameter objects inside them, are
        /// built only once.
        /// </summary>
        private bool _paramAlreadyInit = false;

        /// <summary>
        /// Levels currently shown on each side, moved one step at a time by CreateParameter and
        /// DestroyParameter and persisted by Write and Read.
        /// </summary>
        protected int CurrentInputVisibility { get; private set; }
        protected int CurrentOutputVisibility { get; private set; }
        /// <summary>
        /// Level stamped by Flexible onto new definitions while GenerateParameters runs; it is
        /// reset to 0 before each side.
        /// </summary>
        protected int CurrentVisibility { get; private set; }

        /// <summary>
        /// Increase the current visibility level of this component.
        /// </summary>
        protected void IncreaseVisibility()
        {
            // Called by GenerateParameters between groups, so every Flexible definition after it
            // gets the next level; for example Flexible, Flexible, IncreaseVisibility, Flexible
            // gives levels 0, 0, 1.
            CurrentVisibility++;
        }

        /// <summary>
        /// Generate the params.
        /// </summary>
        protected abstract IEnumerable<ParameterDefinition> GenerateParameters(GH_ParameterSide side);

        /// <summary>
        /// Initializes the parameter definitions.
        /// </summary>
        protected PancakeFlexibleComponent()
        {
            // GenerateParameters is a virtual call made from the base constructor, so an override
            // runs before the derived constructor body and cannot rely on fields that body sets.
            EnsureParamInit();
        }

        private void EnsureParamInit()
        {
            if (_paramAlreadyInit) return;

            CurrentVisibility = 0;
            // OrderBy is a stable sort, so parameters of the same level keep the order in which
            // GenerateParameters yielded them, which becomes their order on the component.
            this._inputs = GenerateParameters(GH_ParameterSide.Input).OrderBy(d => d.VisibilityLevel).ToArray();
            CurrentVisibility = 0;
            this._outputs = GenerateParameters(GH_ParameterSide.Output).OrderBy(d => d.VisibilityLevel).ToArray();
            // Max throws on an empty sequence, so each side must yield at least one definition.
            _maxInputLevel = _inputs.Max(d => d.VisibilityLevel);
            _maxOutputLevel = _outputs.Max(d => d.VisibilityLevel);
            _paramAlreadyInit = true;
        }

        /// <summary>
        /// Create Parameter Definition with the current visibility level.
        /// </summary>
        protected ParameterDefinition Flexible(IGH_Param parameter)
        {
            return new ParameterDefinition(parameter, CurrentVisibility);
        }

        protected override sealed void RegisterInputs()
        {
            EnsureParamInit();
            // Registers only the block whose level equals the current one; on a fresh component
            // that is level 0.
            var index = FirstIndexOf(_inputs, this.CurrentInputVisibility);
            if (index == -1) return;
            for (int i = index; i < _inputs.Length; i++)
            {
                var d = _inputs[i];
                if (d.VisibilityLevel != this.CurrentInputVisibility) break;
                d.Parameter.IsolateObject();
                Params.RegisterInputParam(d.Parameter);
            }
            // Hook for derived classes, run once the input block is registered; the early return
            // above skips it when no definition matches the current level.
            PostParameterCreation();
        }

        protected virtual void PostParameterCreation() { }

        protected override sealed void RegisterOutputs()
        {
            EnsureParamInit();
            var index = FirstIndexOf(_outputs, this.CurrentInputVisibility);
            if (index == -1) return;
            for (int i = index; i < _outputs.Length; i++)
            {
                var d = _outputs[i];
                if (d.VisibilityLevel != this.CurrentInputVisibility) break;
                d.Parameter.IsolateObject();
                Params.RegisterOutputParam(d.Parameter);
            }
        }

        /// <summary>
        /// Insertion is offered only at the end of the list and only while a higher level exists;
        /// with levels 0 to 2 and the current level at 2 the answer is false.
        /// </summary>
        public bool CanInsertParameter(GH_ParameterSide side, int index)
        {
            if (side == GH_ParameterSide.Input)
            {
                if (CurrentInputVisibility >= _maxInputLevel) return false;
                return index == Params.Input.Count;
            }
            if (CurrentOutputVisibility >= _maxOutputLevel) return false;
            return index == Params.Output.Count;
        }

        /// <summary>
        /// Removal is offered only for the last parameter and only above level 0, so the level-0
        /// parameters can never be removed.
        /// </summary>
        public bool CanRemoveParameter(GH_ParameterSide side, int index)
        {
            if (side == GH_ParameterSide.Input)
            {
                if (CurrentInputVisibility <= 0) return false;
                return index == Params.Input.Count - 1;
            }
            if (CurrentOutputVisibility <= 0) return false;
            return index == Params.Output.Count - 1;
        }

        /// <summary>
        /// Moves the side up one level and returns only the first parameter of that level for the
        /// host to place; the flag makes VariableParameterMaintenance register the rest. With input
        /// levels [0,0,1,1,2] at level 0, this returns entry 2 and maintenance registers entry 3;
        /// the next insert returns entry 4 and maintenance adds nothing.
        /// </summary>
        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {

            if (side == GH_ParameterSide.Input)
            {
                CurrentInputVisibility += 1;
                var firstIndex = FirstIndexOf(_inputs, this.CurrentInputVisibility);
                if (firstIndex == -1) return null;
                _shouldAddInputSide = true;
                _inputs[firstIndex].Parameter.IsolateObject();
                return _inputs[firstIndex].Parameter;
            }
            else
            {
                CurrentOutputVisibility += 1;
                var firstIndex = FirstIndexOf(_outputs, this.CurrentOutputVisibility);
                if (firstIndex == -1) return null;
                _shouldAddOutputSide = true;
                _outputs[firstIndex].Parameter.IsolateObject();
                return _outputs[firstIndex].Parameter;
            }
        }

        /// <summary>
        /// Linear scan returning the index of the first definition at the given level, or -1 when
        /// the array is null or no definition has that level.
        /// </summary>
        private static int FirstIndexOf(ParameterDefinition[] defs, int visiblity)
        {
            if (defs == null) return -1;
            for (int i = 0; i < defs.Length; i++)
            {
                if (defs[i].VisibilityLevel == visiblity) return i;
            }
            return -1;
        }

        /// <summary>
        /// Only lowers the level and flags the side; the parameters above the new level are
        /// unregistered later in VariableParameterMaintenance. Returning true lets the host remove
        /// the parameter at index.
        /// </summary>
        public bool DestroyParameter(GH_ParameterSide side, int index)
        {
            if (side == GH_ParameterSide.Input)
            {
                CurrentInputVisibility -= 1;
                _shouldRemoveInputSide = true;
            }
            else
            {
                CurrentOutputVisibility -= 1;
                _shouldRemoveOutputSide = true;
            }
            return true;
        }

        /// <summary>
        /// Set by CreateParameter or DestroyParameter and consumed by the next
        /// VariableParameterMaintenance call, which handles at most one of them per call, checked
        /// in the order declared here.
        /// </summary>
        private bool _shouldAddInputSide, _shouldAddOutputSide, _shouldRemoveInputSide, _shouldRemoveOutputSide;

        /// <summary>
        /// Keys under which the two levels are stored in the document.
        /// </summary>
        const string ConfigCurrentInputVisibility = "CurrentInputVisibility";
        const string ConfigCurrentOutputVisibility = "CurrentOutputVisibility";


        public void VariableParameterMaintenance()
        {
            if (_shouldAddInputSide)
            {
                _shouldAddInputSide = false;
                var beginIndex = FirstIndexOf(_inputs, this.CurrentInputVisibility);
                if (beginIndex == -1) return;
                // When the returned parameter was the last definition, there is nothing left to
                // add for this level.
                if (beginIndex == _inputs.Length - 1) return;
                // Starts after beginIndex because CreateParameter already handed that parameter to
                // the host.
                for (int i = beginIndex + 1; i < _inputs.Length; i++)
                {
                    var d = _inputs[i];
                    if (d.VisibilityLevel != this.CurrentInputVisibility) break;
                    d.Parameter.IsolateObject();
                    Params.RegisterInputParam(d.Parameter);
                }
            }
            else if (_shouldAddOutputSide)
            {
                _shouldAddOutputSide = false;
                var beginIndex = FirstIndexOf(_outputs, this.CurrentOutputVisibility);
                if (beginIndex == -1) return;
                if (beginIndex == _outputs.Length - 1) return;
                for (int i = beginIndex + 1; i < _outputs.Length; i++)
                {
                    var d = _outputs[i];
                    if (d.VisibilityLevel != this.CurrentOutputVisibility) break;
                    d.Parameter.IsolateObject();
                    Params.RegisterOutputParam(d.Parameter);
                }
            }
            else if (_shouldRemoveInputSide)
            {
                _shouldRemoveInputSide = false;
                var l = Params.Input;
                // Walks Params from the end so unregistering does not shift entries not yet
                // visited; position i in Params matches _inputs[i] because parameters were
                // registered in sorted order.
                for (int i = l.Count - 1; i >= 0; i--)
                {
                    // Everything above the new level goes; dropping from level 2 to 1 removes any
                    // remaining level-2 parameters.
                    if (_inputs[i].VisibilityLevel > CurrentInputVisibility)
                        Params.UnregisterInputParameter(l[i]);
                }
            }
            else if (_shouldRemoveOutputSide)
            {
                _shouldRemoveOutputSide = false;
                var l = Params.Output;
                for (int i = l.Count - 1; i >= 0; i--)
                {
                    if (_outputs[i].VisibilityLevel > CurrentOutputVisibility)
                        Params.UnregisterOutputParameter(l[i]);
                }
            }
        }

        /// <summary>
        /// Restores the levels before base.Read runs; a missing key leaves that side's level
        /// unchanged.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            int store = 0;
            if (reader.TryGetInt32(ConfigCurrentInputVisibility, ref store))
            {
                this.CurrentInputVisibility = store;
            }
            if (reader.TryGetInt32(ConfigCurrentOutputVisibility, ref store))
            {
                this.CurrentOutputVisibility = store;
            }
            return base.Read(reader);
        }

        public override bool Write(GH_IWriter writer)
        {
            // Saved alongside the base data so Read can restore how many levels each side shows.
            writer.SetInt32(ConfigCurrentInputVisibility, this.CurrentInputVisibility);
            writer.SetInt32(ConfigCurrentOutputVisibility, this.CurrentOutputVisibility);
            return base.Write(writer);
        }
    }
}
