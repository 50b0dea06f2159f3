/*
 * Runs cm-get on reply files saved in the test folder through from=, so no server is involved. The
 * tests check the booking files, trigger files, log and settings that each run leaves behind. They
 * cover OTA and THS_FetchBookingsRS replies, folders holding several files, several ini in one
 * settings file, the config= argument, refused runs, and a newer build placed beside the program
 * taking over the run.
 */
using System.IO;
using System.Linq;
using Xunit;
using static CmGetTests.CmGet;

namespace CmGetTests
{
    /// <summary>
    /// Jobs that read a saved reply (from=) or need no channel manager at all.
    /// </summary>
    public class SavedReplyTests
    {
        /// <summary>
        /// Two Book reservations from source WEB, built once and shared by several tests.
        /// </summary>
        static readonly string TwoBookings = OtaReply(
            Reservation("R1", "Book", "2026-12-01T10:00:00", "WEB", "late arrival"),
            Reservation("R2", "Book", "2026-12-02T08:00:00", "WEB", "quiet room"));

        [Theory]
        [InlineData("SITEMINDER")]
        [InlineData("LEVART")]
        public void SavedOtaReplyGivesABookingFileEachAndOneTrigger(string cm)
        {
            using (var run = new CmGet())
            {
                Directory.CreateDirectory(run.Dir + "/up");
                // upload points at a folder inside the test folder, so booking files are also
                // copied there.
                run.Write("cm-config.xml", $"<config><ini cm=\"{cm}\" user=\"demo\" password=\"demo\" upload=\"{run.Dir}/up\"/></config>");
                run.Write("replies/reply.xml", TwoBookings);

                // reply=no keeps cm-get from posting a confirmation, since no getep is set here.
                run.Run($"from={run.Dir}/replies reply=no");

                var bookings = run.Bookings;
                Assert.Equal(2, bookings.Length);
                Assert.StartsWith("action=new", bookings[0]);
                Assert.Contains("tx file name=tx\\tx", bookings[0]);
                Assert.Contains("booking source=WEB", bookings[0]);
                // The number files start empty in a fresh folder, so the first two references end
                // in 1 and 2.
                Assert.Contains("pms reference=satin1", bookings[0]);
                Assert.Contains("pms reference=satin2", bookings[1]);
                Assert.Single(run.Triggers);
                // The uploaded copy of the second booking matches the file in interface.
                Assert.Equal(bookings[1], File.ReadAllText(run.Dir + "/up/booking-2.txt"));
                // A clean run leaves get-errors at 0.
                Assert.Contains("get-errors=\"0\"", run.Read("cm-config.xml"));
            }
        }

        [Fact]
        public void SavedStaahReplyWritesBookingsAndMovesNextdate()
        {
            using (var run = new CmGet())
            {
                run.Write("cm-config.xml", "<config><ini cm=\"STAAH\" hotel=\"H1\" user=\"demo\" password=\"demo\"/></config>");
                // The Modify reservation was created before the Commit one, so nextdate follows
                // the Commit reservation even though it is not the last in the file.
                run.Write("replies/reply.xml", StaahReply(
                    "Commit", Reservation("S1", "Book", "2026-12-02T08:00:00", "WEB", "a"),
                    "Modify", Reservation("S2", "Modify", "2026-12-01T10:00:00", "WEB", "b")));

                run.Run($"from={run.Dir}/replies");

                var bookings = run.Bookings;
                Assert.Equal(2, bookings.Length);
                Assert.Single(run.Triggers);
                // One second past the newer CreateDateTime of the two.
                Assert.Contains("nextdate=\"2026-12-02T08:00:01\"", run.Read("cm-config.xml"));
                Assert.Contains("cm-get::STAAH success", run.Log);
            }
        }

        [Fact]
        public void EachBookingTakesItsOwnActionSourceAndNotes()
        {
            using (var run = new CmGet())
            {
                run.Write("cm-config.xml", "<config><ini cm=\"STAAH\" hotel=\"H1\" user=\"demo\" password=\"demo\"/></config>");
                // The Cancel request gets a POS ahead of HotelReservations, while its reservation
                // has none. Source B must then come from the enclosing request.
                run.Write("replies/reply.xml", StaahReply(
                    "Commit", Reservation("S1", "Book", "2026-12-01T10:00:00", "A", "late arrival"),
                    "Cancel", Reservation("S2", "Cancel", "2026-12-01T11:00:00", null, "refund"))
                    .Replace("\"Cancel\"><HotelReservations>", "\"Cancel\"><POS><Source><RequestorID ID=\"B\"/></Source></POS><HotelReservations>"));
                run.Run($"from={run.Dir}/replies");

                // The settings are rewritten between the two runs. Bookings from both runs land in
                // the same interface folder and are numbered on from the first run.
                run.Write("cm-config.xml", "<config><ini cm=\"SITEMINDER\" user=\"demo\" password=\"demo\"/></config>");
                run.Write("replies/reply.xml", OtaReply(
                    Reservation("M1", "Book", "2026-12-01T10:00:00", "C", "quiet room"),
                    Reservation("M2", "Cancel", "2026-12-01T11:00:00", "D", "no show"),
                    Reservation("M3", "Modify", "2026-12-01T12:00:00", null, "new dates")));
                run.Run($"from={run.Dir}/replies reply=no");

                var bookings = run.Bookings;
                Assert.Equal(5, bookings.Length);
                string[][] expected = {
                    new[] { "new", "A", "late arrival" }, new[] { "cancel", "B", "refund" },
                    new[] { "new", "C", "quiet room" }, new[] { "cancel", "D", "no show" }, new[] { "modify", "", "new dates" } };
                for (int i = 0; i < 5; i++)
                {
                    // Book (sent on as Commit) maps to new, Cancel to cancel and Modify to modify.
                    Assert.StartsWith("action=" + expected[i][0] + "\n", bookings[i]);
                    Assert.Contains("\nbooking source=" + expected[i][1] + "\n", bookings[i]);
                    // Each booking has exactly one notes line, holding the comment text.
                    Assert.Equal(new[] { "notes=" + expected[i][2] }, bookings[i].Split('\n').Where(l => l.StartsWith("notes=")));
                }
            }
        }

        [Fact]
        public void Update247ReadsEachSavedReplyInTheFolder()
        {
            using (var run = new CmGet())
            {
                run.Write("cm-config.xml", "<config><ini cm=\"UPDATE247\" user=\"demo\" password=\"demo\"/></config>");
                run.Write("replies/one.xml", OtaReply(Reservation("U1", "Book", "2026-12-01T10:00:00", "WEB", "a")));
                run.Write("replies/two.xml", OtaReply(Reservation("U2", "Cancel", "2026-12-01T10:00:00", "WEB", "b")));
                // skip.txt is not an .xml file, so it is never read.
                run.Write("replies/skip.txt", "not a reply");

                run.Run($"from={run.Dir}/replies reply=no");

                Assert.Equal(2, run.Bookings.Length);
                // Each saved file is handled on its own and gives its own trigger file.
                Assert.Equal(2, run.Triggers.Length);
            }
        }

        [Fact]
        public void SeveralIniRunOneAfterTheOther()
        {
            using (var run = new CmGet())
            {
                // Both ini start with get-errors set to 3 and 4. After a clean run, each reads 0.
                run.Write("cm-config.xml", "<config><ini cm=\"SITEMINDER\" get-errors=\"3\"/><ini cm=\"LEVART\" get-errors=\"4\"/></config>");
                run.Write("replies/reply.xml", TwoBookings);

                run.Run($"from={run.Dir}/replies reply=no");

                string log = run.Log;
                // The ini run in file order.
                Assert.True(log.IndexOf("started for cm = SITEMINDER") < log.IndexOf("started for cm = LEVART"));
                // Each ini reads the same saved reply, giving two bookings each.
                Assert.Equal(4, run.Bookings.Length);
                Assert.Equal(2, run.Read("cm-config.xml").Split(new[] { "get-errors=\"0\"" }, 0).Length - 1);
            }
        }

        [Fact]
        public void ConfigArgumentRunsThatFileThenTheDefault()
        {
            using (var run = new CmGet())
            {
                run.Write("other.xml", "<config><ini cm=\"LEVART\"/></config>");
                run.Write("cm-config.xml", "<config><ini cm=\"SITEMINDER\"/></config>");
                run.Write("replies/reply.xml", TwoBookings);

                // config= names another settings file, which runs before the default
                // cm-config.xml.
                run.Run($"config=other.xml delay=1 from={run.Dir}/replies reply=no");

                string log = run.Log;
                Assert.Contains("program delayed for 0 seconds", log);
                Assert.True(log.IndexOf("started for cm = LEVART") < log.IndexOf("started for cm = SITEMINDER"));
                Assert.Equal(4, run.Bookings.Length);
                // Counters are written to the file their ini came from.
                Assert.Contains("get-errors=\"0\"", run.Read("other.xml"));
            }
        }

        [Fact]
        public void RefusalsAreLogged()
        {
            using (var run = new CmGet())
            {
                run.Run("");
                // With no settings file yet, the run is refused and the refusal is logged.
                Assert.Contains("cm.ini does not exist", run.Log);

                run.Write("cm-config.xml", "<config><ini cm=\"nope\"/></config>");
                run.Run("");
                // An unknown cm is upper-cased in the message and logged with code -1003.
                Assert.Contains("-1003 cm-get::No such cm NOPE", run.Log);
            }
        }

        [Fact]
        public void NewerBuildBesideTheExeTakesOverTheRun()
        {
            using (var run = new CmGet())
            {
                // A copy of the program named satin-cm-get.exe in the program folder takes over
                // the run.
                File.Copy(System.AppDomain.CurrentDomain.BaseDirectory + "/cm-get.exe", run.Dir + "/satin-cm-get.exe");
                run.Write("cm-config.xml", "<config><ini cm=\"SITEMINDER\"/></config>");
                run.Write("replies/reply.xml", TwoBookings);

                run.Run($"from={run.Dir}/replies reply=no");

                // The first process does not wait for the one it started, so the test polls for
                // that run's trigger file.
                WaitFor(() => run.Triggers.Length == 1);
                Assert.Equal(2, run.Bookings.Length);
                // The log names the started exe together with its path= argument.
                Assert.Contains("satin-cm-get.exe path=", run.Log);
            }
        }
    }
}
