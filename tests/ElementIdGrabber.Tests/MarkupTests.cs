/*
 * Tests the markup tools. RedlineJson reads a view's redline package into numbered items with
 * kind, colour, thickness, text, points and group, edits them, and writes them back through
 * View.TrySetRedlines. Custom clouds survive a strict round trip as plain lines plus a separately
 * kept JSON. MarkupReshape turns items into grab handles, hit-tests them through a model-to-screen
 * mapping and applies drags. MarkupMoveTool and MarkupClickInput report mouse and key input
 * through static callbacks the tests set and then clear, and MarkupHighlightRender draws whatever
 * MarkupOverlay.Frame supplies.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using FENTAREN.Navisworks.ElementIdGrabber;
using Xunit;

namespace ElementIdGrabber.Tests
{
    public class MarkupTests
    {
        /// <summary>
        /// Colour is written three ways here: an array, an r/g/b object and a hex string. Only the
        /// line has a Group.
        /// </summary>
        private const string ViewMarkups = @"{""Type"":""RedlineCollection"",""Version"":1,""Values"":[
            {""Type"":""RedlineLine"",""Color"":[1,0,0],""Thickness"":2,""Start"":[0,0],""End"":[10,0],""Group"":""Active""},
            {""Type"":""RedlineEllipse"",""Color"":{""r"":0,""g"":128,""b"":255},""Thickness"":3,""MinPoint"":[1,1],""MaxPoint"":[5,3]},
            {""Type"":""RedlineText"",""Color"":""#00FF00"",""Text"":""Check"",""Position"":[4,4]}]}";

        [Fact]
        public void AViewsMarkupsAreReadEditedAndWrittenBack()
        {
            var view = new View();
            // TrySetRedlines returns true when the view accepts the package, and GetRedlines then
            // hands it back for parsing.
            Assert.True(view.TrySetRedlines(ViewMarkups));

            RedlineJson json = RedlineJson.Parse(view.GetRedlines());
            // Kind drops the "Redline" prefix of Type, and Index counts from 1 in package order.
            Assert.Equal(new[] { "Line", "Ellipse", "Text" }, json.Items.Select(m => m.Kind));
            Assert.Equal(new[] { 1, 2, 3 }, json.Items.Select(m => m.Index));
            Assert.True(RedlineJson.TryGetColor(json.Items[1], out byte r, out byte g, out byte b));
            // The object-form colour reads back as the bytes 0, 128, 255.
            Assert.Equal((0, 128, 255), (r, g, b));
            Assert.Equal(3, RedlineJson.GetThickness(json.Items[1]));
            Assert.Equal("Check", RedlineJson.GetText(json.Items[2]));
            Assert.Equal("Active", json.Items[0].Group);
            // A markup without a Group reads as null rather than empty.
            Assert.Null(json.Items[1].Group);

            RedlineJson.SetColor(json.Items[0], 0, 0, 255);
            RedlineJson.SetThickness(json.Items[0], 5);
            RedlineJson.SetText(json.Items[2], "Done");
            // Translate shifts every point of the given items, so the line from (0,0)-(10,0) moves
            // by (2,-1) to (2,-1)-(12,-1), as checked after reparsing.
            RedlineJson.Translate(new[] { json.Items[0] }, 2, -1);
            // Removing the ellipse leaves two items, and writing back must keep the line's Group,
            // which the final assertion confirms.
            json.Remove(new[] { json.Items[1] });
            Assert.True(view.TrySetRedlines(json.ToJson()));

            RedlineJson back = RedlineJson.Parse(view.GetRedlines());
            Assert.Equal(new[] { "Line", "Text" }, back.Items.Select(m => m.Kind));
            Assert.True(RedlineJson.TryGetColor(back.Items[0], out r, out g, out b));
            Assert.Equal((0, 0, 255), (r, g, b));
            Assert.Equal(5, RedlineJson.GetThickness(back.Items[0]));
            Assert.Equal(new[] { (2.0, -1.0), (12.0, -1.0) }, RedlineJson.PointsOf(back.Items[0]));
            Assert.Equal("Done", RedlineJson.GetText(back.Items[1]));
            Assert.Equal("Active", back.Items[0].Group);
        }

        [Fact]
        public void ACustomCloudSurvivesBeingWrittenAsLines()
        {
            // Parsing an empty string gives an empty package to add to.
            var json = RedlineJson.Parse("");
            var path = CloudShapes.Box(0, 0, 40, 20, 5);
            json.AddCustomCloud(path, 160, 5, 2.5, false, 255, 0, 0, 3);
            // The custom clouds are saved to their own JSON before the strict conversion, because
            // the strict package holds only lines.
            string remembered = json.CustomCloudsJson();

            // WithCloudsAsLines returns a new package in which the cloud is replaced by more than
            // four Line items.
            RedlineJson strict = json.WithCloudsAsLines();
            Assert.DoesNotContain(strict.Items, RedlineJson.IsCustomCloud);
            Assert.True(strict.Items.Count > 4);
            Assert.All(strict.Items, m => Assert.Equal("Line", m.Kind));

            RedlineJson reopened = RedlineJson.Parse(strict.ToJson());
            // GatherCustomClouds uses the remembered clouds to fold those lines back into one
            // Cloud item, so the round trip ends with a single markup.
            reopened.GatherCustomClouds(RedlineJson.ParseCustomClouds(remembered));
            RedlineItem cloud = Assert.Single(reopened.Items);
            Assert.True(RedlineJson.IsCustomCloud(cloud));
            Assert.Equal("Cloud", cloud.Kind);

            // A package whose top level is an array of markups keeps them when a cloud is added.
            var bare = RedlineJson.Parse(@"[{""Type"":""RedlineLine"",""Color"":[1,0,0],""Start"":[0,0],""End"":[10,0]}]");
            // AddCloud takes outline points directly, while AddCustomCloud takes the path built
            // above; after reparsing both come back as Cloud, after the original line.
            bare.AddCloud(new[] { (0.0, 0.0), (0.0, 5.0), (5.0, 5.0) }, 255, 0, 0, 3);
            bare.AddCustomCloud(path, 160, 5, 2.5, false, 255, 0, 0, 3);
            Assert.Equal(new[] { "Line", "Cloud", "Cloud" }, RedlineJson.Parse(bare.ToJson()).Items.Select(m => m.Kind));
        }

        [Fact]
        public void ReshapeMovesOneEndOfALineAndScalesACloud()
        {
            var json = RedlineJson.Parse(@"{""Values"":[
                {""Type"":""RedlineLine"",""Color"":[1,0,0],""Start"":[0,0],""End"":[10,0]},
                {""Type"":""RedlineCloud"",""Color"":[1,0,0],""Points"":[[0,0],[0,10],[10,10],[10,0]]}]}");
            RedlineItem line = json.Items[0], cloud = json.Items[1];

            var lineHandles = MarkupReshape.HandlesFor(new[] { line }, 1);
            // With the identity mapping, (10.5, 0.5) lies half a unit from the line's end at
            // (10,0), so the end handle is returned, not the start.
            ReshapeHandle end = MarkupReshape.Hit(lineHandles, (x, y) => (x, y), 10.5, 0.5, 2);
            Assert.True(end.IsEnd);
            // Apply moves only that end to (10,5); the start stays at (0,0).
            MarkupReshape.Apply(end, 10, 5, 1);
            Assert.Equal(new[] { (0.0, 0.0), (10.0, 5.0) }, RedlineJson.PointsOf(line));

            var cloudHandles = MarkupReshape.HandlesFor(new[] { cloud }, 1);
            // With Y growing down on screen, a click just above the bottom edge picks the bottom middle grip.
            Assert.Equal(1, MarkupReshape.Hit(cloudHandles, (x, y) => (x, 100 - y), 3, 99.5, 1).Box);
            // With the identity mapping, (10,10) is the top-right corner of the 0..10 square,
            // which is box handle 4, while the bottom middle grip above was 1.
            ReshapeHandle corner = MarkupReshape.Hit(cloudHandles, (x, y) => (x, y), 10, 10, 2);
            Assert.Equal(4, corner.Box);
            // Dragging that corner to (20,5) scales the cloud against the opposite corner (0,0).
            // Here x doubles and y halves, so (10,10) goes to (20,5) and (0,10) to (0,5).
            MarkupReshape.Apply(corner, 20, 5, 1);
            Assert.Equal(new[] { (0.0, 0.0), (0.0, 5.0), (20.0, 5.0), (20.0, 0.0) }, RedlineJson.PointsOf(cloud));
        }

        [Fact]
        public void MoveToolReportsADragAndCancels()
        {
            // The tool reports through static delegates, so the test sets them first and clears
            // them in finally, keeping them from leaking into other tests.
            var tool = new MarkupMoveTool();
            var view = new View { Width = 640, Height = 480 };
            (int, int, int, int)? moved = null;
            int canceled = 0;
            MarkupMoveTool.Moved = (dx, dy, w, h) => moved = (dx, dy, w, h);
            MarkupMoveTool.Canceled = () => canceled++;
            // Boxed is set to null so only Moved and Canceled are listened to.
            MarkupMoveTool.Boxed = null;
            try
            {
                // A button-1 press at (100,100) starts a drag. Dragging to (130,90) writes the
                // live offset (30,-10) into MarkupOverlay while the button is still down.
                Assert.True(tool.MouseDown(view, KeyModifiers.None, 1, 100, 100, 0));
                Assert.True(tool.MouseDrag(view, KeyModifiers.None, 130, 90, 0));
                Assert.Equal((30.0, -10.0), (MarkupOverlay.OffsetX, MarkupOverlay.OffsetY));
                Assert.True(tool.MouseUp(view, KeyModifiers.None, 1, 130, 90, 0));
                // On release, Moved gets the integer offset plus the view's size, 640 by 480.
                Assert.Equal((30, -10, 640, 480), moved);

                // A second press is cancelled by key code 27, and the button-3 press and release
                // cancel as well. That makes two calls to Canceled, and the overlay offset is back
                // at zero.
                Assert.True(tool.MouseDown(view, KeyModifiers.None, 1, 0, 0, 0));
                Assert.True(tool.KeyDown(view, KeyModifiers.None, 27, 0));
                Assert.True(tool.MouseDown(view, KeyModifiers.None, 3, 0, 0, 0));
                Assert.True(tool.MouseUp(view, KeyModifiers.None, 3, 0, 0, 0));
                Assert.Equal(2, canceled);
                Assert.Equal((0.0, 0.0), (MarkupOverlay.OffsetX, MarkupOverlay.OffsetY));
            }
            finally
            {
                MarkupMoveTool.Moved = null;
                MarkupMoveTool.Canceled = null;
            }
        }

        [Fact]
        public void ClickInputReportsClicksUnderSelectAndDragsGrabbedHandles()
        {
            var doc = new Document();
            // The click input consults the document's active tool, so the active document is set
            // before any input.
            Application.ActiveDocument = doc;
            var input = new MarkupClickInput();
            var view = new View { Width = 300, Height = 200 };
            var clicks = new List<(int, int, bool)>();
            var drags = new List<(int, int)>();
            // Clicked records a plain click and whether Ctrl was held. Grab decides whether a
            // press lands on a handle, here any point with both coordinates below 10.
            MarkupClickInput.Clicked = (x, y, w, h, ctrl) => clicks.Add((x, y, ctrl));
            MarkupClickInput.Grab = (x, y, w, h) => x < 10 && y < 10;
            MarkupClickInput.Drag = (x, y) => drags.Add((x, y));
            MarkupClickInput.Release = (x, y) => drags.Add((-x, -y));
            try
            {
                // A press at (50,60) misses Grab, so it is reported as a Ctrl click and returns
                // false, leaving the press unconsumed.
                Assert.False(input.MouseDown(view, KeyModifiers.Ctrl, 1, 50, 60, 0));
                Assert.Equal(new[] { (50, 60, true) }, clicks);

                // A press at (5,5) is grabbed: it is consumed and the cursor becomes Pan while
                // held.
                Assert.True(input.MouseDown(view, KeyModifiers.None, 1, 5, 5, 0));
                Assert.Equal(Cursor.Pan, input.GetCursor(view, KeyModifiers.None));
                Assert.True(input.MouseDrag(view, KeyModifiers.None, 20, 25, 0));
                Assert.True(input.MouseUp(view, KeyModifiers.None, 1, 30, 35, 0));
                // Drag gets each drag point and Release gets the release point, which the test
                // stores negated to tell the two apart.
                Assert.Equal(new[] { (20, 25), (-30, -35) }, drags);
                // Once released, no grab is in progress, so later drags are not consumed.
                Assert.False(input.MouseDrag(view, KeyModifiers.None, 40, 40, 0));

                // With a redline drawing tool active, presses are neither consumed nor reported,
                // so the click list still holds one entry.
                doc.Tool.Set(Tool.RedlineCloud);
                Assert.False(input.MouseDown(view, KeyModifiers.None, 1, 5, 5, 0));
                Assert.Single(clicks);
            }
            finally
            {
                MarkupClickInput.Clicked = null;
                MarkupClickInput.Grab = null;
                MarkupClickInput.Drag = null;
                MarkupClickInput.Release = null;
            }
        }

        [Fact]
        public void OverlayDrawsTheBoxAndHandlesOfTheSelection()
        {
            var shape = new OverlayShape();
            shape.Handles.AddRange(new[] { (10.0, 20.0), (50.0, 80.0) });
            // Frame is a static hook that returns what to draw for a given width and height; it is
            // reset in finally.
            MarkupOverlay.Frame = (w, h) => new OverlayFrame { Shapes = { shape } };
            var graphics = new Graphics();
            try
            {
                new MarkupHighlightRender().OverlayRender(new View(), graphics);
            }
            finally
            {
                MarkupOverlay.Frame = null;
            }

            // The selection box is four stippled lines spanning the handle extents, 10..50 by
            // 20..80.
            var lines = graphics.Drawn.Where(s => s.Kind == "Line").ToList();
            Assert.Equal(4, lines.Count);
            Assert.All(lines, l => Assert.Equal(0xAAAA, l.Stipple));
            Assert.Equal(new[] { 10.0, 20.0, 50.0, 80.0 },
                new[] { lines.Min(l => l.A.X), lines.Min(l => l.A.Y), lines.Max(l => l.A.X), lines.Max(l => l.A.Y) });
            var squares = graphics.Drawn.Where(s => s.Kind == "Rectangle").ToList();
            // Four filled squares are drawn for the two handles. The last is centred on (50,80)
            // and reaches 4 each way, from (46,76) to (54,84).
            Assert.Equal(4, squares.Count);
            Assert.All(squares, s => Assert.True(s.Filled));
            Assert.Equal((46.0, 76.0, 54.0, 84.0), (squares[3].A.X, squares[3].A.Y, squares[3].B.X, squares[3].B.Y));
            // Rendering must leave the graphics out of window context when it returns.
            Assert.False(graphics.InWindowContext);
        }

        [Fact]
        public void VerticesOfAClosedRingTakeEveryOtherPoint()
        {
            // VerticesOf keeps indices 0, 2 and 4 of this six-point ring and drops the points in
            // between.
            var all = new List<(double X, double Y)> { (0, 0), (1, 9), (2, 0), (3, 9), (2, 2), (1, 9) };
            Assert.Equal(new[] { (0.0, 0.0), (2.0, 0.0), (2.0, 2.0) }, RedlineInterop.VerticesOf(all));
            // A three-point list comes back with all three vertices, so the every-other rule does
            // not thin it.
            Assert.Equal(3, RedlineInterop.VerticesOf(all.Take(3).ToList()).Count);
        }
    }
}
