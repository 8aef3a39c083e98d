namespace Pancake.PancakeMgr
{
    /// <summary>
    /// A part of the plug-in that can be switched on or off. <see cref="FeatureManager"/> loads each
    /// enabled feature once, at the stage it asks for.
    /// </summary>
    public abstract class Feature
    {
        public abstract FeatureManager.LoadStage GetExpectedLoadStage();
        public abstract string GetName();
        public abstract bool IsEffective();
        public abstract void OnLoad();
        public abstract void OnUnload();
        public virtual bool IsDefaultEnabled() => true;
    }
}
