/*
 * Tests the sectioning support. FeetInches parses and formats lengths typed as feet, inches,
 * fractions or millimetres. SectionClip reads a viewpoint's clip planes as a read-only set and
 * writes an edited copy back. SectionPickTool turns a click into a surface point and a
 * camera-facing normal, reported through static callbacks. RibbonCommands.Run invokes a ribbon
 * command reached through reflection and turns its exception into a message.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using Autodesk.Navisworks.Api;
using FENTAREN.Navisworks.ElementIdGrabber;
using Xunit;

namespace ElementIdGrabber.Tests
{
    public class SectionTests
    {
        [Fact]
        public void FeetInchesReadsWhatAPersonWritesAndFormatsItBack()
        {
            // 10 feet plus 4 1/2 inches is 10 + 4.5/12 = 10.375 feet, and Format writes it back
            // with a dash between feet and inches.
            Assert.True(FeetInches.TryParse("10' 4 1/2\"", out double feet));
            Assert.Equal(10.375, feet, 9);
            Assert.Equal("10'-4 1/2\"", FeetInches.Format(feet));
            Assert.True(FeetInches.TryParse("6\"", out feet));
            Assert.Equal(0.5, feet, 9);
            // 15/16 inch is 0.9375 / 12 = 0.078125 feet.
            Assert.True(FeetInches.TryParse("15/16\"", out feet));
            Assert.Equal(0.078125, feet, 9);
            // A bare number with no mark is read as feet, yet a bare mixed fraction such as 4 1/2
            // is refused.
            Assert.True(FeetInches.TryParse("10.5", out feet));
            Assert.Equal(10.5, feet, 9);
            // Millimetres convert through 0.3048 metres per foot, and the sign is kept.
            Assert.True(FeetInches.TryParse("-300 mm", out feet));
            Assert.Equal(-0.3 / 0.3048, feet, 9);
            // Formatting rounds to the nearest fraction, so 0.99999 feet carries up to a whole
            // foot, and a tiny negative rounds to zero with no sign.
            Assert.Equal("1'-0\"", FeetInches.Format(0.99999));
            Assert.Equal("0'-0\"", FeetInches.Format(-0.001));
            Assert.False(FeetInches.TryParse("4 1/2", out _));
            Assert.False(FeetInches.TryParse("1/0\"", out _));
            Assert.False(FeetInches.TryParse("ten feet", out _));
            // FeetPerUnit takes the unit's name as a string; metres give 1 / 0.3048.
            Assert.Equal(3.280839895013123, FeetInches.FeetPerUnit(Units.Meters.ToString()));
        }

        [Fact]
        public void SectionClipWritesAnEditedCopyBackIntoTheViewpoint()
        {
            var doc = new Document();
            var viewpoint = doc.CurrentViewpoint.CreateCopy();
            // Get returns a read-only set, so setting Enabled on it throws and all edits go into a
            // copy.
            ClipPlaneSet set = SectionClip.Get(viewpoint);
            Assert.True(set.IsReadOnly);
            Assert.Throws<InvalidOperationException>(() => set.Enabled = true);

            var copy = new ClipPlaneSet();
            copy.CopyFrom(set);
            copy.Enabled = true;
            copy.Mode = ClipPlaneSetMode.Box;
            // The normal (0,0,2) reads back with a Z of 1, so it is normalised.
            copy.Get(2).AlignToPick(ClipPlaneAlignment.Custom, new Point3D(1, 2, 3), new UnitVector3D(0, 0, 2));
            SectionClip.Set(viewpoint, copy);
            // The edited viewpoint copy takes effect only once it is copied into CurrentViewpoint.
            doc.CurrentViewpoint.CopyFrom(viewpoint);

            ClipPlaneSet back = SectionClip.Get(doc.CurrentViewpoint.Value);
            Assert.True(back.Enabled);
            Assert.Equal(ClipPlaneSetMode.Box, back.Mode);
            Assert.Equal(6, back.Size());
            Assert.Equal(ClipPlaneAlignment.Custom, back.Get(2).Alignment);
            Assert.Equal(1, back.Get(2).Normal.Z);
            Assert.True(back.Box.IsEmpty);
        }

        /// <summary>A view onto the slope z = x / 2, covering x from 0 to 100.</summary>
        private sealed class SlopeView : View
        {
            public readonly ModelItem Roof = new ModelItem("Roof");

            /// <summary>
            /// Points outside 0..100 miss and return null; hits lie on z = x/2 and report an upward
            /// normal of (0,0,1).
            /// </summary>
            public override PickItemResult PickItemFromPoint(int x, int y) =>
                x < 0 || x > 100 ? null : new PickItemResult(Roof, new Point3D(x, y, x / 2.0), new UnitVector3D(0, 0, 1));
        }

        [Fact]
        public void PickToolReportsThePointAndTheNormalFacingTheCamera()
        {
            var doc = new Document();
            // The camera sits at z = -100, below the slope, so the reported normal must face
            // downward toward it.
            doc.CurrentViewpoint.Value.Position = new Point3D(0, 0, -100);
            Application.ActiveDocument = doc;
            var tool = new SectionPickTool();
            var view = new SlopeView();
            Point3D point = null;
            UnitVector3D normal = null;
            int canceled = 0;
            // With snapping off, the point reported is the one the view returns.
            SectionPickTool.SnapToEdges = false;
            SectionPickTool.Picked = (p, n) => { point = p; normal = n; };
            SectionPickTool.Canceled = () => canceled++;

            // A click at x = 40 hits z = 20. The expected normal is the slope's own,
            // (1,0,-2)/sqrt(5) from x - 2z = 0, turned toward the camera rather than the pick's
            // (0,0,1).
            Assert.True(tool.MouseDown(view, KeyModifiers.None, 1, 40, 10, 0));
            Assert.Equal(20, point.Z);
            Assert.Equal(1 / Math.Sqrt(5), normal.X, 9);
            Assert.Equal(0, normal.Y, 9);
            Assert.Equal(-2 / Math.Sqrt(5), normal.Z, 9);

            point = null;
            // A miss at x = 300 is still consumed but reports nothing; a button-3 press is not
            // consumed and reports nothing either.
            Assert.True(tool.MouseDown(view, KeyModifiers.None, 1, 300, 10, 0));
            Assert.False(tool.MouseDown(view, KeyModifiers.None, 3, 40, 10, 0));
            Assert.Null(point);

            // Other keys are ignored, while key code 0x1B and the context menu each cancel, giving
            // two cancels.
            Assert.False(tool.KeyDown(view, KeyModifiers.None, 'A', 0));
            Assert.True(tool.KeyDown(view, KeyModifiers.None, 0x1B, 0));
            Assert.True(tool.ContextMenu(view, 5, 5));
            Assert.Equal(2, canceled);
        }

        /// <summary>
        /// FindItem hands back a Button whose Execute always throws, giving RibbonCommands.Run a
        /// failing command.
        /// </summary>
        public sealed class Ribbon { public object FindItem(string id, bool exact) => new Button(); }

        public sealed class Button { public void Execute(object parameter) => throw new InvalidOperationException("No document is open."); }

        [Fact]
        public void ARibbonCommandThatThrowsGivesItsReason()
        {
            // The ribbon's assembly and manager, as Navisworks loads them, handing out a button whose command throws.
            TypeBuilder type = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("AdWindows"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule("AdWindows").DefineType("Autodesk.Windows.ComponentManager", TypeAttributes.Public);
            // A public static field backs the Ribbon property so the test can plant its own ribbon
            // in it.
            FieldBuilder field = type.DefineField("ribbon", typeof(object), FieldAttributes.Public | FieldAttributes.Static);
            // A property getter needs the get_ prefix and SpecialName; its IL only loads and
            // returns the static field.
            MethodBuilder getter = type.DefineMethod("get_Ribbon", MethodAttributes.Public | MethodAttributes.Static | MethodAttributes.SpecialName, typeof(object), Type.EmptyTypes);
            ILGenerator il = getter.GetILGenerator();
            il.Emit(OpCodes.Ldsfld, field);
            il.Emit(OpCodes.Ret);
            type.DefineProperty("Ribbon", PropertyAttributes.None, typeof(object), null).SetGetMethod(getter);
            // CreateType builds the type, after which its field is set to the test ribbon.
            type.CreateType().GetField("ribbon").SetValue(null, new Ribbon());

            // Run catches the command's exception and returns its message inside a sentence naming
            // the command.
            Assert.Equal("Couldn't run Navisworks' " + RibbonCommands.SectionMove + " command: No document is open.", RibbonCommands.Run(RibbonCommands.SectionMove));
        }

        [Fact]
        public void ActivateSetsTheCustomToolAndReturnsTheToolToGoBackTo()
        {
            var doc = new Document();
            doc.Tool.Set(Tool.SelectBox);

            // Activate returns the tool that was active, SelectBox, and switches to the custom
            // plugin tool holding a SectionPickTool.
            Assert.Equal(Tool.SelectBox, SectionPickTool.Activate(doc));
            Assert.Equal(Tool.CustomToolPlugin, doc.Tool.Value);
            Assert.IsType<SectionPickTool>(doc.Tool.CustomToolPlugin);
            // When the custom tool is already active, Activate returns Select instead, so the tool
            // to go back to is never the pick tool itself.
            Assert.Equal(Tool.Select, SectionPickTool.Activate(doc));
        }
    }
}
