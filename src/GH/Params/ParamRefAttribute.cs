using System;
using System.Collections.Generic;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;
using Pancake.GH.Attribute;
using Pancake.Interfaces;
using Pancake.Utility;

namespace Pancake.GH.Params
{
    /// <summary>
    /// Goo around a table-entry attribute. Text is the name or source keyword the value was made
    /// from (null for a definition built in Grasshopper); only Text is saved, and the parameter
    /// turns it back into the attribute when the document is read.
    /// </summary>
    public sealed class RefAttributeGoo<TAttr> : GH_Goo<TAttr> where TAttr : class, ILazyAttribute
    {
        public RefAttributeGoo()
        {
        }

        public RefAttributeGoo(TAttr value, string text)
        {
            m_value = value;
            Text = text;
        }

        public string Text { get; private set; }

        public override bool IsValid => m_value != null;
        public override string TypeName => "Table reference";
        public override string TypeDescription => "A document table entry given by name or by definition.";

        public override IGH_Goo Duplicate() => new RefAttributeGoo<TAttr>(m_value, Text);

        public override string ToString() => m_value?.ToString() ?? "Null " + TypeName;

        public override object ScriptVariable() => m_value;

        public override bool Write(GH_IWriter writer)
        {
            if (Text != null)
                writer.SetString(StorageText, Text);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            Text = reader.ItemExists(StorageText) ? reader.GetString(StorageText) : null;
            return true;
        }

        private const string StorageText = "Text";
    }

    /// <summary>
    /// Parameter of a table entry (linetype, hatch pattern, annotation style...) given by name or by
    /// a definition built in Grasshopper; it is resolved or created in the export target later.
    /// </summary>
    public abstract class ParamRefAttribute<TAttr, TVirt> : PancakeParam<RefAttributeGoo<TAttr>>
        where TAttr : LazyAttribute<TVirt>
        where TVirt : IVirtualDefinition
    {
        protected abstract TAttr FromName(string name);
        protected abstract TAttr FromValue(TVirt value);

        /// <summary>
        /// Names of the entries in the active document, or null without one.
        /// </summary>
        protected abstract IEnumerable<string> GetInDocRefIds();

        protected virtual TAttr FromText(string text) => FromName(text);

        protected virtual string ToText(TAttr attr) => attr.IsReferenced ? attr.ReferenceIdentifier : null;

        protected override RefAttributeGoo<TAttr> InstantiateT() => new RefAttributeGoo<TAttr>();

        protected override RefAttributeGoo<TAttr> PreferredCast(object data)
        {
            if (GooHelper.TryGetOrCastToInstance(data, out TAttr attr))
                return new RefAttributeGoo<TAttr>(attr, ToText(attr));

            if (GooHelper.TryGetOrCastToInstance(data, out TVirt value))
                return new RefAttributeGoo<TAttr>(FromValue(value), null);

            if (GooHelper.TryGetOrCastToInstance(data, out string text) && !string.IsNullOrEmpty(text))
                return new RefAttributeGoo<TAttr>(FromText(text), text);

            return null;
        }

        public override bool Read(GH_IReader reader)
        {
            var result = base.Read(reader);
            foreach (var goo in PersistentData)
            {
                if (goo != null && goo.Value == null && goo.Text != null)
                    goo.Value = FromText(goo.Text);
            }

            return result;
        }
    }

    /// <summary>
    /// Adds the "ByParent" and "ByLayer" sources to the name or definition.
    /// </summary>
    public abstract class ParamRefAttributeWithSource<TAttr, TVirt, TSrcEnum> : ParamRefAttribute<TAttr, TVirt>
        where TAttr : LazyAttributeWithSource<TVirt, TSrcEnum>
        where TVirt : IVirtualDefinition
        where TSrcEnum : struct, Enum
    {
        protected abstract TAttr ValByParent { get; }
        protected abstract TAttr ValByLayer { get; }

        protected override TAttr FromText(string text)
        {
            var keyword = text.Trim();
            if (string.Equals(keyword, UniversalSourceParameter.FromParent.ToFriendlyString(), StringComparison.OrdinalIgnoreCase))
                return ValByParent;
            if (string.Equals(keyword, UniversalSourceParameter.FromLayer.ToFriendlyString(), StringComparison.OrdinalIgnoreCase))
                return ValByLayer;
            return base.FromText(text);
        }

        protected override string ToText(TAttr attr)
        {
            switch (attr.RawSource)
            {
                case UniversalSourceParameter.FromParent:
                case UniversalSourceParameter.FromLayer:
                    return attr.RawSource.ToFriendlyString();
                default:
                    return base.ToText(attr);
            }
        }
    }
}
