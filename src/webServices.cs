/*
 * Holds the program-wide state of a cm-get run and carries out the OTA exchange. g.filepath must
 * be set before webService.init runs, because init builds every path from it. init loads the
 * settings file and keeps several <ini> elements in g.cmIni, where g.currentCM chooses the active
 * one. g reads and writes settings through that active element, saving the whole file on each
 * write, and keeps running numbers in small files. OTA_ReadRQ posts a read request and saves the
 * reply under tx. OTA_ResRetrieveRS turns a reply into booking output and can confirm its
 * reservation IDs back to getep.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;

namespace webServices
{
    /// <summary>
    /// Program-wide state and helpers: the settings of the current channel manager, the log with
    /// its error counters, booking and interface numbers, and the hand-over to a newer build.
    /// </summary>
    public static class g
    {
        /// <summary>
        /// Program folder prefix. Every path here is built by plain concatenation, so it must end
        /// with a separator.
        /// </summary>
        public static string filepath;
        /// <summary>
        /// File name of the settings document, relative to filepath. setConfigValue saves back to
        /// it.
        /// </summary>
        public static string cm_config;
        /// <summary>
        /// Set by init only when the settings file has more than one &lt;ini&gt;. While it is null,
        /// ini() falls back to the single element.
        /// </summary>
        public static XmlNodeList cmIni;
        /// <summary>
        /// Index into cmIni of the channel manager being run. It is ignored while cmIni is null.
        /// </summary>
        public static int currentCM = 0;
        internal static XmlDocument config;
        internal static string logFile;

        public static string getExecutablePath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// The &lt;ini&gt; element of the channel manager that runs now: cmIni[currentCM] when the
        /// settings file holds several, else its only one.
        /// </summary>
        static XmlElement ini()
        {
            // With several ini, currentCM must be a valid index into cmIni.
            if (cmIni != null) return (XmlElement)cmIni[currentCM];
            // Before init, or when the settings file is missing, there is no element and every
            // setting reads as missing.
            if (config == null) return null;
            return (XmlElement)config.SelectSingleNode("/config/ini");
        }

        /// <summary>
        /// A missing setting reads as "***".
        /// </summary>
        public static string getConfigValue(string key)
        {
            XmlElement e = ini();
            // Callers test for the "***" marker: UploadFile takes it to mean no upload folder, and
            // getCredentials passes it on as a user or password.
            if (e == null || !e.HasAttribute(key)) return "***";
            return e.GetAttribute(key);
        }

        public static void setConfigValue(string key, string value)
        {
            XmlElement e = ini();
            // With no settings loaded the value is dropped, so counters are not kept on a run
            // without a settings file.
            if (e == null) return;
            e.SetAttribute(key, value);
            // The whole document is saved on each call. cmIni's elements belong to the same
            // g.config, so the other ini are written back unchanged.
            config.Save(filepath + cm_config);
        }

        public static string[] getCredentials()
        {
            // Index 0 is the user and index 1 the password.
            return new string[] { getConfigValue("user"), getConfigValue("password") };
        }

        public static void WriteLog(string msg)
        {
            WriteLog(msg, 0, false);
        }

        /// <summary>
        /// A negative code counts one more error in get-errors, and a bad one also in
        /// get-bad-errors.
        /// </summary>
        public static void WriteLog(string msg, int code, bool bad)
        {
            // Each line holds the timestamp, webService.Source, the code and then the message,
            // appended to the log file.
            File.AppendAllText(filepath + logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + webService.Source + " " + code + " " + msg + Environment.NewLine);
            // Example: WriteLog(m, -6, false) raises get-errors from 3 to 4. WriteLog(m, -6, true)
            // raises get-bad-errors as well. A code of 0 or above leaves both counters alone.
            if (code < 0) addOne("get-errors");
            if (code < 0 && bad) addOne("get-bad-errors");
        }

        static void addOne(string key)
        {
            int n = 0;
            // A missing ("***") or non-numeric value fails to parse and leaves n at 0, so the
            // counter becomes 1.
            Int32.TryParse(getConfigValue(key), out n);
            setConfigValue(key, (n + 1).ToString());
        }

        public static string GetNextID()
        {
            return nextNumber("cm-get-booking-id.txt");
        }

        public static string GetID(bool outgoing)
        {
            return nextNumber(outgoing ? "cm-get-out-id.txt" : "cm-get-in-id.txt");
        }

        /// <summary>
        /// Each number is kept in its own file in the program folder, so every settings file
        /// shares it.
        /// </summary>
        static string nextNumber(string name)
        {
            int n = 0;
            // A missing or non-numeric number file counts as 0, so the first number handed out is
            // 1.
            if (File.Exists(filepath + name)) Int32.TryParse(File.ReadAllText(filepath + name), out n);
            n++;
            // The new value is stored before it is returned, so the next call gets one more.
            File.WriteAllText(filepath + name, n.ToString());
            return n.ToString();
        }

        public static Process PriorProcess()
        {
            Process current = Process.GetCurrentProcess();
            // Any other process with the same name counts, and the first one found is returned.
            // The result is null when this is the only one.
            foreach (Process p in Process.GetProcessesByName(current.ProcessName))
                if (p.Id != current.Id) return p;
            return null;
        }

        /// <summary>
        /// Hands the run over to name.exe in the program folder, with this program's arguments.
        /// </summary>
        public static bool Run46(string name)
        {
            string exe = filepath + name + ".exe";
            if (!File.Exists(exe)) return false;
            // Returns false when the running program already is name.exe, so the started build
            // does not hand over to itself again.
            if (Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLower() == name.ToLower()) return false;
            string[] args = Environment.GetCommandLineArgs();
            string line = "";
            // Index 0 is the program itself and is skipped. Each other argument is wrapped in
            // quotes, so one containing a space stays one argument.
            for (int i = 1; i < args.Length; i++) line += " \"" + args[i] + "\"";
            // The new process is not waited for. True tells the caller that the run has been
            // handed over.
            Process.Start(exe, line);
            return true;
        }

        public static void UploadFile(string file)
        {
            string upload = getConfigValue("upload");
            if (upload == "***") return;
            // The target name is everything after the last backslash, and an existing copy is
            // overwritten. Example: interface\booking-2.txt is copied to upload\booking-2.txt.
            File.Copy(file, upload + "\\" + file.Substring(file.LastIndexOf('\\') + 1), true);
        }
    }

    /// <summary>
    /// The run's settings and the OTA exchange with a channel manager's web service.
    /// </summary>
    public static class webService
    {
        public static string process;
        /// <summary>
        /// Written into every log line and into the error messages. It is set outside this class.
        /// </summary>
        public static string Source;
        /// <summary>
        /// The folder where booking output goes. init sets it to filepath plus interface.
        /// </summary>
        public static string folder;
        public static bool iniExists;
        /// <summary>
        /// Path of the read reply most recently saved by OTA_ReadRQ.
        /// </summary>
        public static string xmlFile;
        public static string xmlMainFile;
        static string version;
        const string ota = "http://www.opentravel.org/OTA/2003/05";

        public static void new_init(string path)
        {
            // Makes sure the interface folder exists before bookings are written into it.
            if (!Directory.Exists(path + "interface")) Directory.CreateDirectory(path + "interface");
        }

        public static void init(string logName, string version, string config)
        {
            g.logFile = logName;
            webService.version = version;
            g.cm_config = config;
            folder = g.filepath + "interface";
            iniExists = File.Exists(g.filepath + config);
            // Cleared first so that settings from an earlier init, such as another config file,
            // are not carried over.
            g.config = null;
            g.cmIni = null;
            // With no settings file, config and cmIni stay null. getConfigValue then returns "***"
            // and setConfigValue does nothing.
            if (!iniExists) return;
            g.config = new XmlDocument();
            g.config.Load(g.filepath + config);
            XmlNodeList list = g.config.SelectNodes("/config/ini");
            // A single ini is found by XPath in ini(), so cmIni stays null for it.
            if (list.Count > 1) g.cmIni = list;
        }

        public static XmlDocument OTA_ReadRQ(string hotel, string user, string password, string endpoint)
        {
            // The hotel, user and password are XML-escaped, so values containing & or < still give
            // a well-formed request.
            XmlDocument doc = post(endpoint, "<OTA_ReadRQ xmlns=\"" + ota + "\" Version=\"1.0\">" + pos(user, password) +
                "<ReadRequests><HotelReadRequest HotelCode=\"" + SecurityElement.Escape(hotel) + "\"/></ReadRequests></OTA_ReadRQ>");
            if (!Directory.Exists(g.filepath + "tx")) Directory.CreateDirectory(g.filepath + "tx");
            // The name carries the time down to the hundred-thousandth of a second, so replies
            // saved in quick succession get distinct files.
            xmlFile = g.filepath + "tx\\tx" + DateTime.Now.ToString("yyMMdd-HHmmss-fffff") + "-read.xml";
            doc.Save(xmlFile);
            return doc;
        }

        /// <summary>
        /// Writes a booking file for each reservation of the reply, each in its own
        /// OTA_HotelResNotifRQ, and with reply confirms them to the channel manager.
        /// </summary>
        public static bool OTA_ResRetrieveRS(XmlDocument doc, bool reply)
        {
            // A reply without an OTA Success element fails. Each Error is logged with code -6,
            // which adds to get-errors, and nothing is written.
            if (doc.GetElementsByTagName("Success", ota).Count == 0)
            {
                foreach (XmlElement e in doc.GetElementsByTagName("Error", ota))
                    g.WriteLog("cm-get::" + Source + " error: " + e.GetAttribute("ShortText") + " " + e.InnerText, -6, false);
                return false;
            }
            XmlDocument outdoc = new XmlDocument();
            outdoc.AppendChild(outdoc.CreateElement("Reservations", ota));
            string ids = "";
            foreach (XmlElement res in doc.GetElementsByTagName("HotelReservation", ota))
            {
                XmlElement rq = outdoc.CreateElement("OTA_HotelResNotifRQ", ota);
                string status = res.GetAttribute("ResStatus");
                // Book is passed on as Commit, while other statuses such as Cancel or Modify pass
                // unchanged.
                rq.SetAttribute("ResStatus", status == "Book" ? "Commit" : status);
                // ImportNode copies the reservation into outdoc, so the input reply is left as it
                // was.
                rq.AppendChild(outdoc.CreateElement("HotelReservations", ota)).AppendChild(outdoc.ImportNode(res, true));
                outdoc.DocumentElement.AppendChild(rq);
                // Each reservation needs a UniqueID child. Its escaped ID is collected for the
                // confirmation.
                ids += "<HotelReservation><UniqueID Type=\"14\" ID=\"" + SecurityElement.Escape(res["UniqueID", ota].GetAttribute("ID")) + "\"/></HotelReservation>";
            }
            Get.Program.OutputXML(folder, outdoc);
            // No confirmation is sent without reply, or when the reply held no reservations.
            if (!reply || ids == "") return true;

            string[] s = g.getCredentials();
            // The confirmation always goes to the configured getep with the configured
            // credentials, even when the reply came from a saved file.
            XmlDocument rs = post(g.getConfigValue("getep"), "<OTA_NotifReportRQ xmlns=\"" + ota + "\" Version=\"1.0\">" + pos(s[0], s[1]) +
                "<Success/><NotifDetails><HotelNotifReport><HotelReservations>" + ids + "</HotelReservations></HotelNotifReport></NotifDetails></OTA_NotifReportRQ>");
            if (rs.GetElementsByTagName("Success", ota).Count > 0) return true;
            // A confirmation without Success is logged with code -6, but the booking output has
            // already been written.
            g.WriteLog("cm-get::" + Source + " reservations not confirmed: " + rs.OuterXml, -6, false);
            return false;
        }

        public static void writeNotes(TextWriter writer, string text)
        {
            // Carriage returns are dropped, and each line of the text gets its own notes= line.
            // For example, "a\r\nb" writes notes=a and notes=b.
            foreach (string line in text.Replace("\r", "").Split('\n')) writer.WriteLine("notes=" + line);
        }

        static string pos(string user, string password)
        {
            return "<POS><Source><RequestorID ID=\"" + SecurityElement.Escape(user) + "\" MessagePassword=\"" + SecurityElement.Escape(password) + "\"/></Source></POS>";
        }

        static XmlDocument post(string endpoint, string body)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(endpoint);
            req.Method = "POST";
            req.ContentType = "text/xml";
            // version is the one passed to init.
            req.UserAgent = process + "/" + version;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            using (Stream reqStream = req.GetRequestStream()) reqStream.Write(bytes, 0, bytes.Length);
            XmlDocument doc = new XmlDocument();
            // An HTTP error status or a body that is not XML throws to the caller.
            using (WebResponse resp = req.GetResponse()) doc.Load(resp.GetResponseStream());
            return doc;
        }
    }
}
