using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace FENTAREN.Navisworks.ElementIdGrabber {

    /// <summary>
    /// Everything in the ID Grabber that isn't Navisworks API or WPF: turning a
    /// picked item into a Revit ID, and the words on the toast. Kept apart from
    /// <see cref="IdResolver"/> so the string rules have one home and can be
    /// tested on their own.
    /// </summary>
    public static class IdFormat {
        /// <summary>How many ids the toast lists before it switches to a "+N more" count.</summary>
        public const int ToastIdLimit = 5;

        /// <summary>
        /// The id must be the last thing in the name, with only whitespace after it. "Wall [123] "
        /// yields 123, but "Wall [123] A" yields nothing.
        /// </summary>
        private static readonly Regex NameIdRegex =
            new Regex(@"\[([0-9]+)\]\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// This matches the same trailing group as NameIdRegex and also takes the whitespace before
        /// the bracket, so "Door [42]" becomes "Door".
        /// </summary>
        private static readonly Regex NameIdStripRegex =
            new Regex(@"\s*\[[0-9]+\]\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>True for a real Revit element id: digits only, at least 1.</summary>
        public static bool TryParseId(string text, out long id) {
            id = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            long parsed;
            // NumberStyles.None rejects signs, group separators and inner spaces, so "+5", "-3"
            // and "1,000" all fail. Trim handles outer spaces. A run of digits beyond
            // long.MaxValue fails instead of wrapping.
            if (!long.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out parsed))
                return false;
            // A minus sign cannot get past NumberStyles.None, so this only catches zero, for
            // example "0" or "000".
            if (parsed <= 0)
                return false;
            id = parsed;
            return true;
        }

        /// <summary>
        /// Pull the id out of a display name that ends in <c>[123]</c> — the
        /// way Revit re-exports name elements.
        /// </summary>
        public static bool TryParseIdFromName(string displayName, out long id) {
            id = 0;
            if (string.IsNullOrEmpty(displayName))
                return false;
            // Only a group at the END of the name counts. A looser scan would
            // turn a part called "Mark [3] Lintel" into element id 3, copied
            // under the label "Element ID" — a wrong id, not a missing one.
            Match m = NameIdRegex.Match(displayName);
            // A bracketed number that is zero or too large still fails here, and id stays 0.
            return m.Success && TryParseId(m.Groups[1].Value, out id);
        }

        /// <summary>
        /// The display name with the trailing <c>[123]</c> taken off, so a
        /// found id isn't shown twice. Returns the name unchanged when there
        /// is no id on it — an empty cell would hide which part this was.
        /// </summary>
        public static string StripIdFromName(string displayName) {
            if (string.IsNullOrEmpty(displayName))
                return string.Empty;
            // Trim clears any space left after the removal. A name that is only "[7]" comes back
            // empty.
            return NameIdStripRegex.Replace(displayName, string.Empty).Trim();
        }

        /// <summary>
        /// Just the file name from a combined source path: a full
        /// drive-and-folder path is far wider than the toast pill — it wraps
        /// to a second line or runs off the right edge, hiding any warning
        /// stacked under it. Handles Windows and forward slashes. Null when
        /// nothing is left.
        /// </summary>
        public static string FileNameOnly(string path) {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            // Trailing separators go first so "C:\Models\A.nwd\" still gives "A.nwd". A path made
            // only of slashes ends up null.
            string trimmed = path.Trim().TrimEnd('\\', '/');
            int slash = trimmed.LastIndexOfAny(new[] { '\\', '/' });
            string name = slash >= 0 ? trimmed.Substring(slash + 1) : trimmed;
            return name.Length == 0 ? null : name;
        }

        /// <summary>
        /// Found ids with duplicates taken out, keeping first-found order.
        /// </summary>
        public static List<long> DistinctIds(IEnumerable<FoundId> found) {
            // HashSet.Add returns false on a repeat, so the first occurrence keeps its place.
            HashSet<long> seen = new HashSet<long>();
            List<long> ids = new List<long>();
            foreach (FoundId f in found) {
                if (seen.Add(f.Id))
                    ids.Add(f.Id);
            }
            return ids;
        }

        /// <summary>The copied block: the ids separated by semicolons, nothing else around them.</summary>
        public static string BuildIdList(IEnumerable<long> ids) {
            return string.Join(";", ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// One entry per distinct id and source file, keeping first-found order.
        /// </summary>
        public static List<FoundId> DistinctElements(IEnumerable<FoundId> found) {
            // Files compare case-insensitively, so id 7 from "A.nwd" and from "a.NWD" is one row.
            // The same id from two different files stays as two rows.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<FoundId> rows = new List<FoundId>();
            foreach (FoundId f in found) {
                // An id is digits only, so the "|" cannot be confused with part of the id.
                string key = f.Id.ToString(CultureInfo.InvariantCulture) + "|" + (f.SourceFile ?? string.Empty);
                if (seen.Add(key))
                    rows.Add(f);
            }
            return rows;
        }

        /// <summary>
        /// One line per row: the id, the item's display name, and the model it
        /// was parsed from, tab-joined. Every cell is cleaned, so nothing in a
        /// name or a file name can cut a line short.
        /// </summary>
        public static string BuildDetails(IEnumerable<FoundId> rows) {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (FoundId f in rows) {
                // The separator goes before every row but the first, so there is no trailing line
                // break.
                if (sb.Length > 0)
                    sb.Append("\r\n");
                sb.Append(f.Id.ToString(CultureInfo.InvariantCulture)).Append('\t')
                  .Append(CleanCell(StripIdFromName(f.Name))).Append('\t')
                  .Append(CleanCell(f.SourceFile));
            }
            return sb.ToString();
        }

        private static string CleanCell(string s) {
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            // Tabs and line breaks become spaces because they are the column and row separators in
            // BuildDetails.
            return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        /// <summary>
        /// What the toast adds to footer #2 (alongside any issue note, stacked):
        /// the model the ids were parsed from, or "multiple files" when the
        /// picked items span several models. Null when nothing is known.
        /// </summary>
        public static string SourceSummary(IEnumerable<FoundId> found) {
            // Null and empty names are ignored. Case-insensitive Distinct counts "A.nwd" and
            // "a.NWD" as one file.
            List<string> sources = found.Select(f => f.SourceFile)
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (sources.Count == 0) {
                return null;
            }
            if (sources.Count == 1) {
                return sources[0];
            }
            return "multiple files";
        }

        /// <summary>The ids people read back in Revit: first few, then a "+N" count.</summary>
        public static string Preview(IList<long> ids) {
            string head = BuildIdList(ids.Take(ToastIdLimit));
            // With 7 ids this gives "1;2;3;4;5 +2 more". With exactly 5 ids all of them are shown
            // and there is no count.
            return ids.Count <= ToastIdLimit
                ? head
                : head + " +" + (ids.Count - ToastIdLimit).ToString(CultureInfo.InvariantCulture) + " more";
        }

        private static string Plural(int n, string one, string many) {
            // "N0" with the invariant culture adds thousands commas, so 1234 becomes "1,234 IDs".
            return n.ToString("N0", CultureInfo.InvariantCulture) + " " + (n == 1 ? one : many);
        }

        /// <summary>
        /// Toast for an empty click. Text only, never a count. Info reads as a
        /// rule, not a fault.
        /// </summary>
        public static ToastMessage NothingSelected() {
            return new ToastMessage { Line1 = "Select a part first.", Kind = ToastKind.Info };
        }

        /// <summary>
        /// Footer #2 text for a capped scan — the selection had more items
        /// than <see cref="IdResolver.MaxItems"/>, so only the first ones in
        /// selection order were checked. Without it the toast reads like
        /// every selected item was examined and missing ids silently vanish.
        /// </summary>
        public static string CapNote(int scanned, int selected) {
            return "Checked the first " + scanned.ToString("N0", CultureInfo.InvariantCulture)
                + " of " + selected.ToString("N0", CultureInfo.InvariantCulture) + " selected items.";
        }

        /// <summary>
        /// The toast for one grab. Three tones: green = clean copy; yellow =
        /// copied but something's off (some items had no id, or the selection
        /// was too big to scan fully — footer #2 carries that note); red = no
        /// ids at all. <paramref name="capNote"/> is that scan-cap line.
        /// </summary>
        public static ToastMessage Result(IList<long> copiedIds, IList<FoundId> found, int missing,
                                          string capNote) {
            // An empty cap note is turned into null so the checks below only need to test one
            // value.
            if (string.IsNullOrEmpty(capNote))
                capNote = null;
            if (copiedIds.Count == 0) {
                return new ToastMessage {
                    Line1 = "No Revit Element ID found on selection.",
                    Line2 = capNote,
                    Kind = ToastKind.Error
                };
            }
            // When items are missing, the id preview is replaced by the missing count so line 1
            // stays short, for example "Copied 3 IDs. 1 item had no Element ID."
            string line1 = missing == 0
                ? "Copied " + Plural(copiedIds.Count, "ID", "IDs") + ": " + Preview(copiedIds)
                : "Copied " + Plural(copiedIds.Count, "ID", "IDs") + ". "
                  + Plural(missing, "item", "items") + " had no Element ID.";
            // Which model the ids came from, stacked with the cap note when
            // there is one — never competing for the one line.
            string line2 = SourceSummary(found);
            if (capNote != null) {
                // The source goes first, then a newline, then the cap note.
                line2 = line2 == null ? capNote : line2 + "\n" + capNote;
            }
            return new ToastMessage {
                Line1 = line1,
                Line2 = line2,
                Kind = missing == 0 && capNote == null ? ToastKind.Success : ToastKind.Warning
            };
        }
    }
}
