/*
 * Gives each component its display names, exposure and icon through a localization helper created
 * in the constructor, and routes parameter registration through the AddParam overloads.
 * Grasshopper's RegisterInputParams and RegisterOutputParams are sealed here. Each sets a flag
 * saying which side is being registered and then calls the derived RegisterInputs or
 * RegisterOutputs. Register uses that flag to add every parameter to the right side and returns
 * its index there. Typed overloads give Boolean, string and integer parameters a persistent
 * default, and further helpers resolve text encodings and stop solutions in untrusted mode.
 */
using System;
using System.Drawing;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Pancake.Dataset;
using Pancake.Interfaces;
using Pancake.Utility;

namespace Pancake.Component
{
    /// <summary>
    /// Base of every Pancake component. Parameters are added by key; their names come from
    /// <see cref="ParamIdentifiers"/>, and the component's own names from the Localized* members.
    /// </summary>
    public abstract class PancakeComponent : GH_Component, IPancakeDocObject
    {
        public abstract string LocalizedName { get; }
        public abstract string LocalizedDescription { get; }

        protected PancakeComponent() : base(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty)
        {
            // The helper is built from this instance in the constructor, so Exposure and the
            // Helper property can rely on it being set.
            _localizedDocObjectHelper = LocalizedDocObjectHelper.CreateFrom(this);
        }

        public virtual string LocalizedNickname => GetType().Name;
        /// <summary>
        /// Null until SaveCurrentLangIfNot stores the current language traits. After that, the
        /// first stored value is kept.
        /// </summary>
        public string LastSaveLocalization => GetValue(SettingLastSaveLocal, (string)null);
        public virtual bool Obsecure => false;
        public virtual bool NotBetaComponent => false;

        /// <summary>
        /// Components only meant for debugging stay hidden outside developer mode.
        /// </summary>
        protected virtual bool DebugOnly => false;

        /// <summary>
        /// Outside developer mode, a debug-only component is hidden whatever exposure the helper
        /// gives.
        /// </summary>
        public override GH_Exposure Exposure
            => DebugOnly && !Config.DevMode ? GH_Exposure.hidden : _localizedDocObjectHelper.Exposure;

        ILocalizedDocObjectHelper IPancakeDocObject.Helper => _localizedDocObjectHelper;

        void IPancakeDocObject.SaveCurrentLangIfNot()
        {
            if (string.IsNullOrEmpty(LastSaveLocalization))
                SetValue(SettingLastSaveLocal, GlobalizationResolver.CurrentLanguageTraits);
        }

        protected virtual Bitmap LightModeIcon => null;

        protected override Bitmap Icon
            => DocObjectIconUtility.TranslateLightModeIcon(this, LightModeIcon, _isCreatedInRibbonTab);

        public override void AddedToDocument(GH_Document document)
        {
            // The flag starts true and becomes false once the component is added to a document. It
            // is passed to the icon translation.
            _isCreatedInRibbonTab = false;
            base.AddedToDocument(document);
        }

        protected abstract void RegisterInputs();
        protected abstract void RegisterOutputs();

        protected sealed override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Set before RegisterInputs, so every AddParam call inside it goes to the input side.
            _registeringInputs = true;
            RegisterInputs();
        }

        protected sealed override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            _registeringInputs = false;
            RegisterOutputs();
        }

        /// <summary>
        /// The parameter added last by any AddParam overload.
        /// </summary>
        protected IGH_Param LastAddedParameter { get; private set; }

        protected int AddParam(string key, GH_ParamAccess access) => AddParam<Param_GenericObject>(key, access);

        protected int AddParam<TParam>(string key, GH_ParamAccess access = GH_ParamAccess.item) where TParam : IGH_Param, new()
            => Register(new TParam(), key, access);

        /// <summary>
        /// The Boolean, string and integer overloads set the default as persistent data before
        /// registering. For example, AddParam("overwrite", false) gives an Overwrite input that
        /// defaults to false.
        /// </summary>
        protected int AddParam(string key, bool defaultValue, GH_ParamAccess access = GH_ParamAccess.item)
        {
            var param = new Param_Boolean();
            param.SetPersistentData(new GH_Boolean(defaultValue));
            return Register(param, key, access);
        }

        protected int AddParam(string key, string defaultValue, GH_ParamAccess access = GH_ParamAccess.item)
        {
            var param = new Param_String();
            param.SetPersistentData(new GH_String(defaultValue));
            return Register(param, key, access);
        }

        protected int AddParam(string key, int defaultValue, GH_ParamAccess access = GH_ParamAccess.item)
        {
            var param = new Param_Integer();
            param.SetPersistentData(new GH_Integer(defaultValue));
            return Register(param, key, access);
        }

        /// <summary>
        /// Adds to the side being registered and returns the new parameter's index on that side.
        /// </summary>
        private int Register(IGH_Param param, string key, GH_ParamAccess access)
        {
            // Names come from the key: overwrite gives Overwrite with nickname O. The returned
            // index is the new count minus one, so the first input is 0.
            var (name, nickname, description) = ParamIdentifiers.Describe(key);
            param.Name = name;
            param.NickName = nickname;
            param.Description = description;
            param.Access = access;
            LastAddedParameter = param;

            if (_registeringInputs)
            {
                Params.RegisterInputParam(param);
                return Params.Input.Count - 1;
            }

            Params.RegisterOutputParam(param);
            return Params.Output.Count - 1;
        }

        /// <summary>
        /// Adds an error and gives false when no encoding has that name.
        /// </summary>
        protected bool TryGetEncoding(string name, out Encoding encoding)
        {
            // Only ArgumentException is caught, which is what GetEncoding raises for an unknown
            // name. The out value is null on failure.
            try
            {
                encoding = Encoding.GetEncoding(name);
                return true;
            }
            catch (ArgumentException)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, string.Format(Strings.CannotFindTheEncoding0, name));
                encoding = null;
                return false;
            }
        }

        /// <summary>
        /// Stops the solution when the plug-in runs in untrusted mode.
        /// </summary>
        protected void FailInUntrusted()
        {
            if (Config.IsInUntrustedMode)
                throw new InvalidOperationException("Pancake components cannot run in untrusted mode.");
        }

        /// <summary>
        /// _isCreatedInRibbonTab starts true, and _registeringInputs is false until
        /// RegisterInputParams runs.
        /// </summary>
        bool _isCreatedInRibbonTab = true;
        bool _registeringInputs;
        const string SettingLastSaveLocal = "LastSaveLocalization";
        readonly ILocalizedDocObjectHelper _localizedDocObjectHelper;
    }
}
