/*
 * Builds the undo history view for a Grasshopper document. It reads the undo server's undo and
 * redo record lists by property name and merges them into one ordered list. It then passes that
 * list to Presenter.ShowUndoHistoryWindow with the current record's id and CreateDetailedReport,
 * which turns one record into labelled rows. The window's selection callback does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Undo;
using Pancake.Utility;

namespace Pancake.UI
{
    internal static class UndoHistory
    {
        internal static void ShowUndoHistoryUI(GH_Document ghDoc = null)
        {
            // Falls back to the active canvas's document; with neither, nothing is shown.
            var doc = ghDoc ?? Instances.ActiveCanvas?.Document;
            if (doc == null) return;
            var recordsSource = new List<GH_UndoRecord>();
            var server = doc.UndoServer;
            var redo = (List<GH_UndoRecord>) server.GetProperty("RedoRecords", false);
            var undo = (List<GH_UndoRecord>) server.GetProperty("UndoRecords", false);
            // If either list can't be read, a minor error is reported and no window opens.
            if (redo == null || undo == null)
            {
                UiHelper.MinorError("Pancake.UndoHistory.InvalidTable", Strings.CannotRetrieveUndoHistory);
                return;
            }

            if (redo.Count == 0 && undo.Count == 0)
            {
                UiHelper.Information(Strings.UndoRedoHistoryEmpty);
                return;
            }

            recordsSource.AddRange(redo);
            // Only the redo part is reversed, because Reverse runs before the undo records are
            // appended: redo [R1, R2] and undo [U1, U2] give [R2, R1, U1, U2].
            recordsSource.Reverse();
            recordsSource.AddRange(undo);

            // The first undo record counts as current; with no undo records Guid.Empty marks none.
            var current = undo.Count == 0 ? Guid.Empty : undo[0].Guid;
            Presenter.ShowUndoHistoryWindow(recordsSource, current,
                (id, reloadProcedure) => { },
                CreateDetailedReport);
        }
        private static ICollection<KeyValuePair<string, string>> CreateDetailedReport(GH_UndoRecord record)
        {
            var recordList = new List<KeyValuePair<string, string>>();
            recordList.PushRecord(Strings.Name, record.Name);
            recordList.PushRecord(Strings.Time, record.Time.ToString("G"));
            // The undo state shows as Undone; any other state shows as Redone.
            recordList.PushRecord(Strings.State, record.State == GH_UndoState.undo ? Strings.Undone : Strings.Redone);
            // The empty pair gives a blank separator row between the general and the technical
            // fields.
            recordList.PushRecord("", "");
            recordList.PushRecord(Strings.ExpireSolution, record.ExpiresSolution.ToString());
            recordList.PushRecord(Strings.ExpireDisplay, record.ExpiresDisplay.ToString());
            recordList.PushRecord(Strings.Guid, record.Guid.ToString());
            recordList.PushRecord(Strings.ActionCount, record.ActionCount.ToString());
            return recordList;
        }

        private static void PushRecord<T1, T2>(this ICollection<KeyValuePair<T1, T2>> list, T1 name, T2 value)
        {
            list.Add(new KeyValuePair<T1, T2>(name, value));
        }
    }
}
