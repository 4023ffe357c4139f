/*
 * Checks ClientModel, StateFile and Transport without a window: how feed replies are applied or
 * refused, which notices are kept, when unread ones sound and with which sound, how state is saved
 * and loaded back, and which HTTP replies are refused. Replies and states come from Harness.
 * There, has_more is cursor < head and a state's cursor is its highest notice id, so the numbers
 * below follow from those two rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;
using static BlackoutRadar.Tests.Harness;

namespace BlackoutRadar.Tests
{
    public class ClientModelTests
    {
        [Fact]
        public void BootstrapIsStoredReadAndIncrementalRepliesStoreUnreadAndMoveTheCursor()
        {
            var model = new ClientModel(new ClientState());
            Assert.True(model.Apply(Feed(2, 2, true, Notice(1), Notice(2))));
            Assert.All(model.State.Notices, n => Assert.True(n.Read));

            // Cursor 4 below head 5 makes has_more true, which an incremental reply may carry. The
            // model's cursor moves to the reply's cursor, not its head, and the new notices stay
            // unread.
            Assert.True(model.Apply(Feed(4, 5, false, Notice(3), Notice(4))));
            Assert.Equal(4, model.State.Cursor);
            Assert.Equal(new[] { true, true, false, false }, model.State.Notices.Select(n => n.Read));
            // An empty reply at the cursor already held changes nothing, so Apply returns false.
            Assert.False(model.Apply(Feed(4, 4, false)));
        }

        [Fact]
        public void ResetMarksEveryNoticeReadAndMayMoveTheCursorBack()
        {
            var model = new ClientModel(State(true, Notice(9), Notice(10)));
            Feed reset = Feed(3, 3, true, Notice(3));
            // The reset flag is what lets a bootstrap meet an initialized state, and the cursor
            // falls from 10 to 3.
            reset.reset = true;
            Assert.True(model.Apply(reset));
            Assert.Equal(3, model.State.Cursor);
            Assert.Equal(new long[] { 9, 10, 3 }, model.State.Notices.Select(n => n.notification_id));
            Assert.All(model.State.Notices, n => Assert.True(n.Read));
        }

        [Fact]
        public void AReplyThatBreaksARuleIsRejectedWholeAndLeavesTheStateAsItWas()
        {
            // Each reply breaks one rule alone; initialized replies meet a state with cursor 2.
            var broken = new List<Tuple<bool, Feed>>();
            Action<bool, Feed, Action<Feed>> add = (initialized, feed, change) => { change(feed); broken.Add(Tuple.Create(initialized, feed)); };
            add(true, Feed(3, 3, false, Notice(3)), f => f.version = 2);
            add(false, Feed(1, 1, false, Notice(1)), f => { });
            add(true, Feed(3, 3, false, Notice(3)), f => f.has_more = true);
            add(true, Feed(3, 3, true, Notice(3)), f => { });
            add(false, Feed(4, 4, true, Notice(4), Notice(3)), f => { });
            add(false, Feed(3, 4, true, Notice(3), Notice(4)), f => { });
            // Notice 2 is not past the state's cursor of 2.
            add(true, Feed(3, 3, false, Notice(2), Notice(3)), f => { });
            // This reply and the next three each spoil one field of an otherwise valid bootstrap
            // item: the source, the level, a blank title, or a created_at that is not a timestamp.
            add(false, Feed(1, 1, true, Notice(1)), f => f.items[0].source = "web");
            add(false, Feed(1, 1, true, Notice(1)), f => f.items[0].level = 3);
            add(false, Feed(1, 1, true, Notice(1)), f => f.items[0].title = " ");
            add(false, Feed(1, 1, true, Notice(1)), f => f.items[0].created_at = "ontem");
            // Cursor 4 runs past the reply's only item, notice 3.
            add(true, Feed(4, 4, false, Notice(3)), f => { });
            foreach (var reply in broken)
            {
                var model = new ClientModel(reply.Item1 ? State(true, Notice(1), Notice(2)) : new ClientState());
                // Comparing the serialized state shows that a refused reply left no partial change
                // behind, not merely that no notice was added.
                string before = StateFile.Json.Serialize(model.State);
                Assert.Throws<InvalidDataException>(() => model.Apply(reply.Item2));
                Assert.Equal(before, StateFile.Json.Serialize(model.State));
            }
        }

        [Fact]
        public void OnlyTheThousandNewestReadNoticesAreKeptAndUnreadOnesNeverPruned()
        {
            // Ids 1 to 5 start unread and 6 to 1100 start read. After 1101 arrives unread, the
            // newest 1000 read ones (101 to 1100) stay and 6 to 100 go. The six unread notices, 1
            // to 5 and 1101, all remain, giving 1006.
            var model = new ClientModel(State(true, Enumerable.Range(1, 1100).Select(i => Notice(i, i > 5)).ToArray()));
            model.Apply(Feed(1101, 1101, false, Notice(1101)));
            List<long> ids = model.State.Notices.Select(n => n.notification_id).ToList();
            Assert.Equal(1006, ids.Count);
            Assert.Contains(1, ids);
            Assert.DoesNotContain(100, ids);
            Assert.Contains(101, ids);
            Assert.Contains(1101, ids);
        }

        [Fact]
        public void UnreadNoticesAreDueAtOnceThenEveryMinuteUntilReadAndNeverWhileDisabled()
        {
            var model = new ClientModel(State(true, Notice(1), Notice(2), Notice(3, true)));
            // Notice 3 is read, so only 1 and 2 are due. Played records when each notice last
            // sounded.
            Assert.Equal(new long[] { 1, 2 }, model.Due(0).Select(n => n.notification_id));
            model.Played(1, 0);
            model.Played(2, 0);
            // 59.9 is just short of the one-minute repeat, and 60 reaches it.
            Assert.Empty(model.Due(59.9));
            Assert.Equal(2, model.Due(60).Count);
            model.Read(new long[] { 1 });
            Assert.Equal(new long[] { 2 }, model.Due(60).Select(n => n.notification_id));
            model.State.Enabled = false;
            Assert.Empty(model.Due(120));
        }

        [Fact]
        public void SoundGoesBySourceThenByLevel()
        {
            // Source outage picks its sound whatever the level. Otherwise level 2 and the Harness
            // default of level 1 each get their own sound.
            Notice outage = Notice(1);
            outage.source = "outage";
            outage.level = 2;
            Notice urgent = Notice(2);
            urgent.level = 2;
            Assert.Equal("apito_04_subida.wav", ClientModel.Sound(outage));
            Assert.Equal("apito_09_harmonico.wav", ClientModel.Sound(urgent));
            Assert.Equal("apito_03_grave.wav", ClientModel.Sound(Notice(3)));
        }
    }

    public class StateFileTests
    {
        [Fact]
        public void SaveKeepsThePreviousFileAsBakAndLoadGivesTheStateBack()
        {
            string path = Path.Combine(TempFolder(), "client.json");
            StateFile.Save(path, State(true, Notice(1)));
            // The second save turns the first file into client.json.bak, whose cursor was 1.
            StateFile.Save(path, State(false, Notice(1, true), Notice(2, false, "Queda de energia")));
            ClientState loaded = StateFile.Load(path);
            Assert.Equal(2, loaded.Cursor);
            Assert.False(loaded.StartMinimized);
            Assert.Equal("Queda de energia", loaded.Notices[1].title);
            Assert.Equal(new[] { true, false }, loaded.Notices.Select(n => n.Read));
            Assert.Equal(1, StateFile.Load(path + ".bak").Cursor);
            Assert.False(File.Exists(path + ".tmp"));
        }

        [Fact]
        public void LoadFallsBackToTheBakThenToTheDefaultState()
        {
            string path = Path.Combine(TempFolder(), "client.json");
            StateFile.Save(path, State(true, Notice(1)));
            StateFile.Save(path, State(true, Notice(1), Notice(2)));
            // The main file now has cursor 2 and the backup cursor 1, so a loaded cursor of 1
            // shows that Load fell back to the backup.
            File.WriteAllText(path, "não é json");
            Assert.Equal(1, StateFile.Load(path).Cursor);
            ClientState wrongLevel = State(true, Notice(1), Notice(2));
            wrongLevel.Notices[1].level = 5;
            File.WriteAllText(path, StateFile.Json.Serialize(wrongLevel));
            Assert.Equal(1, StateFile.Load(path).Cursor);
            // With both files unusable, Load returns the default state instead of throwing.
            File.WriteAllText(path + ".bak", "");
            ClientState fallback = StateFile.Load(path);
            Assert.False(fallback.Initialized);
            Assert.Empty(fallback.Notices);
        }
    }

    public class TransportTests
    {
        [Fact]
        public void FetchRejectsAnotherStatusARedirectAndAnOversizedBody()
        {
            // The after parameter picks the reply: 1 gets status 202, 2 gets a 302 to after=3, 3
            // gets a 200 with 2,000,001 zero bytes, and anything else gets an empty 200.
            string site = "http://127.0.0.1:" + FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add(site + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    // GetContext throws once listener.Stop runs in the finally below, and the
                    // catch then ends this background thread.
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        string after = context.Request.QueryString["after"];
                        byte[] body = new byte[after == "3" ? 2000001 : 0];
                        context.Response.StatusCode = after == "1" ? 202 : after == "2" ? 302 : 200;
                        if (after == "2") context.Response.RedirectLocation = site + "/api/notifications/feed?after=3";
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("BLACKOUT_RADAR_SITE", site);
            try
            {
                Assert.Throws<IOException>(() => Transport.Fetch(true, 1));
                // The redirect is not followed. Its target would give InvalidDataException for the
                // body, yet IOException is expected.
                Assert.Throws<IOException>(() => Transport.Fetch(true, 2));
                Assert.Throws<InvalidDataException>(() => Transport.Fetch(true, 3));
            }
            finally
            {
                // Puts back the unreachable site that Harness sets, so forms built by later tests
                // reach no server.
                Environment.SetEnvironmentVariable("BLACKOUT_RADAR_SITE", "http://127.0.0.1:1");
                listener.Stop();
            }
        }
    }
}
