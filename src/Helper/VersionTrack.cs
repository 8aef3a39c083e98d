/*
 * Keeps an edit history inside the documents themselves: for Grasshopper as the text of a
 * near-invisible scribble whose first line is [PancakeVersion], and for Rhino as the
 * Pancake/VersionTrack entry in the document's string table. WatermarkString parses that text, an
 * identifier line followed by action, seconds-since-epoch and author lines, and returns it with a
 * fresh modified stamp. RegisterChangeEvent wires Rhino open, save and new events and the canvas
 * document switch. A document switch enables tracking only for a document that already has a
 * watermark scribble, and later object additions or deletions rewrite that scribble at most once a
 * minute. ShowVersionHistory turns both histories into a report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Pancake.Dataset;
using Pancake.UI;
using Pancake.Utility;
using Pancake.GH.Tweaks;
using Grasshopper.Kernel.Special;
using Rhino;

#pragma warning disable RCS1213
// ReSharper disable UseObjectOrCollectionInitializer
// ReSharper disable InconsistentNaming
namespace Pancake.Helper
{
    class VersionTrack
    {
        internal class VersionEntry
        {
            public DateTime UtcTime;
            public string Action;
            public string Author;
            public VersionEntry(DateTime utc, string action, string author)
            {
                this.UtcTime = utc;
                this.Action = action;
                this.Author = author;
            }
        }
        /// <summary>
        /// Lists each entry as local long date and time, author and action, joined by CRLF plus
        /// four spaces, then the last modification time and, for an existing file, how the disk
        /// time compares to it.
        /// </summary>
        private static string AnalyzeVersionTree(IList<VersionEntry> versions, string filepath = "")
        {
            var result = "";
            var time = versions
                .Select(x => x.UtcTime)
                .OrderByDescending(x => x)
                .Select(x => x)
                .FirstOrDefault();
            // An empty list gives FirstOrDefault's DateTime default, so _lastModified is used;
            // otherwise the later of the newest entry and _lastModified wins.
            if (time == default) time = _lastModified; // if the UtcTime is null use the current modified time;else use the newer time
            else if (_lastModified > time) time = _lastModified;
            result += string.Join("\r\n    ", versions.Select(x =>
                x.UtcTime.ToLocalTime().ToLongDateString() + @" " +x.UtcTime.ToLocalTime().ToLongTimeString() + @", " +x.Author + @", " + x.Action)) + "\r\n\r\n";
            result += "    " + Strings.LastModification + @": " + time.ToLocalTime().ToLongDateString() + @" " +
                      time.ToLocalTime().ToLongTimeString() + "\r\n";
            // File.Exists is false for an empty path, so an unsaved document skips the disk
            // comparison.
            if (File.Exists(filepath))
            {
                try
                {
                    // The disk write time is local, so the history time is converted first. A
                    // negative difference means the disk file is older, and more than 600 seconds
                    // (15 minutes, say) means the disk file is newer; 0 to 600 seconds counts as
                    // synced.
                    var distance = File.GetLastWriteTime(filepath) - time.ToLocalTime();
                    if (distance.TotalSeconds < 0) result += Strings.VersionTrack_AnalyzeVersionTree_NewerThanDisk;
                    else if (distance.TotalSeconds > 600)
                        result += string.Format(Strings.VersionTrack_AnalyzeVersionTree_NewerThanHistory, distance);
                    else result += Strings.VersionTrack_AnalyzeVersionTree_Synced;
                }
                catch (Exception) { result += Strings.VersionTrack_AnalyzeVersionTree_DontKnowModificationTime; }
            }
            result += "\r\n";
            return result;
        }

        internal static void ShowVersionHistory()
        {
            string summary = "";
            var doc = Instances.ActiveCanvas?.Document;
            string filepath = "";
            if (doc != null && doc.FilePath != "") filepath = doc.FilePath;
            // Each section is added only for a side whose tracking is enabled; with neither
            // enabled, the no-information note is used, and the final note is always appended.
            if (Enabled)
            {
                summary += Strings.VersionTrack_ShowVersionHistory_HistoryGH;
                summary += AnalyzeVersionTree(_ghWaterMark.GetVersionHistory(), filepath);
            }

            if (EnabledRhino)
            {
                summary += Strings.VersionTrack_ShowVersionHistory_HistoryRhino;
                summary += AnalyzeVersionTree(_rhinoWaterMark.GetVersionHistory(), RhinoDocServer.ActiveDoc.Path);
            }

            if (summary == "")
            {
                summary += Strings.VersionTrack_ShowVersionHistory_NoVerInfoFound;
            }
            summary += Strings.VersionTrack_ShowVersionHistory_FinalNote;
            Presenter.ShowReportWindow(summary, false);
        }

        internal static void RegisterChangeEvent(GH_Canvas canvas)
        {
            RhinoDoc.EndOpenDocument += RhinoDocOpenEvent;
            RhinoDoc.BeginSaveDocument += RhinoDocSaveEvent;
            RhinoDoc.NewDocument += RhinoNewDocEvent;
            canvas.DocumentChanged += RegisterDocModifiedEvent;
        }
        private static void RhinoNewDocEvent(object sender, Rhino.DocumentEventArgs e)
        {
            _rhinoWaterMark.Clear();
            _rhinoWaterMark.InitExisting("");
            EnabledRhino = false;
            Presenter.SetWatermarkStatusRhino(EnabledRhino);
        }
        private static void RhinoDocOpenEvent(object sender, DocumentOpenEventArgs e)
        {
            var rhinoDoc = e.Document;
            _rhinoWaterMark.Clear();
            bool Exist = false;
            // Tracking turns on only when the opened document already holds a Pancake section with
            // a VersionTrack entry; parsing that text may append an open record for a different
            // author.
            if (Array.IndexOf(rhinoDoc.Strings.GetSectionNames(), "Pancake") != -1)
            {
                if (Array.IndexOf(rhinoDoc.Strings.GetEntryNames("Pancake"), "VersionTrack") != -1)
                {
                    Exist = true;
                    _rhinoWaterMark.InitExisting(rhinoDoc.Strings.GetValue("Pancake", "VersionTrack"));
                }
            }
            if (!Exist)
            {
                _rhinoWaterMark.InitExisting("");
            }
            EnabledRhino = Exist;
            Presenter.SetWatermarkStatusRhino(EnabledRhino);
        }
        private static void RhinoDocSaveEvent(object sender, DocumentSaveEventArgs e)
        {
            var rhinoDoc = e.Document;
            // The stored text comes from GetCurrent, so each save carries a modified stamp with
            // the save time, and the next save overwrites it, while the in-memory base text stays
            // unchanged.
            if (VersionTrack.EnabledRhino)
            {
                rhinoDoc.Strings.SetString("Pancake", "VersionTrack", _rhinoWaterMark.GetCurrent());
            }
        }
        private static void RegisterDocModifiedEvent(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e)
        {
            if (e.OldDocument != null)
            {
                e.OldDocument.ObjectsAdded -= DocumentChanged;
                e.OldDocument.ObjectsDeleted -= DocumentChanged;
            }

            // Nested documents are skipped entirely and get no handlers; a top-level document
            // first drops the cached scribble and the history of the previous document.
            if (e.NewDocument == null || e.NewDocument.Nested) return;
            _infoChunk = null;
            _ghWaterMark.Clear();
            // Tracking turns on only if a watermark scribble already exists; EnsureWatermark then
            // adopts it and parses its text.
            Enabled = HasWatermark(e.NewDocument);
            Presenter.SetWatermarkStatus(Enabled);
            if (Enabled)
            {
                using (new GhDocLock(e.NewDocument, true))
                {
                    EnsureWatermark(e.NewDocument);
                }
            }

            e.NewDocument.ObjectsAdded += DocumentChanged;
            e.NewDocument.ObjectsDeleted += DocumentChanged;
        }

        private static void DocumentChanged(object sender, GH_DocObjectEventArgs e)
        {
            if (!Enabled) return;

            var doc = e.Document;
            if (doc == null) return;
            using (new GhDocLock(doc, false))
            {
                // Limits rewrites to one per minute. _lastModified starts at the epoch, so the
                // first change always passes; the field is shared by all documents and also feeds
                // AnalyzeVersionTree.
                if ((DateTime.UtcNow - _lastModified).TotalSeconds > 60.0)
                {
                    _lastModified = DateTime.UtcNow;
                    EnsureWatermark(doc);
                    _infoChunk.Text = _ghWaterMark.GetCurrent();
                }
            }
        }
        internal static bool HasWatermark(GH_Document ghDoc)
        {
            return ghDoc.Objects
                .OfType<GH_Scribble>()
                .Any(docObj => _ghWaterMark.CheckString(docObj.Text));
        }

        internal static void EnsureWatermark(GH_Document ghDoc)
        {
            // Without a cached scribble, the first one whose text starts with the identifier is
            // adopted and parsed, and a new one is created only if none exists.
            if (_infoChunk == null)
            {
                foreach (var docObj in ghDoc.Objects)
                {
                    if (!(docObj is GH_Scribble scribble)) continue; // find chunk with info
                    if (!_ghWaterMark.CheckString(scribble.Text)) continue;

                    _infoChunk = scribble;
                    _ghWaterMark.InitExisting(_infoChunk.Text);
                    break;
                }

                if (_infoChunk != null) return; // exit if chunk already exists, otherwise create a new watermark

                // A 0.0001 font size keeps the scribble practically invisible; a size below 0.1 is
                // what RemoveWatermark and IsPancakeWatermarkObject test for.
                _infoChunk = new GH_Scribble() { Font = new Font("Arial", 0.0001f) };
                _ghWaterMark.InitExisting("");
                _infoChunk.Text = _ghWaterMark.GetCurrent();
                ghDoc.AddObject(_infoChunk, false, int.MaxValue);
            }
            else
            {
                // A cached scribble that no longer belongs to any document, for example after the
                // user deleted it, is added back.
                if (_infoChunk.OnPingDocument() == null)
                    ghDoc.AddObject(_infoChunk, false, int.MaxValue);
            }
        }

        /// <summary>
        /// should used under the event handler of click to eliminate changes
        /// </summary>
        internal static void RemoveWatermark()
        {
            var canvas = Instances.ActiveCanvas;
            var doc = canvas?.Document;
            if (doc == null) return;
            using (new GhDocLock(doc, true))
            {
                List<IGH_DocumentObject> removeObj = new List<IGH_DocumentObject>();
                foreach (var o in doc.Objects)
                {
                    // For non-scribbles fontSize is null, and a lifted comparison with null is
                    // false, so the cast in the second operand is reached only for scribbles.
                    float? fontSize = (o as GH_Scribble)?.Font.Size;
                    if (fontSize < 0.1 && _ghWaterMark.CheckString((o as GH_Scribble).Text))
                        removeObj.Add(o);
                }
                doc.RemoveObjects(removeObj, false);
            }
        }

        public static bool IsPancakeWatermarkObject(GH_Scribble scribble)
        {
            // A null scribble or font gives a null size, read here as 0, and then
            // CheckString(null) returns false, so null input yields false.
            float? fontSize = scribble?.Font?.Size;
            if (fontSize.GetValueOrDefault() < 0.1)
                return _ghWaterMark.CheckString(scribble?.Text);
            return false;
        }
        public static void RemoveWatermarkRhino()
        {
            _rhinoWaterMark.Clear();
            RhinoDocServer.ActiveDoc.Strings.SetString("Pancake", "VersionTrack", "");
        }
        private static DateTime _lastModified = new DateTime(2018, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static WatermarkString _ghWaterMark = new WatermarkString("[PancakeVersion]");
        private static WatermarkString _rhinoWaterMark = new WatermarkString("[PancakeVersionRhino]");
        internal static bool Enabled = false;
        internal static bool EnabledRhino = false;
        private static GH_Scribble _infoChunk = null;
        internal class WatermarkString
        {
            private readonly string _identifier;
            private string[] _verTextArr;
            /// <summary>
            /// Times are stored as seconds since this UTC epoch, written in invariant culture, so
            /// the decimal separator is always a dot.
            /// </summary>
            private readonly DateTime _epoch = new DateTime(2018, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            /// <summary>
            /// Base text: the identifier line plus the kept records, each line ending in CRLF;
            /// GetCurrent appends a modified record to it without changing it.
            /// </summary>
            private string _existing = "";
            internal WatermarkString(string identifier)
            {
                _identifier = identifier;
                _existing = _identifier + "\r\n";
            }

            internal void Clear()
            {
                _verTextArr = new string[] { };
                _existing = _identifier + "\r\n";
            }
            internal List<VersionEntry> GetVersionHistory()
            {
                var versions = new List<VersionEntry>();
                // Index 0 is the identifier, and complete triples of action, seconds and author
                // follow; for example, [id, create_new, 12.5, X] yields one entry at the epoch
                // plus 12.5 seconds.
                if (_verTextArr == null || _verTextArr.Length <= 1)
                    return versions;
                for (var i = 1; i < _verTextArr.Length; i += 3)
                {
                    versions.Add(new VersionEntry(
                        _epoch.AddSeconds(Convert.ToDouble(_verTextArr[i + 1], CultureInfo.InvariantCulture)),
                        _verTextArr[i], _verTextArr[i + 2]));
                }
                return versions;
            }
            internal bool CheckString(string verText)
            {
                if (verText == null) return false;
                return verText.StartsWith(_identifier);
            }
            /// <summary>
            /// Three CRLF-terminated lines: the action, the seconds since the epoch, and the author
            /// from ProjectHelper.
            /// </summary>
            internal string Timestamp(string action) =>
                action +
                "\r\n" +
                DateTime.UtcNow.Subtract(_epoch).TotalSeconds.ToString(CultureInfo.InvariantCulture) +
                "\r\n" +
                ProjectHelper.Author +
                "\r\n";
            internal string New() =>
                _identifier +
                "\r\n" +
                Timestamp("create_new");

            internal void InitExisting(string verText)
            {
                _verTextArr = verText.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var len = _verTextArr.Length;
                /* Layout of the version records - new lines appended
                 * --- pre ---
                 * open
                 * 0
                 * author
                 * modified
                 * 12312
                 * author
                 * --- post ---
                 */
                if (len < 4) // not enough records
                {
                    // Fewer than four lines cannot hold the identifier plus one full record (an
                    // empty string gives zero lines), so a new create_new history replaces it.
                    _existing = New();
                    _verTextArr = _existing.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    return;
                }
                // If the last record is by the current author, no open record is added. For
                // example, with author A, [id, create_new, 10, A, modified, 50, A] keeps only its
                // first four lines, so the next GetCurrent replaces the old modified stamp instead
                // of adding another.
                if (_verTextArr[len - 1] == ProjectHelper.Author)
                {
                    if (_verTextArr[len - 3] == "modified")
                    {
                        _existing = string.Join("\r\n", _verTextArr, 0, len - 3) + "\r\n";
                    }
                    else
                    {
                        _existing = string.Join("\r\n", _verTextArr) + "\r\n"; // because the action "open" is always least important
                    }
                }
                else
                {
                    // Text whose last record is by another author is kept whole, and an open
                    // record for the current author is appended.
                    _existing = string.Join("\r\n", _verTextArr) + "\r\n" + Timestamp("open");
                }
            }
            internal string GetCurrent() => _existing + Timestamp("modified");
        }
    }
}
