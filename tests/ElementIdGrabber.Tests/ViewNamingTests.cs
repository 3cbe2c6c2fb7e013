/*
 * Checks that ViewNaming.Next fills the counter with one above the highest number already used,
 * and that Normalize trims a pattern and adds a counter it lacks.
 */
using System.Collections.Generic;
using FENTAREN.Navisworks.ElementIdGrabber;
using Xunit;

namespace ElementIdGrabber.Tests
{
    public class ViewNamingTests
    {
        [Fact]
        public void NewNamesCountUpPastTheNamesTaken()
        {
            Assert.Equal("View 1", ViewNaming.Next("View {n}", new List<string>()));
            // "view 3" still counts despite its case, giving 4, while "View 2b" and "Lobby" are
            // ignored.
            Assert.Equal("View 4", ViewNaming.Next("View {n}", new List<string> { "View 1", "view 3", "View 2b", "Lobby" }));
            // {nnn} pads the count to three digits, so 9 becomes "010".
            Assert.Equal("RFI-010", ViewNaming.Next("RFI-{nnn}", new List<string> { "RFI-009", "RFI-2" }));
            Assert.Equal("L20 2 - clash", ViewNaming.Next("L20 {n} - clash", new List<string> { "L20 1 - clash" }));
        }

        [Fact]
        public void APatternWithoutACounterGetsOne()
        {
            Assert.Equal("Lobby {n}", ViewNaming.Normalize("  Lobby "));
            Assert.Equal("View {n}", ViewNaming.Normalize(" "));
            // The placeholder is lowercased.
            Assert.Equal("RFI-{nnn}", ViewNaming.Normalize("RFI-{NNN}"));
            Assert.Equal("Lobby 2", ViewNaming.Next("Lobby", new List<string> { "Lobby 1" }));
        }
    }
}
