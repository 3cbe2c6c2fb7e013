/*
 * Tests the selection tree pane and its search syntax. Toggle shows the docked pane by its id and
 * makes it the active pane. TreeQuery.Parse reads one search string into a kind, an optional
 * category and property, an operator and a value. Its match methods then test names, property
 * names and values, honouring the match-case flag.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ApplicationParts;
using FENTAREN.Navisworks.ElementIdGrabber;
using Xunit;

namespace ElementIdGrabber.Tests
{
    public class SelectionTreeTests
    {
        [Fact]
        public void ToggleShowsThePaneAndShowsAgainOneThatIsNotOnScreen()
        {
            var gui = new ApplicationGui();
            Application.Gui = gui;

            // The first Toggle makes the pane visible and active.
            SelectionTreePane.Toggle();
            Assert.True(gui.GetDockPanePluginVisibility(SelectionTreePane.PaneId));
            Assert.Equal(SelectionTreePane.PaneId, gui.ActivePane);

            // The stand-in host builds no pane, so the visible pane is not on screen: shown anew.
            gui.SetDockPanePluginActive(null);
            SelectionTreePane.Toggle();
            Assert.True(gui.GetDockPanePluginVisibility(SelectionTreePane.PaneId));
            Assert.Equal(SelectionTreePane.PaneId, gui.ActivePane);
        }

        [Fact]
        public void NamesMatchByContainsWildcardRegexAndQuotes()
        {
            // Plain text is trimmed and matched as a case-insensitive contains; IsNativeName is
            // true for it and false for a regex.
            TreeQuery plain = TreeQuery.Parse(" pipe ", false);
            Assert.Equal(QueryKind.Name, plain.Kind);
            Assert.True(plain.IsNativeName);
            Assert.True(plain.MatchesName("Steel PIPE run"));
            Assert.False(plain.MatchesName("Duct"));

            // * matches any run and ? one character across the whole name. "Long Elbow - 90d"
            // matches, but "Elbow 45d" has no 90 followed by one character.
            TreeQuery wildcard = TreeQuery.Parse("*elbow*90?", false);
            Assert.Equal(QueryKind.NameWildcard, wildcard.Kind);
            Assert.True(wildcard.MatchesName("Long Elbow - 90d"));
            Assert.False(wildcard.MatchesName("Elbow 45d"));

            // Slashes mark a regex, which ignores case without match case. So "l27 Slab" matches
            // ^L2[0-9], while "Level L2" fails the start anchor.
            TreeQuery regex = TreeQuery.Parse("/^L2[0-9]/", false);
            Assert.Equal(QueryKind.NameRegex, regex.Kind);
            Assert.False(regex.IsNativeName);
            Assert.Null(regex.Error);
            Assert.True(regex.MatchesName("l27 Slab"));
            Assert.False(regex.MatchesName("Level L2"));

            // A regex that fails to compile sets Error and matches nothing, not even its own text.
            TreeQuery bad = TreeQuery.Parse("/[oops/", false);
            Assert.NotNull(bad.Error);
            Assert.False(bad.MatchesName("[oops"));

            // Quotes make the text literal, so = and * act as neither operator nor wildcard, and
            // Text holds it without the quotes.
            TreeQuery quoted = TreeQuery.Parse("\"a=b*\"", false);
            Assert.Equal(QueryKind.Name, quoted.Kind);
            Assert.Equal("a=b*", quoted.Text);
            Assert.True(quoted.MatchesName("Tag a=b* here"));
            Assert.False(quoted.MatchesName("a=bc"));

            // Null parses to Empty, and an empty query matches any name.
            Assert.Equal(QueryKind.Empty, TreeQuery.Parse(null, false).Kind);
            Assert.True(TreeQuery.Parse("", false).MatchesName("anything"));
        }

        [Fact]
        public void MatchCaseAppliesToNamesAndValues()
        {
            // Match case applies to plain, regex and property queries alike; "chw" against "CHW
            // Supply" fails only when the flag is true.
            Assert.False(TreeQuery.Parse("pipe", true).MatchesName("PIPE"));
            Assert.True(TreeQuery.Parse("PIPE", true).MatchesName("PIPE"));
            Assert.False(TreeQuery.Parse("/^l2/", true).MatchesName("L20"));
            Assert.False(TreeQuery.Parse("System=chw", true).MatchesValue("CHW Supply"));
            Assert.True(TreeQuery.Parse("System=chw", false).MatchesValue("CHW Supply"));
        }

        [Fact]
        public void PropertyOperatorsCompareValues()
        {
            // A single = is a contains test on the value. With no slash there is no category, so
            // any category matches, but the property name must match whole, ignoring case.
            TreeQuery contains = TreeQuery.Parse("Size=4", false);
            Assert.Equal(QueryKind.Property, contains.Kind);
            Assert.Null(contains.Category);
            Assert.Equal(QueryOp.Contains, contains.Op);
            Assert.True(contains.PropertyNameMatches("Item", "size"));
            Assert.False(contains.PropertyNameMatches("Item", "Sizes"));
            Assert.True(contains.MatchesValue("14\""));
            Assert.False(contains.MatchesValue("2\""));

            // Category/Property splits at the slash, and == tests the whole value for equality, so
            // 1234 fails.
            TreeQuery exact = TreeQuery.Parse("Element/Id==123", false);
            Assert.Equal("Element", exact.Category);
            Assert.Equal("Id", exact.Property);
            Assert.Equal(QueryOp.Equals, exact.Op);
            Assert.True(exact.PropertyNameMatches("element", "Id"));
            Assert.False(exact.PropertyNameMatches("Item", "Id"));
            Assert.True(exact.MatchesValue("123"));
            Assert.False(exact.MatchesValue("1234"));

            // != means the value does not contain the text, and property names may include spaces.
            TreeQuery not = TreeQuery.Parse("System Name!=CHW", false);
            Assert.Equal("System Name", not.Property);
            Assert.Equal(QueryOp.NotContains, not.Op);
            Assert.True(not.MatchesValue("HW Return"));
            Assert.False(not.MatchesValue("CHW Supply"));

            // Numeric operators read the leading number of the value, so "10.000 ft" is 10, and
            // text with no number never matches.
            TreeQuery atLeast = TreeQuery.Parse("Length>=10", false);
            Assert.Equal(QueryOp.GreaterOrEqual, atLeast.Op);
            Assert.True(atLeast.MatchesValue("10.000 ft"));
            Assert.False(atLeast.MatchesValue("9.5 ft"));
            Assert.False(atLeast.MatchesValue("long"));
            Assert.True(TreeQuery.Parse("Length>10", false).MatchesValue("10.5"));
            Assert.False(TreeQuery.Parse("Length>10", false).MatchesValue("10"));
            Assert.True(TreeQuery.Parse("Length<10", false).MatchesValue("-2"));
            Assert.True(TreeQuery.Parse("Length<=10", false).MatchesValue("10"));

            // An empty value after = matches every value, which finds the items that have the
            // property at all.
            TreeQuery has = TreeQuery.Parse("Element/Id=", false);
            Assert.Equal("", has.Value);
            Assert.True(has.MatchesValue(""));
            Assert.True(has.MatchesValue("anything"));

            // Describe words each form differently: equality quotes the value, numeric operators
            // show their symbol, and an empty contains reads as having the property.
            Assert.Equal("Element/Id equal to \"123\"", exact.Describe());
            Assert.Equal("Length >= 10", atLeast.Describe());
            Assert.Equal("items with Element/Id", has.Describe());
        }
    }
}
