/*
 * Test helper that gives each test its own temporary program folder with a replies subfolder. It
 * runs the built cm-get.exe there under mono with path= pointing at that folder, then reads back
 * the log, settings and output files. The static builders produce OTA and THS_FetchBookingsRS
 * reply XML for the saved-reply tests, and Dispose removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace CmGetTests
{
    /// <summary>
    /// A fresh lower-case program folder in which the built cm-get.exe runs under mono.
    /// </summary>
    sealed class CmGet : IDisposable
    {
        public const string Ota = "http://www.opentravel.org/OTA/2003/05";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "cmget-" + Guid.NewGuid().ToString("N"));

        public CmGet()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "replies"));
        }

        public void Write(string name, string text) => File.WriteAllText(Path.Combine(Dir, name), text);

        public string Read(string name) => File.ReadAllText(Path.Combine(Dir, name));

        public string Log => Read("cm-get.txt");

        /// <summary>
        /// Ordered by path length and then by name, so booking-10 comes after booking-9 and the
        /// files read in number order.
        /// </summary>
        public string[] Bookings => Directory.GetFiles(Path.Combine(Dir, "interface"), "booking-*.txt").OrderBy(f => f.Length).ThenBy(f => f).Select(File.ReadAllText).ToArray();

        public string[] Triggers => Directory.GetFiles(Path.Combine(Dir, "interface"), "in-cm-get-*.txt");

        public void Run(string args)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cm-get.exe") + "\" path=" + Dir + " " + args) { UseShellExecute = false };
            // MONO_IOMAP=all lets mono resolve the backslash-separated and differently cased paths
            // that cm-get builds.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(start))
                if (!p.WaitForExit(120000)) p.Kill();
        }

        public static void WaitFor(Func<bool> done)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds. It returns without failing if
            // done never turns true, and the caller's asserts then report the failure.
            for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(100);
        }

        /// <summary>
        /// A reservation without POS when source is null.
        /// </summary>
        public static string Reservation(string id, string status, string created, string source, string note) =>
            $"<HotelReservation ResStatus=\"{status}\" CreateDateTime=\"{created}\">" + (source == null ? "" : $"<POS><Source><RequestorID ID=\"{source}\"/></Source></POS>") + $"<UniqueID Type=\"14\" ID=\"{id}\"/>" +
            "<RoomStays><RoomStay><TimeSpan Start=\"2026-12-20\" End=\"2026-12-22\"/><RoomRates><RoomRate><Total AmountAfterTax=\"200\"/></RoomRate></RoomRates></RoomStay></RoomStays>" +
            $"<ResGlobalInfo><Comments><Comment><Text>{note}</Text></Comment></Comments><HotelReservationIDs><HotelReservationID ResID_Value=\"{id}\"/></HotelReservationIDs></ResGlobalInfo></HotelReservation>";

        public static string OtaReply(params string[] reservations) =>
            $"<OTA_ResRetrieveRS xmlns=\"{Ota}\"><Success/><ReservationsList>{string.Concat(reservations)}</ReservationsList></OTA_ResRetrieveRS>";

        /// <summary>
        /// A STAAH reply: one OTA_HotelResNotifRQ per reservation, with the ResStatus given
        /// before it.
        /// </summary>
        public static string StaahReply(params string[] statusThenReservation)
        {
            string body = "";
            // Arguments come in pairs of status then reservation. An odd count throws at i + 1.
            for (int i = 0; i < statusThenReservation.Length; i += 2)
                body += $"<OTA_HotelResNotifRQ xmlns=\"{Ota}\" ResStatus=\"{statusThenReservation[i]}\"><HotelReservations>{statusThenReservation[i + 1]}</HotelReservations></OTA_HotelResNotifRQ>";
            return "<THS_FetchBookingsRS>" + body + "</THS_FetchBookingsRS>";
        }

        public void Dispose()
        {
            // An IOException during deletion is ignored and the folder is left behind.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
