/*
 * Holds a snapshot of a Rhino model's absolute tolerance, angle tolerance, relative tolerance and
 * unit system. Matching CopyFrom and ApplyTo pairs move these four values in from, and back out
 * to, either an open RhinoDoc or a File3dm. CreateFrom builds a fresh instance, copies the values
 * and raises IsSet, and PostInit raises the same flag when it is called. ToString returns the
 * serialized form and reuses it until one of the five properties changes. DefaultInstance starts
 * as an unset, all-default configuration that only code in the same assembly can replace.
 */
using System;
using Pancake.Attributes;
using Pancake.Interfaces;
using Pancake.Utility.SimpleJsonSerializer;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Pancake.Dataset
{
    [Serializable]
    public class CallingDocumentConfiguration : ISimpleJsonSerializable, IExtensibleSettingPostInit
    {
        [SettingEntry("Absolute tolerance of model", order: 50)]
        [Entry] public double ModelAbsoluteTolerance { get; set; }

        [SettingEntry("Absolute angle tolerance of model", order: 54)]
        [Entry] public double ModelAngleToleranceRadians { get; set; }

        [SettingEntry("Relative tolerance of model", order: 58)]
        [Entry] public double ModelRelativeTolerance { get; set; }

        [SettingEntry("Unit system of model", order: 62)]
        [Entry] public UnitSystem ModelUnitSystem { get; set; }

        /// <summary>
        /// Neither CopyFrom touches this flag. It becomes true only in CreateFrom and PostInit, so
        /// a fresh instance or the initial DefaultInstance reads false.
        /// </summary>
        [Entry] public bool IsSet { get; set; }

        private string _cachedString;
        // The values the cached text was made from; the setters and CopyFrom change them later.
        private object _cachedValues;
        public override string ToString()
        {
            // Putting the five values into a tuple gives a key whose Equals compares element by
            // element. Changing any one property, for example ModelAbsoluteTolerance from 0.01 to
            // 0.001, misses the cache and serializes again.
            var values = (ModelAbsoluteTolerance, ModelAngleToleranceRadians, ModelRelativeTolerance, ModelUnitSystem, IsSet);
            if (_cachedString != null && values.Equals(_cachedValues))
            {
                return _cachedString;
            }

            _cachedValues = values;
            return _cachedString = SimpleSerializer.Serialize(this);
        }

        /// <summary>
        /// Starts with IsSet false, zero tolerances and the default UnitSystem value.
        /// </summary>
        public static CallingDocumentConfiguration DefaultInstance { get; internal set; } = new CallingDocumentConfiguration();

        /// <summary>
        /// Stores the model settings of the given document.
        /// </summary>
        public static CallingDocumentConfiguration CreateFrom(RhinoDoc doc)
        {
            var config = new CallingDocumentConfiguration();
            // The document is read before IsSet is raised, so the flag marks an instance that
            // already holds the document's values.
            config.CopyFrom(doc);
            config.IsSet = true;

            config.LoadAllLayers(doc);
            return config;
        }

        public static CallingDocumentConfiguration CreateFrom(File3dm file)
        {
            var config = new CallingDocumentConfiguration();
            config.CopyFrom(file);
            config.IsSet = true;
            return config;
        }

        /// <summary>
        /// Copies exactly the four model settings and leaves IsSet as it was. Callers that need the
        /// flag raised go through CreateFrom.
        /// </summary>
        public void CopyFrom(File3dm file)
        {
            var settings = file.Settings;
            ModelAbsoluteTolerance = settings.ModelAbsoluteTolerance;
            ModelAngleToleranceRadians = settings.ModelAngleToleranceRadians;
            ModelRelativeTolerance = settings.ModelRelativeTolerance;
            ModelUnitSystem = settings.ModelUnitSystem;
        }

        /// <summary>
        /// Mirror of CopyFrom(File3dm): writes the same four values back into the file's settings.
        /// </summary>
        public void ApplyTo(File3dm file)
        {
            file.Settings.ModelAbsoluteTolerance = ModelAbsoluteTolerance;
            file.Settings.ModelAngleToleranceRadians = ModelAngleToleranceRadians;
            file.Settings.ModelRelativeTolerance = ModelRelativeTolerance;
            file.Settings.ModelUnitSystem = ModelUnitSystem;
        }

        public void CopyFrom(RhinoDoc doc)
        {
            ModelAbsoluteTolerance = doc.ModelAbsoluteTolerance;
            ModelAngleToleranceRadians = doc.ModelAngleToleranceRadians;
            ModelRelativeTolerance = doc.ModelRelativeTolerance;
            ModelUnitSystem = doc.ModelUnitSystem;
        }

        /// <summary>
        /// Writes the four values into the live document, changing its tolerances and units. IsSet
        /// is not checked here.
        /// </summary>
        public void ApplyTo(RhinoDoc doc)
        {
            doc.ModelAbsoluteTolerance = ModelAbsoluteTolerance;
            doc.ModelAngleToleranceRadians = ModelAngleToleranceRadians;
            doc.ModelRelativeTolerance = ModelRelativeTolerance;
            doc.ModelUnitSystem = ModelUnitSystem;
        }

#pragma warning disable 618
        private void LoadAllLayers(RhinoDoc doc)
        {
            var layers = doc.Layers;
            foreach (Layer layer in layers)
            {
            }
        }
#pragma warning restore 618

        /// <summary>
        /// Raises IsSet when called through IExtensibleSettingPostInit and changes nothing else.
        /// </summary>
        public void PostInit()
        {
            IsSet = true;
        }
    }
}
