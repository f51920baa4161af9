/*
 * Shows a modal window listing up to 300 journals from Journal.All(), each with its done, pending
 * and failed counts and a derived state, and lets the user resume, undo or inspect the selected
 * one. Each row keeps its Journal in Tag, and the sel delegate reads it back. The load delegate
 * rebuilds the whole list and runs again after every resume or undo so the counts show the result.
 * Resume runs CopyEngine.Execute and undo runs CopyEngine.Undo, each under ProgressDialog.Run.
 * After an undo the cached scan files are cleared and the change event is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PrivoRa {
    public static class JournalDialog {
        public static void Show(IWin32Window owner) {
            using (Form f = new Form()) {
                f.Text = L.T("שחזור והמשך פעולות"); f.RightToLeft = L.RtlYes; f.Width = Theme.S(1050); f.Height = Theme.S(600);
                f.StartPosition = FormStartPosition.CenterParent; f.Font = Theme.Base; f.BackColor = Theme.Card;
                ListView lv = Ui.List(L.T("תאריך"), 140, L.T("סוג"), 80, L.T("תיאור"), 420, L.T("בוצעו"), 70, L.T("ממתינים"), 80, L.T("נכשלו"), 70, L.T("מצב"), 130);
                lv.Dock = DockStyle.Fill; lv.MultiSelect = false;
                Action load = delegate {
                    lv.Items.Clear();
                    foreach (Journal j in Journal.All().Take(300)) {
                        // Undone takes precedence, then unfinished, which needs both Finished
                        // false and at least one pending item; a journal with Finished false but
                        // zero pending is shown as finished.
                        string state = j.UndoneAll ? L.T("בוטלה") : (!j.Finished && j.CountPending > 0 ? L.T("לא הסתיימה") : L.T("הסתיימה"));
                        ListViewItem it = new ListViewItem(new string[] { Fmt.DateTime(j.Created), j.TypeName, j.Title,
                            j.CountDone.ToString(), j.CountPending.ToString(), j.CountFailed.ToString(), state });
                        it.Tag = j;
                        // The colour is chosen by comparing the localized text, so this must use
                        // the same L.T key as the unfinished branch above.
                        if (state == L.T("לא הסתיימה")) it.ForeColor = Theme.Warning;
                        lv.Items.Add(it);
                    }
                };
                load();
                // Returns null when nothing is selected; with MultiSelect off at most one item can
                // be selected.
                Func<Journal> sel = delegate { return lv.SelectedItems.Count == 0 ? null : (Journal)lv.SelectedItems[0].Tag; };
                FlowLayoutPanel buttons = Ui.Row(
                    Ui.Button(L.T("המשך פעולה שנעצרה"), "success", delegate {
                        // Resume is refused for delete journals and for journals with nothing
                        // pending, and the same hint is shown for every refusal.
                        Journal j = sel(); if (j == null || j.CountPending == 0 || j.Type == "delete") { Ui.Info(f, L.T("בחר פעולה שלא הסתיימה (לא מחיקה).")); return; }
                        OpReport rep = ProgressDialog.Run<OpReport>(f, L.T("ממשיך..."), true, delegate(ProgressDialog d) {
                            // Each OpProgress from the engine is forwarded to the dialog so it can
                            // display the running counts.
                            return CopyEngine.Execute(j, d.Control, delegate(OpProgress p) { d.ReportOp(L.T("ממשיך"), p); });
                        });
                        // A null report shows nothing, but the list is still reloaded.
                        if (rep != null) Ui.Info(f, rep.Summary(L.T("הועתקו")));
                        load();
                    }),
                    Ui.Button(L.T("בטל פעולה (החזר למצב הקודם)"), "primary", delegate {
                        // A journal that is already fully undone is ignored without a message.
                        Journal j = sel(); if (j == null || j.UndoneAll) return;
                        string note = j.Type == "delete" ? L.T("קבצים שהועברו להסגר יחזרו למקומם. קבצים שנמחקו לסל המיחזור משחזרים מסל המיחזור עצמו.") : L.T("קבצים שהועברו יחזרו למקומם המקורי. עותקים שנוצרו יועברו לסל המיחזור, רק אם המקור עדיין קיים ולא השתנה.");
                        if (!Ui.Ask(f, L.T("לבטל את הפעולה '") + j.Title + "'?\n" + note, false)) return;
                        string r = ProgressDialog.Run<string>(f, L.T("מחזיר..."), false, delegate { return CopyEngine.Undo(j); });
                        if (r != null) Ui.Info(f, r);
                        if (j.Type == "delete") {
                            // Undo does not bring back items sent to the recycle bin, so the bin
                            // is opened when any such item exists so the user can restore them
                            // there.
                            if (j.Items.Any(delegate(JournalItem i) { return i.Action == "delete-recycle"; })) Ui.OpenRecycleBin();
                        }
                        // The cached scan may list files that the undo moved, so AppState.Files is
                        // cleared and RaiseChanged lets other pages react.
                        load(); AppState.Files = null; AppState.RaiseChanged();
                    }),
                    Ui.Button(L.T("שגיאות"), "secondary", delegate {
                        Journal j = sel(); if (j == null) return;
                        // Only the first 30 failed items are listed, each as its source path with
                        // the error on an indented second line.
                        List<string> errs = j.Items.Where(delegate(JournalItem i) { return i.Status == JournalStatus.Failed; }).Take(30).Select(delegate(JournalItem i) { return i.Source + "\n   " + i.Error; }).ToList();
                        Ui.Info(f, errs.Count == 0 ? L.T("אין שגיאות בפעולה הזו.") : string.Join("\n", errs));
                    }),
                    Ui.Button(L.T("סל המיחזור"), "secondary", delegate { Ui.OpenRecycleBin(); }));
                buttons.Dock = DockStyle.Bottom;
                // The button row is added after the list, so it docks to the bottom edge first and
                // the list fills the space that remains.
                f.Controls.Add(lv); f.Controls.Add(buttons);
                f.ShowDialog(owner);
            }
        }
    }
}
