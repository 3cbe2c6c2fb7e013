/*
 * Registers the ribbon tab, commands and shortcuts with Navisworks and runs each command by its
 * id. ExecuteCommand checks the license for the copy, capture and .dat commands, opens the other
 * tools directly, and turns any exception into an error toast titled for that command. Copy reads
 * the active selection and scans at most 5000 items for element IDs. It builds either a plain ID
 * list or tab-separated details, puts the text on the clipboard and reports the outcome in a toast
 * owned by the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace FENTAREN.Navisworks.ElementIdGrabber
{
    // The command ids in these attributes are the names ExecuteCommand receives, so each one must
    // equal a constant below.
    [Plugin("ElementIdGrabber", "ZENDEZA",
        DisplayName = "Copy Element ID",
        ToolTip = "Copy the Revit Element ID of the selection for Revit's Select by ID")]
    [RibbonLayout("ElementIdGrabber.xaml")]
    [RibbonTab("ID_FENTAREN_TAB", DisplayName = "FENTAREN")]
    [Command("ID_FENTAREN_COPY_ELEMENT_ID",
        DisplayName = "Copy Element ID",
        Shortcut = "Ctrl+Shift+E",
        ShortcutWindowTypes = "",
        ToolTip = "Copy the Revit Element ID of the selection (Ctrl+Shift+E)",
        ExtendedToolTip = "IDs are de-duplicated and joined with ';', ready to paste into Revit > Manage > Select by ID.")]
    [Command("ID_FENTAREN_COPY_ID_DETAILS",
        DisplayName = "Copy ID + Details",
        Shortcut = "Ctrl+Shift+Alt+E",
        ShortcutWindowTypes = "",
        ToolTip = "Copy ID, name and source file for each selected element (Ctrl+Shift+Alt+E)",
        ExtendedToolTip = "One tab-separated line per element: ID, name, source file. Pastes into Excel as three columns.")]
    [Command("ID_FENTAREN_CAPTURE_COLORS",
        DisplayName = "Capture Color Profile",
        ToolTip = "Turn how this model is colored into an Appearance Profiler profile",
        ExtendedToolTip = "Reads every part's color, finds the property values that explain it (System Abbreviation, Category and so on), and saves a profile plus a .dat anyone can Import into the Appearance Profiler.")]
    [Command("ID_FENTAREN_EXPORT_DAT",
        DisplayName = "Profile to .dat",
        ToolTip = "Save any Appearance Profiler profile as a .dat to share",
        ExtendedToolTip = "The 2026 Appearance Profiler can import a .dat but not export one. Pick a profile and this writes the .dat its Import... button reads.")]
    [Command("ID_FENTAREN_SECTION_PALETTE",
        DisplayName = "Section Palette",
        Shortcut = "Ctrl+Shift+X",
        ShortcutWindowTypes = "",
        ToolTip = "Floating palette with all six section planes and the section box (Ctrl+Shift+X)",
        ExtendedToolTip = "Turn planes on, set their facing, type positions in feet and inches, nudge by a step, box the selection, and save the view, all from one window that stays open.")]
    [Command("ID_FENTAREN_VIEWS_PANE",
        DisplayName = "Views & Markup",
        Shortcut = "Ctrl+Shift+K",
        ShortcutWindowTypes = "",
        ToolTip = "Saved viewpoints, comments and markup in one pane (Ctrl+Shift+K)",
        ExtendedToolTip = "New view saves at once and you type the name in place, no Enter needed. Rename, folders, drag to move, update from the current view, comments with status, and the markup tools with color and thickness.")]
    [Command("ID_FENTAREN_THEME",
        DisplayName = "Theme",
        ToolTip = "Dark, Gray or Light colors for the FENTAREN panes, or your own",
        ExtendedToolTip = "Pick a preset, then change any color (background, buttons, text, accent and so on). The Views and Section panes and the notices update at once, and the choice is remembered.")]
    [Command("ID_FENTAREN_LICENSE",
        DisplayName = "License",
        ToolTip = "Trials and license keys for FENTAREN Element ID, Section and Views",
        ExtendedToolTip = "FENTAREN Element ID, FENTAREN Section and FENTAREN Views each have a free 30-day trial, then need a Gumroad license key (or one bundle key for all three). Capture Color Profile and Profile to .dat come free with any of them. A key works on up to 5 computers.")]
    public class ElementIdGrabberPlugin : CommandHandlerPlugin
    {
        // An id missing from the switch matches no case, so its command does nothing and still
        // returns 0.
        public const string TabId = "ID_FENTAREN_TAB";
        public const string CopyIdCommand = "ID_FENTAREN_COPY_ELEMENT_ID";
        public const string CopyDetailsCommand = "ID_FENTAREN_COPY_ID_DETAILS";
        public const string CaptureColorsCommand = "ID_FENTAREN_CAPTURE_COLORS";
        public const string ExportDatCommand = "ID_FENTAREN_EXPORT_DAT";
        public const string SectionPaletteCommand = "ID_FENTAREN_SECTION_PALETTE";
        public const string ViewsPaneCommand = "ID_FENTAREN_VIEWS_PANE";
        public const string ThemeCommand = "ID_FENTAREN_THEME";
        public const string LicenseCommand = "ID_FENTAREN_LICENSE";

        public override int ExecuteCommand(string name, params string[] parameters)
        {
            try
            {
                switch (name)
                {
                    case CopyIdCommand:
                    case CopyDetailsCommand:
                        // Both copy commands need the ElementId piece; without it the locked
                        // window opens and nothing is copied.
                        if (!License.Has(Piece.ElementId))
                        {
                            LockedWindow.ShowFor(Piece.ElementId, MainWindow());
                        }
                        else
                        {
                            // The command name alone picks the details format.
                            Copy(details: name == CopyDetailsCommand);
                        }
                        break;
                    case CaptureColorsCommand:
                    case ExportDatCommand:
                        if (!License.HasAny())
                        {
                            // Any license or an active trial of any tool runs these two.
                            LockedWindow.ShowFor(Piece.ElementId, MainWindow(), "Capture Color Profile and Profile to .dat come free with any FENTAREN tool. Start a free trial of one to use them.", License.HasAny);
                        }
                        else if (name == CaptureColorsCommand)
                        {
                            // The main window handle is passed as the owner of the windows these
                            // calls open.
                            ColorCapture.Run(MainWindow());
                        }
                        else
                        {
                            ColorCapture.ExportProfileToDat(MainWindow());
                        }
                        break;
                    case SectionPaletteCommand:
                        // The section, views, theme and license commands run with no license check
                        // here.
                        SectionPane.Toggle();
                        break;
                    case ViewsPaneCommand:
                        ViewsPane.Toggle();
                        break;
                    case ThemeCommand:
                        ThemeWindow.ShowFor(MainWindow());
                        break;
                    case LicenseCommand:
                        LicenseWindow.ShowFor(MainWindow());
                        break;
                }
            }
            catch (Exception ex)
            {
                // The title is chosen by command name, and any name not listed, including both
                // copy commands, gets "Copy Element ID failed."; Line2 carries the exception
                // message.
                Toast.Show(new ToastMessage
                {
                    Line1 = name == CaptureColorsCommand ? "Capture Color Profile failed." : name == ExportDatCommand ? "Profile to .dat failed." : name == SectionPaletteCommand ? "Section Palette failed." : name == ViewsPaneCommand ? "Views & Markup failed." : name == ThemeCommand ? "Theme failed." : name == LicenseCommand ? "License failed." : "Copy Element ID failed.",
                    Line2 = ex.Message,
                    Kind = ToastKind.Error
                }, MainWindow());
            }
            // The return value is 0 on every path, including after an error.
            return 0;
        }

        // Every command is reported as always enabled, even with no document open; Copy handles
        // that case itself.
        public override CommandState CanExecuteCommand(string name) => new CommandState(true);

        private static void Copy(bool details)
        {
            IntPtr owner = MainWindow();

            Document doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // A missing or clear document gives a null selection, which the next check reports in
            // the same way as an empty one.
            ModelItemCollection sel = doc == null || doc.IsClear ? null : doc.CurrentSelection.SelectedItems;
            if (sel == null || sel.Count == 0)
            {
                Toast.Show(IdFormat.NothingSelected(), owner);
                return;
            }

            // The second argument caps how many items the scan reads.
            ScanResult scan = IdResolver.Scan(sel, 5000);
            // A capped scan cannot tell a capped selection from a big one, and the line now says both.
            string capNote = scan.Capped ? IdFormat.CapNote(scan.Scanned, scan.Selected) : null;

            List<long> ids;
            string text;
            if (details)
            {
                // Details keeps one entry per distinct element, and the ID list is taken from
                // those entries so the count matches the copied lines.
                List<FoundId> items = IdFormat.DistinctElements(scan.Found);
                ids = items.Select(r => r.Id).ToList();
                text = IdFormat.BuildDetails(items);
            }
            else
            {
                // The plain format de-duplicates the IDs themselves.
                ids = IdFormat.DistinctIds(scan.Found);
                text = IdFormat.BuildIdList(ids);
            }

            // The result message is built before the clipboard is touched, and the clipboard check
            // may replace it.
            ToastMessage message = IdFormat.Result(ids, scan.Found, scan.Missing, capNote);

            // A clipboard that rejected the text must not be reported as holding it.
            if (ids.Count > 0 && !ClipboardHelper.TrySetText(text))
            {
                // An empty ID list never reaches the clipboard, so the result message stands as
                // built.
                message = new ToastMessage
                {
                    Line1 = "Clipboard is busy. Nothing was copied.",
                    Line2 = "Another app is holding it. Try again.",
                    Kind = ToastKind.Error
                };
            }

            Toast.Show(message, owner);
        }

        /// <summary>Hwnd of the Navisworks main window, for owning the toast.</summary>
        private static IntPtr MainWindow()
        {
            try
            {
                // Any exception from the GUI access, or a null window, gives IntPtr.Zero as the
                // owner handle.
                IWin32Window owner = Autodesk.Navisworks.Api.Application.Gui.MainWindow;
                return owner == null ? IntPtr.Zero : owner.Handle;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }
    }
}
