using System;
using System.Collections.Generic;
using System.Linq;
using Pancake.Dataset;

namespace Pancake.PancakeMgr
{
    /// <summary>
    /// Finds the <see cref="Feature"/> classes of the plug-in and loads the enabled ones. A feature
    /// is enabled by the config key "Feature:" + its name, or by its own default.
    /// </summary>
    public class FeatureManager
    {
        public enum LoadStage
        {
            PreUI,
            UI,
        }

        private readonly List<Feature> _features = new List<Feature>();

        public void LoadFeatures()
        {
            var types = typeof(Feature).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(Feature)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);
            foreach (var type in types)
                _features.Add((Feature)Activator.CreateInstance(type));
        }

        public void ProcessStartupHook(LoadStage stage)
        {
            foreach (var feature in _features)
            {
                if (feature.GetExpectedLoadStage() == stage && IsEnabled(feature))
                    feature.OnLoad();
            }
        }

        private static bool IsEnabled(Feature feature)
            => Config.Read(ConfigPrefix + feature.GetName(), feature.IsDefaultEnabled());

        private const string ConfigPrefix = "Feature:";
    }
}
