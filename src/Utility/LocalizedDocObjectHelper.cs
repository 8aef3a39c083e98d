/*
 * Computes and applies how a Pancake document object appears in Grasshopper: its name and nickname
 * (with a beta or deprecated suffix when beta features are on), description, category, subcategory
 * and ribbon exposure. The constructor walks the object's type hierarchy and reads its attributes
 * into flags. It then applies the appearance and calls SaveCurrentLangIfNot. The non-generic
 * factory picks where that walk stops: PancakeComponent for components and GH_ActiveObject for
 * parameters.
 */
using System;

using Pancake.Attributes;
using Pancake.Dataset;
using Pancake.Interfaces;

using Grasshopper.Kernel;

using Pancake.Component;


namespace Pancake.Utility
{
    internal sealed class LocalizedDocObjectHelper<T> : ILocalizedDocObjectHelper
        where T : IGH_ActiveObject, IPancakeDocObject
    {
        const string BetaString = " (beta)";
        const string DeprecatedString = " (deprecated)";

        readonly T _obj;
        bool _isSupported = true;

        /// <summary>
        /// Null until Exposure is first read, then holds that result for good, so a later change to
        /// Config.EnableBetaFeatures alters names on refresh but not visibility.
        /// </summary>
        bool? _shouldBeVisible;

        /// <summary>
        /// _rawSectionName keeps the attribute's section name as written for the "geometry" check;
        /// _sectionName is its GetCategoryString form, used as the subcategory.
        /// </summary>
        string _sectionName = "", _rawSectionName = "";
        /// <summary>
        /// -1 means no ComponentCategoryAttribute has been read yet; the first one found wins.
        /// </summary>
        int _subPanelIndex = -1;
        /// <summary>
        /// _betaObj and _supersededByBetaObj exclude each other: whichever attribute is read first
        /// sets its flag and blocks the other.
        /// </summary>
        bool _betaObj;
        bool _supersededByBetaObj;
        bool _shouldBeVisible_evenIfBetaComponent;

        internal LocalizedDocObjectHelper(T obj, Type baseType)
        {
            _obj = obj;

            var type = obj.GetType();
            // Reads the most-derived type first and excludes baseType itself, so the nearest
            // category attribute wins. Only each type's own attributes are read. Example: C : B :
            // PancakeComponent reads C, then B, then stops. The walk also ends at object if
            // baseType is not an ancestor.
            while (type != baseType)
            {
                ReadAttributes(type);
                type = type.BaseType;
                if (type == null || type == typeof(object))
                    break;
            }

            // Must follow the attribute walk, because the suffixes and subcategory depend on the
            // flags it sets.
            RefreshLocalizationAppearance();
            _obj.SaveCurrentLangIfNot();
        }

        public void RefreshLocalizationAppearance()
        {
            if (Config.EnableBetaFeatures)
            {
                if (_betaObj)
                {
                    _obj.Name = DisplayName + BetaString;
                    _obj.NickName = _obj.LocalizedNickname + BetaString;
                }
                else if (_supersededByBetaObj)
                {
                    _obj.Name = DisplayName + DeprecatedString;
                    _obj.NickName = _obj.LocalizedNickname + DeprecatedString;
                }
                else
                {
                    _obj.Name = DisplayName;
                    _obj.NickName = _obj.LocalizedNickname;
                }
            }
            else
            {
                _obj.Name = DisplayName;
                _obj.NickName = _obj.LocalizedNickname;
            }
            _obj.Description = DisplayDescription;
            _obj.Category = "Pancake";
            _obj.SubCategory = _sectionName;
        }

        /// <summary>
        /// A hidden object reports GH_Exposure.hidden; otherwise the subpanel index, which is -1 if
        /// no category attribute was found, goes to TranslateIndex along with Obsecure.
        /// </summary>
        public GH_Exposure Exposure => !ShouldBeVisible ? GH_Exposure.hidden : ComponentLibrary.TranslateIndex(_subPanelIndex, _obj.Obsecure);

        /// <summary>
        /// Visible only if every version requirement is met, the object is not obsolete, and it is
        /// not beta-only unless beta features are enabled.
        /// </summary>
        bool DetermineShouldBeVisible() =>
            _isSupported && !IsParentObjectObsolete
            && (!IsParentObjectBetaOnly || Config.EnableBetaFeatures);

        bool ShouldBeVisible => _shouldBeVisible ?? (bool)(_shouldBeVisible = DetermineShouldBeVisible());
        bool IsParentObjectBetaOnly => _betaObj || IsParentBetaGeometryObject();

        bool IsParentObjectObsolete => _obj.Obsolete;

        /// <summary>
        /// Objects in the raw "geometry" section count as beta-only unless the component sets
        /// NotBetaComponent or its hierarchy carries VisibleGeometricComponentAttribute. The
        /// comparison is exact and case-sensitive.
        /// </summary>
        bool IsParentBetaGeometryObject()
        {
            if (_rawSectionName != "geometry")
                return false;

            if (_obj is PancakeComponent pancake_componentCandidate)
            {
                if (pancake_componentCandidate.NotBetaComponent)
                    return false;
            }

            if (_shouldBeVisible_evenIfBetaComponent)
                return false;

            return true;
        }

        public bool IsRhinoVerSupported => _isSupported;

        void ReadAttributes(Type type)
        {
            foreach (object o in type.GetCustomAttributes(false))
            {
                if (o is MinimalVersionAttribute minVerAttrib)
                {
                    // Any unmet MinimalVersionAttribute in the hierarchy marks the object
                    // unsupported, and once false it stays false.
                    if (_isSupported)
                        _isSupported = minVerAttrib.SatisfyRequirement();
                }

                else if (o is ComponentCategoryAttribute compCats)
                {
                    if (_subPanelIndex == -1)
                    {
                        _sectionName = ComponentLibrary.GetCategoryString(_rawSectionName = compCats.SectionName);
                        _subPanelIndex = compCats.SubPanelIndex;
                    }
                }

                else if (o is BetaAttribute)
                {
                    if (!_supersededByBetaObj)
                        _betaObj = true;
                }

                else if (o is SupersededByBetaAttribute )
                {
                    if (!_betaObj)
                        _supersededByBetaObj = true;
                }

                else if (o is VisibleGeometricComponentAttribute)
                {
                    _shouldBeVisible_evenIfBetaComponent = true;
                }
            }
        }

        public string DisplayName => LocalizationHelper.GetDisplayName(_obj);
        public string DisplayDescription => LocalizationHelper.GetDisplayDescription(_obj);
    }

    /// <summary>
    /// Any object that is neither an IGH_Component nor an IGH_Param gets a NotSupportedException.
    /// </summary>
    internal class LocalizedDocObjectHelper

    {
        /// <summary>Interface initializer</summary>
        public static ILocalizedDocObjectHelper CreateFrom<T>(T obj)
            where T : IGH_ActiveObject, IPancakeDocObject => obj is IGH_Component ?
            new LocalizedDocObjectHelper<T>(obj, typeof(PancakeComponent)) : obj is IGH_Param ?
            new LocalizedDocObjectHelper<T>(obj, typeof(GH_ActiveObject))
            : throw new NotSupportedException("LocalizedDocObjectHelper failure.");
    }
}
