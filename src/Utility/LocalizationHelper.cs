using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Pancake.Interfaces;
using Pancake.UI;

namespace Pancake.Utility
{
    internal static class LocalizationHelper
    {
        private static readonly HashSet<Guid> AskedDocuments = new HashSet<Guid>();

        /// <summary>
        /// The localized name, or the type name when there is none.
        /// </summary>
        public static string GetDisplayName<T>(T obj) where T : IGH_ActiveObject, IPancakeDocObject
        {
            var name = obj.LocalizedName?.Trim();
            return string.IsNullOrEmpty(name) ? obj.GetType().Name : name;
        }

        public static string GetDisplayDescription<T>(T obj) where T : IGH_ActiveObject, IPancakeDocObject
            => obj.LocalizedDescription?.Trim() ?? string.Empty;

        /// <summary>
        /// When the canvas shows a document holding Pancake objects saved in another language, the
        /// user is asked once per document whether their names should be refreshed.
        /// </summary>
        public static void RegisterDocumentEvents(GH_Canvas canvas)
        {
            canvas.DocumentChanged += OnDocumentChanged;
        }

        private static void OnDocumentChanged(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e)
        {
            var doc = e.NewDocument;
            if (doc == null || !AskedDocuments.Add(doc.DocumentID)) return;

            var current = GlobalizationResolver.CurrentLanguageTraits;
            var foreign = doc.Objects.OfType<IPancakeDocObject>()
                .Where(o => !string.IsNullOrEmpty(o.LastSaveLocalization) && o.LastSaveLocalization != current)
                .ToList();
            if (foreign.Count == 0 || !UiHelper.AskYesNo(Strings.RefreshLocalizedNamesYesNo)) return;

            foreach (var obj in foreign)
                obj.Helper.RefreshLocalizationAppearance();
            doc.DestroyAttributeCache();
            Instances.RedrawCanvas();
        }
    }
}
