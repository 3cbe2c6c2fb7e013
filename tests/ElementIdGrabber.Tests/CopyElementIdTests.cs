/*
 * Tests the element-ID copy path. IdResolver.Scan walks a selection up to a limit and reports how
 * many items it examined and missed. For each ID it finds, it gives the ID, a name and a source
 * file. IdFormat then turns those finds into a deduplicated semicolon list, a tab-separated detail
 * block and a toast whose kind reflects any misses or cap. The model items are all built in
 * memory, so each test controls exactly where an ID is carried.
 */
using System.Linq;
using Autodesk.Navisworks.Api;
using FENTAREN.Navisworks.ElementIdGrabber;
using Xunit;

namespace ElementIdGrabber.Tests
{
    public class CopyElementIdTests
    {
        /// <summary>
        /// Builds an item that carries exactly one property in one category, so each case isolates
        /// one place an ID can live; the item type is always "Part".
        /// </summary>
        private static ModelItem WithProperty(string name, string category, string categoryDisplay,
                                              string property, string propertyDisplay, VariantData value)
        {
            var item = new ModelItem(name, "Part");
            var cat = new PropertyCategory(category, categoryDisplay);
            cat.Properties.Add(new DataProperty(property, propertyDisplay, value));
            item.PropertyCategories.Add(cat);
            return item;
        }

        [Fact]
        public void ScanReadsEachWayAnIdIsCarriedAndFormatsTheCopy()
        {
            var root = new ModelItem("Tower.rvt");
            // Constructing the Model gives root its Model, used below. Every find is expected to
            // report "Tower.nwc", the file name of this path, rather than the root item's name.
            new Model(@"C:\Models\Tower.nwc", root);
            var byCategory = root.AddChild(WithProperty("Wall", "LcRevitId", "Element ID",
                "LcOaNat64AttributeValue", "Value", VariantData.FromNat64(101)));
            // The property value " 202 " is chosen over the [999] in the name and is trimmed,
            // since 202 is the ID expected.
            var byElement = root.AddChild(WithProperty("Door [999]", "LcOaElement", "Element",
                "LcOaId", "Id", VariantData.FromDisplayString(" 202 ")));
            var byName = root.AddChild(new ModelItem("Window [303]"));
            // The ID sits on the parent under an internal property name of just "x". The expected
            // 404 for onParent shows the child inherits it and reports the parent's name,
            // "Family".
            var parent = root.AddChild(WithProperty("Family", "LcRevitId", "Element ID",
                "x", "Value", VariantData.FromInt32(404)));
            var onParent = parent.AddChild(new ModelItem("Solid"));
            // A bracket that is not at the end of the name yields no ID; this is the single miss
            // counted below.
            var none = root.AddChild(new ModelItem("Mark [3] Lintel"));
            var doc = new Document();
            doc.Models.Add(root.Model);
            // byCategory is selected twice, so Found holds 101 twice while the distinct lists
            // below hold it once.
            doc.CurrentSelection.SelectedItems.AddRange(new[] { byCategory, byElement, byName, onParent, none, byCategory });

            ScanResult scan = IdResolver.Scan(doc.CurrentSelection.SelectedItems, IdResolver.MaxItems);

            Assert.Equal(new long[] { 101, 202, 303, 404, 101 }, scan.Found.Select(f => f.Id));
            Assert.Equal(1, scan.Missing);
            Assert.False(scan.Capped);
            Assert.Equal("Family", scan.Found[3].Name);
            Assert.All(scan.Found, f => Assert.Equal("Tower.nwc", f.SourceFile));

            // DistinctIds keeps first-seen order, so 101, 202, 303, 404, 101 becomes four IDs.
            var ids = IdFormat.DistinctIds(scan.Found);
            Assert.Equal("101;202;303;404", IdFormat.BuildIdList(ids));
            // Details use the name with its bracketed suffix removed ("Door [999]" becomes
            // "Door"). Each row is tab-separated, and rows are joined by CRLF with none after the
            // last.
            Assert.Equal("101\tWall\tTower.nwc\r\n202\tDoor\tTower.nwc\r\n303\tWindow\tTower.nwc\r\n404\tFamily\tTower.nwc",
                IdFormat.BuildDetails(IdFormat.DistinctElements(scan.Found)));
            // A null cap note with one miss still yields a Warning, and Line2 names the single
            // source file.
            ToastMessage toast = IdFormat.Result(ids, scan.Found, scan.Missing, null);
            Assert.Equal("Copied 4 IDs. 1 item had no Element ID.", toast.Line1);
            Assert.Equal("Tower.nwc", toast.Line2);
            Assert.Equal(ToastKind.Warning, toast.Kind);
        }

        [Fact]
        public void CappedScanExaminesOnlyTheLimitAndSaysSo()
        {
            var items = new ModelItemCollection();
            for (int i = 1; i <= 7; i++) items.Add(new ModelItem("Beam [" + i + "]"));

            // With a limit of 5 on 7 items, only five are examined and Capped is set; Scanned and
            // Selected then feed CapNote.
            ScanResult scan = IdResolver.Scan(items, 5);

            Assert.Equal(5, scan.Scanned);
            Assert.True(scan.Capped);
            var ids = IdFormat.DistinctIds(scan.Found);
            ToastMessage toast = IdFormat.Result(ids, scan.Found, scan.Missing, IdFormat.CapNote(scan.Scanned, scan.Selected));
            // With no misses the first line also lists the IDs after a colon, whereas the first
            // test, with one miss, gave only the count.
            Assert.Equal("Copied 5 IDs: 1;2;3;4;5", toast.Line1);
            // These items belong to no Model, and the expected source text is "multiple files";
            // the cap note follows after a newline.
            Assert.Equal("multiple files\nChecked the first 5 of 7 selected items.", toast.Line2);
            Assert.Equal(ToastKind.Warning, toast.Kind);
        }

        [Fact]
        public void NoIdsIsAnErrorAndBadValuesAreRejected()
        {
            // Each item fails a different check: a Nat64 of ulong.MaxValue, a negative value, text
            // with a comma in it, and a zero ID in a name.
            var items = new ModelItemCollection
            {
                WithProperty("A", "LcRevitId", "Element ID", "LcOaNat64AttributeValue", "Value", VariantData.FromNat64(ulong.MaxValue)),
                WithProperty("B", "LcOaElement", "Element", "LcOaId", "Id", VariantData.FromInt64(-4)),
                WithProperty("C", "LcOaElement", "Element", "LcOaId", "Id", VariantData.FromDisplayString("1,000")),
                new ModelItem("D [0]"),
            };

            ScanResult scan = IdResolver.Scan(items, IdResolver.MaxItems);

            Assert.Empty(scan.Found);
            Assert.Equal(4, scan.Missing);
            // An empty cap note is passed and adds no second line; with no IDs at all the toast is
            // an Error and Line2 is null.
            ToastMessage toast = IdFormat.Result(IdFormat.DistinctIds(scan.Found), scan.Found, scan.Missing, "");
            Assert.Equal("No Revit Element ID found on selection.", toast.Line1);
            Assert.Null(toast.Line2);
            Assert.Equal(ToastKind.Error, toast.Kind);
        }
    }
}
