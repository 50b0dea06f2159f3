/*
 * Runs cm-get against a CmServer.Server started for each test, with a settings file whose getep
 * points at that server. The server keeps its confirmations in memory. Within one test a later run
 * therefore sees only what earlier runs left unconfirmed, while each new test starts with a server
 * that has confirmed nothing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace CmGetTests
{
    /// <summary>
    /// Each download job run against the channel-manager stand-in, started for each test on a
    /// free loopback port and serving the three sample reservations (newest 2026-12-05T18:40:00)
    /// to user demo with a password that XML must escape.
    /// </summary>
    public class LiveTests : IDisposable
    {
        readonly CmServer.Server server;
        readonly string getep;

        public LiveTests()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so that the
            // server can take that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            getep = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            server = new CmServer.Server(getep, AppDomain.CurrentDomain.BaseDirectory + "/reservations", "demo", "demo", "de&mo<");
            // Serve blocks, so it runs on a background thread. Dispose closes the listener, which
            // ends Serve's loop.
            new Thread(server.Serve) { IsBackground = true }.Start();
        }

        public void Dispose() => server.Dispose();

        /// <summary>
        /// The default password is the server's password in escaped XML form. cm-get must escape it
        /// again in its requests, and passing another value gets the run rejected.
        /// </summary>
        string Ini(string cm, string password = "de&amp;mo&lt;", string more = "") =>
            $"<ini cm=\"{cm}\" hotel=\"demo\" user=\"demo\" password=\"{password}\" getep=\"{getep}\" {more}/>";

        [Fact]
        public void StaahWritesTheNewBookingsAndMovesNextdatePastTheNewest()
        {
            using (var run = new CmGet())
            {
                run.Write("cm-config.xml", "<config>" + Ini("STAAH") + "</config>");

                run.Run("");
                Assert.Equal(3, run.Bookings.Length);
                // nextdate becomes one second past the newest CreateDateTime served, so the next
                // run asks only for later reservations.
                Assert.Contains("nextdate=\"2026-12-05T18:40:01\"", run.Read("cm-config.xml"));

                run.Run("");
                Assert.Equal(3, run.Bookings.Length);
                // The second run finds nothing newer: there are still three booking files, and a
                // trigger file exists only from the first run.
                Assert.Single(run.Triggers);
            }
        }

        [Fact]
        public void SiteMinderConfirmsTheBookingsUnlessReplyIsNo()
        {
            using (var run = new CmGet())
            {
                run.Write("cm-config.xml", "<config>" + Ini("SITEMINDER") + "</config>");

                run.Run("reply=no");
                Assert.Contains("surname=Lee", run.Bookings[0]);
                run.Run("reply=no");
                // reply=no leaves the reservations unconfirmed, so the second run downloads all
                // three again, making six files.
                Assert.Equal(6, run.Bookings.Length);

                run.Run("");
                run.Run("");
                // The first confirming run downloads the same three once more and confirms them.
                // The last run finds nothing left, so there are nine files in all.
                Assert.Equal(9, run.Bookings.Length);
            }
        }

        [Theory]
        [InlineData("LEVART")]
        [InlineData("RESONLINE")]
        [InlineData("USEROSS")]
        [InlineData("UPDATE247")]
        public void OtaDownloadWritesAndConfirmsTheBookings(string cm)
        {
            using (var run = new CmGet())
            {
                run.Write("cm-config.xml", "<config>" + Ini(cm) + "</config>");

                run.Run("");
                run.Run("");

                // The second run gets nothing, because the first run confirmed every reservation.
                Assert.Equal(3, run.Bookings.Length);
                Assert.Single(run.Triggers);
            }
        }

        [Fact]
        public void ProvokeLogsThePingAndDownloadsNothing()
        {
            using (var run = new CmGet())
            {
                run.Write("cm-config.xml", "<config>" + Ini("SITEMINDER") + "</config>");

                run.Run("-provoke");

                // The server answers any GET with OK.
                Assert.Contains("cm-get: ping " + getep + " answered OK", run.Log);
                Assert.Empty(run.Bookings);
            }
        }

        [Fact]
        public void WrongPasswordIsLoggedAndWritesNoBooking()
        {
            using (var run = new CmGet())
            {
                // Both ini are rejected by the server. The second ini, which uses the THS fetch,
                // carries a nextdate that must stay unchanged.
                run.Write("cm-config.xml", "<config>" + Ini("SITEMINDER", "nope") + Ini("STAAH", "nope", "nextdate=\"2026-12-01\"") + "</config>");

                run.Run("");

                string log = run.Log, config = run.Read("cm-config.xml");
                // The OTA job logs the server's Error with code -6, and the THS fetch job logs its
                // error with code -11.
                Assert.Contains("SITEMINDER -6 cm-get::SITEMINDER error: wrong user or password", log);
                Assert.Contains("STAAH -11 cm-get::STAAH Error: wrong user, password or hotel", log);
                Assert.Empty(run.Bookings);
                // On the second ini, nextdate is unmoved and one error has been counted.
                Assert.Contains("nextdate=\"2026-12-01\" get-errors=\"1\"", config);
            }
        }
    }
}
