// Stand-in for the channel managers' web services (the OTA exchange and STAAH's
// THS_FetchBookingsRQ), so that cm-get's downloads can run on this machine. It is not their code:
// it answers what cm-get sends, from a folder of reservation files, and keeps the confirmations
// in memory while it runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace CmServer
{
    public class Server : IDisposable
    {
        const string ota = "http://www.opentravel.org/OTA/2003/05";
        readonly HttpListener listener = new HttpListener();
        readonly HashSet<string> confirmed = new HashSet<string>();
        readonly string folder, hotel, user, password;

        /// <summary>
        /// Listens on the prefix (such as http://127.0.0.1:8642/) from here on; Serve answers.
        /// </summary>
        public Server(string prefix, string folder, string hotel, string user, string password)
        {
            this.folder = folder;
            this.hotel = hotel;
            this.user = user;
            this.password = password;
            listener.Prefixes.Add(prefix);
            listener.Start();
        }

        static void Main(string[] args)
        {
            new Server(args[0], args[1], args[2], args[3], args[4]).Serve();
        }

        /// <summary>
        /// Answers one request after another, each with HTTP 200, until the listener is closed.
        /// </summary>
        public void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string text;
                try { text = answer(context.Request); }
                catch (Exception ex) { text = "<OTA_ErrorRS ErrorMessage=\"" + SecurityElement.Escape(ex.Message) + "\"/>"; }
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        string answer(HttpListenerRequest request)
        {
            if (request.HttpMethod == "GET") return "OK";
            XmlDocument rq = new XmlDocument();
            rq.Load(request.InputStream);
            XmlElement root = rq.DocumentElement;
            if (root.LocalName == "THS_FetchBookingsRQ") return fetchBookings(root);

            string rs = root.LocalName.Replace("RQ", "RS");
            XmlElement id = (XmlElement)rq.GetElementsByTagName("RequestorID", ota)[0];
            if (id == null || id.GetAttribute("ID") != user || id.GetAttribute("MessagePassword") != password)
                return errors(rs, "wrong user or password");
            if (root.LocalName == "OTA_NotifReportRQ")
            {
                foreach (XmlElement e in rq.GetElementsByTagName("UniqueID", ota)) confirmed.Add(e.GetAttribute("ID"));
                return reply(rs, "<Success/>");
            }
            if (root.LocalName != "OTA_ReadRQ") return errors(rs, "unknown request " + root.LocalName);
            XmlElement read = (XmlElement)rq.GetElementsByTagName("HotelReadRequest", ota)[0];
            if (read == null || read.GetAttribute("HotelCode") != hotel) return errors(rs, "unknown hotel");
            string list = "";
            foreach (XmlElement res in reservations())
                if (!confirmed.Contains(res["UniqueID", ota].GetAttribute("ID"))) list += res.OuterXml;
            return reply(rs, "<Success/><ReservationsList>" + list + "</ReservationsList>");
        }

        /// <summary>
        /// STAAH: each reservation created at or after DateSince, in its own OTA_HotelResNotifRQ.
        /// </summary>
        string fetchBookings(XmlElement rq)
        {
            if (rq.SelectSingleNode("Authentication/Username").InnerText != user || rq.SelectSingleNode("Authentication/Password").InnerText != password ||
                ((XmlElement)rq.SelectSingleNode("Location")).GetAttribute("LocationId") != hotel)
                return "<OTA_ErrorRS ErrorMessage=\"wrong user, password or hotel\"/>";
            DateTime since = DateTime.Parse(rq.SelectSingleNode("Location/DateSince").InnerText, CultureInfo.InvariantCulture);
            string body = "";
            foreach (XmlElement res in reservations())
            {
                if (DateTime.Parse(res.GetAttribute("CreateDateTime"), CultureInfo.InvariantCulture) < since) continue;
                string status = res.GetAttribute("ResStatus");
                body += "<OTA_HotelResNotifRQ xmlns=\"" + ota + "\" ResStatus=\"" + (status == "Book" ? "Commit" : status) + "\"><HotelReservations>" + res.OuterXml + "</HotelReservations></OTA_HotelResNotifRQ>";
            }
            return "<THS_FetchBookingsRS>" + body + "</THS_FetchBookingsRS>";
        }

        /// <summary>
        /// The folder is read at each request, so files added while it runs are served too.
        /// </summary>
        IEnumerable<XmlElement> reservations()
        {
            string[] files = Directory.GetFiles(folder, "*.xml");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                yield return doc.DocumentElement;
            }
        }

        static string errors(string rs, string text)
        {
            return reply(rs, "<Errors><Error Type=\"4\" ShortText=\"" + SecurityElement.Escape(text) + "\"/></Errors>");
        }

        /// <summary>
        /// An OTA reply element named rs around the body.
        /// </summary>
        static string reply(string rs, string body)
        {
            return "<" + rs + " xmlns=\"" + ota + "\">" + body + "</" + rs + ">";
        }
    }
}
