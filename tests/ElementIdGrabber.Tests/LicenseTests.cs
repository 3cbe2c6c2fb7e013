/*
 * Tests the license logic. The LicenseCore calls take the current time as a millisecond argument,
 * so every verdict is checked at fixed instants with no clock. The tests go from key shape,
 * through reading a verification response into a verdict, to whether a product key or a trial
 * unlocks a Piece. They also cover how a recheck updates a stored state. The last test goes
 * through the License facade instead.
 */
using System;
using System.Collections.Generic;
using FENTAREN.Navisworks.ElementIdGrabber;
using Xunit;

namespace ElementIdGrabber.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// One day in milliseconds, the unit the tests pass as the current time.
        /// </summary>
        private const long Day = 24L * 60 * 60 * 1000;
        /// <summary>
        /// A fixed current time, so all the day arithmetic below is exact.
        /// </summary>
        private const long Now = 1_800_000_000_000;

        /// <summary>
        /// A key state that was verified and last confirmed at the same instant; only the product
        /// and that instant vary.
        /// </summary>
        private static LicenseState Key(string productId, long lastOk) => new LicenseState
        {
            Key = "0A1B2C3D-0A1B2C3D-0A1B2C3D-0A1B2C3D", ProductId = productId, Ok = true,
            VerifiedAt = lastOk, LastOkAt = lastOk
        };

        [Fact]
        public void KeyShapeIsFourHexBlocksInAnyCase()
        {
            // Whitespace around the key is tolerated and hex letters may be either case; three
            // blocks, a non-hex letter or null fail.
            Assert.True(LicenseCore.LooksLikeKey(" 0a1b2c3d-0A1B2C3D-00000000-ffffffff "));
            Assert.False(LicenseCore.LooksLikeKey("0A1B2C3D-0A1B2C3D-0A1B2C3D"));
            Assert.False(LicenseCore.LooksLikeKey("0A1B2C3D-0A1B2C3D-0A1B2C3D-0A1B2C3G"));
            Assert.False(LicenseCore.LooksLikeKey(null));
        }

        [Fact]
        public void EvaluateGivesEachVerdict()
        {
            // Builds a successful response around a purchase dictionary and a use count.
            Func<Dictionary<string, object>, object, Dictionary<string, object>> response = (purchase, uses) =>
                new Dictionary<string, object> { { "success", true }, { "purchase", purchase }, { "uses", uses } };

            // The email comes back masked to its first letter plus domain. With the flag true, 5
            // uses pass and 6 fail, while with it false 6 uses pass, as the last two asserts show.
            var ok = LicenseCore.Evaluate(response(new Dictionary<string, object>
                { { "email", "ann@example.com" }, { "product_name", "Views" } }, 5), true);
            Assert.True(ok.Ok);
            Assert.Equal("a***@example.com", ok.Email);
            Assert.Equal("Views", ok.Product);

            // A null response gets a not-found reason. A success flag holding the string "false"
            // counts as failure, and the server's message is passed through as the reason.
            Assert.Equal("That license key was not found.", LicenseCore.Evaluate(null, false).Reason);
            Assert.Equal("Bad key", LicenseCore.Evaluate(new Dictionary<string, object>
                { { "success", "false" }, { "message", "Bad key" } }, false).Reason);
            Assert.Equal("This purchase was refunded.", LicenseCore.Evaluate(
                response(new Dictionary<string, object> { { "refunded", true } }, 1), false).Reason);
            Assert.Equal("This purchase is disputed.", LicenseCore.Evaluate(
                response(new Dictionary<string, object> { { "disputed", true } }, 1), false).Reason);
            // A dispute that was won does not block the license, unlike a plain dispute.
            Assert.True(LicenseCore.Evaluate(response(new Dictionary<string, object>
                { { "disputed", true }, { "dispute_won", true } }, 1), false).Ok);
            Assert.Equal("This subscription has ended.", LicenseCore.Evaluate(
                response(new Dictionary<string, object> { { "subscription_ended_at", "2026-01-01" } }, 1), false).Reason);
            Assert.False(LicenseCore.Evaluate(response(new Dictionary<string, object>(), 6), true).Ok);
            Assert.True(LicenseCore.Evaluate(response(new Dictionary<string, object>(), 6), false).Ok);
        }

        [Fact]
        public void AKeyUnlocksItsOwnPiecesWithinTheOfflineGrace()
        {
            var views = LicenseCore.Products[2].ProductId;
            // The Views key was last confirmed exactly 30 days ago, the edge of the offline grace;
            // one millisecond earlier fails.
            var keys = new[] { Key(views, Now - 30 * Day) };

            Assert.True(LicenseCore.Unlocked(Piece.Views, keys, Now));
            Assert.False(LicenseCore.Unlocked(Piece.Section, keys, Now));
            Assert.False(LicenseCore.Unlocked(Piece.Views, new[] { Key(views, Now - 30 * Day - 1) }, Now));
            Assert.False(LicenseCore.Unlocked(Piece.Views, new[] { Key("someone-else", Now) }, Now));
            // A key for the product at index 3 unlocks Section, which the Views product does not,
            // so a product can cover pieces another does not.
            Assert.True(LicenseCore.Unlocked(Piece.Section, new[] { Key(LicenseCore.Products[3].ProductId, Now) }, Now));
        }

        [Fact]
        public void TrialCountsDaysUpAndUnlocksUntilItEnds()
        {
            // A start of 0 means no trial and gives -1. Otherwise days left round up, so half a
            // day in gives 30 and one millisecond short of 30 days gives 1.
            Assert.Equal(-1, LicenseCore.TrialDaysLeft(0, Now));
            Assert.Equal(30, LicenseCore.TrialDaysLeft(Now - Day / 2, Now));
            Assert.Equal(1, LicenseCore.TrialDaysLeft(Now - 30 * Day + 1, Now));
            Assert.Equal(0, LicenseCore.TrialDaysLeft(Now - 30 * Day, Now));

            // The last argument is the trial start. A trial begun 29 days ago unlocks, while one
            // begun exactly 30 days ago, or one never started, does not.
            Assert.True(LicenseCore.Unlocked(Piece.Section, null, Now, Now - 29 * Day));
            Assert.False(LicenseCore.Unlocked(Piece.Section, null, Now, Now - 30 * Day));
            Assert.False(LicenseCore.Unlocked(Piece.Section, null, Now, 0));
        }

        [Fact]
        public void RecheckKeepsTheKeyOnANetworkFailureAndDropsItOnANo()
        {
            // Eight days since the last success is enough to need a recheck.
            var key = Key(LicenseCore.Products[0].ProductId, Now - 8 * Day);
            Assert.True(LicenseCore.NeedsRecheck(key, Now));

            // A network failure keeps Ok and the old LastOkAt, so the grace period still counts
            // from the last real confirmation. Even so, no recheck is asked for again at once.
            var offline = LicenseCore.AfterRecheck(key, new VerifyResult { Network = true, Reason = "down" }, Now);
            Assert.True(offline.Ok);
            Assert.Equal(Now - 8 * Day, offline.LastOkAt);
            Assert.False(LicenseCore.NeedsRecheck(offline, Now));

            // A definite refusal leaves a state that is no longer good.
            var refused = LicenseCore.AfterRecheck(key, new VerifyResult { Reason = "This purchase was refunded." }, Now);
            Assert.False(LicenseCore.IsGood(refused, Now));
        }

        [Fact]
        public void StartTrialUnlocksThatPieceOnly()
        {
            // Starts from no key and no trial for any piece.
            Assert.False(License.Has(Piece.Section));
            Assert.False(License.HasAny());

            License.StartTrial(Piece.Section);

            Assert.True(License.Has(Piece.Section));
            // Owned stays false during a trial, which separates a bought key from a trial.
            Assert.False(License.Owned(Piece.Section));
            Assert.False(License.Has(Piece.Views));
            Assert.Equal(30, License.TrialDaysLeft(Piece.Section));
        }
    }
}
