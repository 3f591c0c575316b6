/*
 * Exercises the expedition and character models of a new GameModel built by Game.Create, then
 * checks saved state through Game.Reload, which builds a fresh model over the same folders.
 * Ticket, start and finish cases run in ExpeditionTests. Instant completion and time confirmation
 * run in ExpeditionNtpTests, which joins the Ntp collection so it does not overlap other tests
 * while NTP_SERVERS is changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BrateVo.DotRike.Game.Tests
{
    /// <summary>
    /// With DisableParallelization, xUnit runs this collection apart from every other test. The NTP
    /// tests need this because one of them changes the process-wide NTP_SERVERS variable.
    /// </summary>
    [CollectionDefinition("Ntp", DisableParallelization = true)]
    public class NtpCollection { }

    public class ExpeditionTests
    {
        /// <summary>
        /// Shared by both test classes as the character sent on each expedition.
        /// </summary>
        internal static readonly ExpeditionCharacter Hero = new ExpeditionCharacter(1);

        [Fact]
        public void TicketBalancesClampAtZeroAndANullArgumentLeavesItsBalance()
        {
            var game = Game.Create();
            var fired = new List<int>();
            // The handler records each published total. The expected list holds three events, so
            // the all-null call at the end publishes nothing.
            game.ExpeditionModel.ExpeditionTicketChanged.Subscribe(fired.Add);
            game.ExpeditionModel.AddExpeditionTicket(2, 3);
            game.ExpeditionModel.AddExpeditionTicket(-5, null);
            game.ExpeditionModel.AddExpeditionTicket(1, -9);
            game.ExpeditionModel.AddExpeditionTicket(null, null);
            var e = Game.Reload(game).ExpeditionModel;
            // Totals traced: 2+3 gives 5. Then free 2-5 clamps to 0 beside purchased 3, giving 3.
            // Then free 0+1 with purchased 3-9 clamped to 0 gives 1.
            Assert.Equal(new[] { 5, 3, 1 }, fired);
            Assert.Equal((1, 0), (e.FreeExpeditionTicket, e.PurchasedExpeditionTicket));
        }

        [Fact]
        public void StartSpendsPurchasedTicketsFirstAndIsRefusedWithoutEnough()
        {
            var game = Game.Create();
            var e = game.ExpeditionModel;
            e.AddExpeditionTicket(1, 3);
            // In the bundled masters expedition 2 costs two tickets. The balances go from (1,3) to
            // (1,1), so purchased tickets are spent before the free one.
            e.StartExpedition(2, Hero);
            Assert.Equal((1, 1), (e.FreeExpeditionTicket, e.PurchasedExpeditionTicket));
            // This second start takes the last purchased ticket and the free one, leaving zero.
            e.StartExpedition(2, Hero);
            // With no tickets left the start returns null. The reload below shows the running
            // expedition 2 was kept rather than replaced.
            Assert.Null(e.StartExpedition(1, Hero));
            var next = Game.Reload(game).ExpeditionModel;
            Assert.Equal(0, next.ExpeditionTicket);
            Assert.Equal(2, next.CurrentExpedition.Item.ExpeditionMaster.Id);
        }

        [Fact]
        public void FirstFinishGrantsTheOneTimeItemAndUnlocksThenRewardsGoToTheStorehouse()
        {
            var game = Game.Create();
            var e = game.ExpeditionModel;
            // Finishing with nothing under way returns null. The null argument asks for a plain
            // finish, while a date asks for instant completion, as in the Ntp tests.
            Assert.Null(e.FinishExpedition(null));
            Assert.False(e.IsUnlocked(2) || game.CharacterModel.IsUnlocked(3));
            e.AddExpeditionTicket(2, null);
            e.StartExpedition(1, Hero);
            // The first finish of expedition 1 yields item 11 and drama 12, and it unlocks
            // expedition 2 and character 3.
            var first = e.FinishExpedition(null);
            Assert.Equal((11, (int?)12), (first.Item.ItemMasterId, first.DramaMasterId));
            Assert.True(e.IsUnlocked(2) && game.CharacterModel.IsUnlocked(3));
            e.StartExpedition(1, Hero);
            // A repeat finish has no drama and draws its item from 1 or 3. That item lands in the
            // storehouse, while the one-time item 11 appears only in AcquiredItemIds.
            var second = e.FinishExpedition(null);
            var g = Game.Reload(game);
            Assert.Null(second.DramaMasterId);
            Assert.Contains(second.Item.ItemMasterId, new[] { 1, 3 });
            Assert.Equal(new[] { second.Item.ItemMasterId }, g.Repository.StorehouseItems.Items.Select(x => x.ItemMasterId));
            Assert.Equal(new[] { 11 }, g.Repository.AcquiredItemIds.Items.Select(x => x.Value));
            // Both finishes count toward AchievedCount, and the finished run is cleared from
            // CurrentExpedition.
            Assert.Equal(2, g.Repository.ExpeditionRecords.GetItemByAliased(1).AchievedCount);
            Assert.Null(g.ExpeditionModel.CurrentExpedition.Item);
        }

        [Fact]
        public void UnlockExpeditionOpensALockedOneWithoutCountingACompletion()
        {
            var game = Game.Create();
            Assert.True(game.ExpeditionModel.IsUnlocked(1));
            // Expedition 1 is open from the start. Unlocking 2 by hand creates its record with
            // AchievedCount 0.
            game.ExpeditionModel.UnlockExpedition(2);
            var g = Game.Reload(game);
            Assert.True(g.ExpeditionModel.IsUnlocked(2));
            Assert.Equal(0, g.Repository.ExpeditionRecords.GetItemByAliased(2).AchievedCount);
        }

        [Fact]
        public void CharactersFallBackToTheFirstUnlockedAndIgnoreARepeatedUnlock()
        {
            var game = Game.Create();
            var c = game.CharacterModel;
            var adds = 0;
            c.UnlockedCharacterIds.Changed.Subscribe(_ => adds++);
            // Before any selection, the latest selected character is 1.
            Assert.Equal(1, c.LatestSelectedCharacterId);
            Assert.False(c.IsUnlocked(2));
            c.UnlockCharacter(2);
            // The repeated unlock is ignored: the Changed counter checked after the reload stays
            // at one.
            c.UnlockCharacter(2);
            c.SetLatestSelectedCharacterId(2);
            var n = Game.Reload(game).CharacterModel;
            Assert.Equal(1, adds);
            Assert.True(n.IsUnlocked(2));
            Assert.Equal(2, n.LatestSelectedCharacterId);
            // Baggage capacity is read for character 3, which this test never unlocks.
            Assert.Equal(25, n.GetBaggageCapacity(3));
        }
    }

    [Collection("Ntp")]
    public class ExpeditionNtpTests
    {
        [Fact]
        public void InstantCompletionIsRefusedPastTwoADayAndKeepsTheRun()
        {
            var game = Game.Create();
            var e = game.ExpeditionModel;
            e.AddExpeditionTicket(9, null);
            // A fresh save allows two instant completions.
            Assert.Equal(2, e.GetCompleteInstantlyRemainingCount());
            // On success, the out value is the current date, used below as now.
            Assert.True(e.TryGetExpeditionCompleteInstantlyDate(out var now));
            // The first finish is dated a day earlier, so only the next two use up today's
            // allowance of two.
            foreach (var dt in new[] { now.AddDays(-1), now, now })
            {
                e.StartExpedition(1, ExpeditionTests.Hero);
                Assert.NotNull(e.FinishExpedition(dt));
            }
            e.StartExpedition(1, ExpeditionTests.Hero);
            // A third instant completion on the same day returns null and leaves the started run
            // in place, as the reload confirms.
            Assert.Null(e.FinishExpedition(now));
            var g = Game.Reload(game).ExpeditionModel;
            Assert.NotNull(g.CurrentExpedition.Item);
            Assert.Equal(0, g.GetCompleteInstantlyRemainingCount());
            // Even when refused, the out parameter still carries a non-default date.
            Assert.False(g.TryGetExpeditionCompleteInstantlyDate(out var server));
            Assert.NotEqual(default, server);
            // Clearing the log restores both uses, so the kept run can then be finished.
            g.DebugClearCompleteInstantlyLog();
            Assert.Equal(2, g.GetCompleteInstantlyRemainingCount());
            Assert.NotNull(g.FinishExpedition(now));
        }

        [Fact]
        public void ConfirmTimeGivesNullPastThreeNetworkFailuresAndSuccessesPastFiveClearThem()
        {
            var game = Game.Create();
            var e = game.ExpeditionModel;
            var servers = Environment.GetEnvironmentVariable("NTP_SERVERS");
            // This call uses the process's own NTP_SERVERS value and is expected to succeed.
            Assert.True(e.ConfirmTime());
            // From here the lookup points at a host expected to give no answer, so each call
            // counts as a network failure.
            Environment.SetEnvironmentVariable("NTP_SERVERS", "127.0.0.2");
            try
            {
                // The first three failures still return true and the fourth returns null. While
                // over that limit, no instant completion is offered.
                Assert.Equal(new bool?[] { true, true, true, null }, Enumerable.Range(0, 4).Select(_ => e.ConfirmTime()));
                Assert.Equal(0, e.GetCompleteInstantlyRemainingCount());
                Assert.False(e.TryGetExpeditionCompleteInstantlyDate(out _));
            }
            finally
            {
                // Restored in finally so later tests see the original value even if an assert
                // above fails.
                Environment.SetEnvironmentVariable("NTP_SERVERS", servers);
            }
            // Five successes leave the failure count at 4 beside a success count of 5.
            for (var i = 0; i < 5; i++) Assert.True(e.ConfirmTime());
            var r = game.Repository;
            Assert.Equal((4, 5), (r.ExpeditionNetworkFailedCount.Item, r.ExpeditionValidationSuccessCount.Item));
            // The sixth success resets both counters, and the reload shows the zeros were saved.
            Assert.True(e.ConfirmTime());
            r = Game.Reload(game).Repository;
            Assert.Equal((0, 0), (r.ExpeditionNetworkFailedCount.Item, r.ExpeditionValidationSuccessCount.Item));
        }
    }
}
