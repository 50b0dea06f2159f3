/*
 * Downloads reservations from one of several booking services and turns them into booking text
 * files. Main parses key=value arguments, sets up the shared webServices state, may sleep for a
 * random delay, and then runs process on a worker thread. It runs once per cmIni entry, or once
 * without cmIni, and a second time when a config argument was given. process reads the arguments
 * again and picks a branch from the upper-cased "cm" config value. Each branch either hands off to
 * a service-specific class or fetches OTA XML itself. For STAAH, OutputXML writes and uploads one
 * booking file per reservation and drops an interface record, and its result sets the next fetch
 * date.
 */
using System.Reflection;
using System.IO;
using System.Threading;
using System;
using System.Xml;
using System.Web;
using System.Data;
using System.Net;
using System.Text;
using System.Security;

namespace Get
{
    /// <summary>
    /// Main and the worker threads it starts share this static state. Each thread is polled until
    /// it ends before the next one starts, so only one process run is active at a time.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Cleared by an argument such as reply=no or reply=false, and passed on to
        /// OTA_ResRetrieveRS and downloadBookings. Nothing sets it back to true, so it stays
        /// cleared for every later process run.
        /// </summary>
        static bool doReply = true;
        /// <summary>
        /// Set by from=folder. After parsing, filefolder always ends with a backslash. The
        /// SITEMINDER, LEVART and STAAH branches then load an .xml file from that folder instead of
        /// calling the service.
        /// </summary>
        static bool fromfile = false;
        static string filefolder=null;

        static void Main(string[] args)
        {
            try
            {
                string executablepath = webServices.g.getExecutablePath();
                string cm = "1";
                string config = "cm-config.xml";
                webServices.webService.process = "cm-get";
                string delay = "0";
                bool swap_ini = false;
                // Each argument is lower-cased before it is split on '='. Keys and values, folder
                // paths included, are therefore stored in lower case. Unknown keys are ignored.
                for (int i = 0; i < args.Length; i++)
                {
                    string[] s = args[i].ToLower().Split('=');
                    if (s[0] == "reply" && (s[1].StartsWith("n") || s[1].StartsWith("f"))) doReply = false; 
                    else if(s[0] == "from"){
                        fromfile=true;
                        filefolder=s[1];
                        // The trailing separator lets file names be appended by plain
                        // concatenation.
                        if(!s[1].EndsWith("\\"))filefolder+="\\";
                    }
                    else if(s[0] == "path"){
                        executablepath = s[1]; //used to find ini file
                    }
                    else if (s[0] == "config"){
                        config = s[1];
                        // Records that a non-default config was chosen. After the first run this
                        // triggers a second process run with cm-config.xml.
                        swap_ini = true;
                    }
                    else if (s[0] == "delay")
                    {
                        delay = s[1];
                    }
                    else if (s[0] == "cm")
                    {
                        cm = s[1];
                    }
                }
                // Normalised so that later paths such as tx\\ and interface\\ can be appended
                // directly.
                if (!executablepath.EndsWith("\\")) executablepath += "\\";
                webServices.g.filepath = executablepath;
                // new_init gets the path first. init then gets the log name, this assembly's
                // version and the chosen config file.
                webServices.webService.new_init(executablepath);
                webServices.webService.init("cm-get.txt", Assembly.GetExecutingAssembly().GetName().Version.ToString(), config);
                // When Run46 returns true, Main ends before any download is attempted.
                if (webServices.g.Run46("satin-cm-get")) return;

                webServices.webService.Source = "GET";
                // This is checked after init, so it reflects the config chosen above. Without the
                // ini, nothing runs.
                if (!webServices.webService.iniExists)
                {
                    webServices.g.WriteLog("cm.ini does not exist");
                    return;
                }
                // delay=N sleeps a random whole number of seconds from 0 to N-1; for example,
                // delay=60 sleeps between 0 and 59 seconds. A non-numeric or zero value skips the
                // wait.
                if (delay != "0")
                {
                    int d = 0;
                    if (Int32.TryParse(delay, out d))
                    {
                        if (d != 0)
                        {
                            Random rnd = new Random();
                            int rnumber = rnd.Next(0, d);
                            webServices.g.WriteLog("program delayed for " + rnumber.ToString() + " seconds");
                            Thread.Sleep(rnumber * 1000);
                        }
                    }
                }
                // With cmIni present, each entry is handled in turn. currentCM selects the entry,
                // and polling once a second holds the loop until that thread ends, so runs never
                // overlap.
                if (webServices.g.cmIni != null)
                {
                    for (int a = 0; a < webServices.g.cmIni.Count;a++)
                    {
                        webServices.g.currentCM = a;
                        Thread thread = new Thread(() => process(args));
                        thread.Start();
                        while (thread.IsAlive) Thread.Sleep(1000);
                    }
                }
                else
                {
                    // Without cmIni a single run starts. If a config argument was given, Main
                    // waits for that run, re-inits with cm-config.xml and starts a second run.
                    // That second thread is not awaited, but as a foreground thread it keeps the
                    // process alive until it finishes.
                    Thread thread = new Thread(() => process(args));
                    thread.Start();
                    if (swap_ini)
                    {
                        while (thread.IsAlive) Thread.Sleep(2000);
                        webServices.webService.init("cm-get.txt", Assembly.GetExecutingAssembly().GetName().Version.ToString(), "cm-config.xml");
                        thread = new Thread(() => process(args));
                        thread.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. A failure during setup ends Main without starting
                // any process run.
                webServices.g.WriteLog(ex.Message);
            }
        }
       /// <summary>
       /// Performs one download for the currently configured cm value. The arguments are parsed
       /// again here because this method runs on its own thread and also honours -provoke, which
       /// Main does not check.
       /// </summary>
       static void process(string[] args)
        {
          try
            {
                string executablepath = webServices.g.getExecutablePath();
                string config = "cm-config.xml";
                webServices.webService.process = "cm-get";
                bool debug = false;
                for (int i = 0; i < args.Length; i++)
                {
                    string[] s = args[i].ToLower().Split('=');
                    if (s[0] == "reply" && (s[1].StartsWith("n") || s[1].StartsWith("f"))) doReply = false;

                    else if (s[0] == "from")
                    {
                        fromfile = true;
                        filefolder = s[1];
                        if (!s[1].EndsWith("\\")) filefolder += "\\";
                    }
                    else if(s[0]=="path"){
                        executablepath = s[1]; //used to find ini file
                    }
                    else if (s[0] == "config") config = s[1];
                    else if (s[0] == "-provoke") debug = true;
                }
                if (!executablepath.EndsWith("\\")) executablepath += "\\";
                webServices.g.filepath = executablepath;
                // -provoke only pings and returns. No download happens, and the error counters at
                // the end are not reset.
                if (debug)
                {
                    provoke.provoke.ping("cm-get", webServices.g.WriteLog);
                    return;
                }

                // The branch comes from the config value "cm", upper-cased, so a value such as
                // "staah" still matches its branch.
                string cm_id = webServices.g.getConfigValue("cm").ToUpper();
                webServices.webService.Source = cm_id;

                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                webServices.g.WriteLog(" ");
                webServices.g.WriteLog("v" + version.ToString() + " cm-get.exe");
                webServices.g.WriteLog(Environment.CommandLine);
                // A non-null PriorProcess result stops this run before any download.
                if (webServices.g.PriorProcess() != null)
                {
                    webServices.g.WriteLog("Another instance of the app is already running.", 0, false);
                    return;
                }
                webServices.g.WriteLog("cm-get:started for cm = " + cm_id, 1, false);
                // Each branch sets Source before calling the service code. A failure to construct
                // the RESONLINE object is logged and ends the run. An error inside
                // downloadBookings reaches the outer catch.
                if (cm_id == "RESONLINE")
                {
                    webServices.webService.Source = "RESONLINE";
                    ResOnLine.ResOnline o_reson = null;
                    try
                    {
                        o_reson = new ResOnLine.ResOnline();
                    }
                    catch (Exception ex)
                    {
                        webServices.g.WriteLog("cm-get:RESONLINE error : " + ex.Message, -5, false);
                        return;
                    }
                    o_reson.downloadBookings();
                }
                else if (cm_id == "USEROSS")
                {
                    webServices.webService.Source = "USEROSS";
                    UseROSS.UseROSS o_uross = new UseROSS.UseROSS();
                    o_uross.downloadBookings();
                }
                else if (cm_id == "SITEMINDER")
                {
                    try
                    {
                        webServices.webService.Source = "SITEMINDER";
                        // s[0] and s[1] are the same pair that the STAAH branch sends as Username
                        // and Password.
                        string[] s = webServices.g.getCredentials();
                        XmlDocument xmldoc = null;
                        if (fromfile)
                        {
                            // Takes the first entry, in GetFiles order, whose extension is exactly
                            // ".xml". The comparison is case-sensitive, so a file ending in .XML
                            // is skipped.
                            string[] files = System.IO.Directory.GetFiles(filefolder);
                            System.IO.FileInfo fi = null; int count = -1;
                            do
                            {
                                count++;
                                fi = new System.IO.FileInfo(files[count]);
                            } while (fi.Extension!=".xml");
                            xmldoc = new XmlDocument();
                            xmldoc.Load(files[count]);
                        }
                        else
                        {
                            webServices.g.WriteLog("cm-get:reading data cm = " + cm_id, 1, false);
                            // The read request is built from the hotel value, the credentials and
                            // the "getep" endpoint in config.
                            xmldoc = webServices.webService.OTA_ReadRQ(webServices.g.getConfigValue("hotel"), s[0], s[1], webServices.g.getConfigValue("getep"));
                            webServices.g.WriteLog("cm-get:finished reading data cm = " + cm_id, 1, false);
                        }
                        // xmlMainFile is copied from xmlFile after the read and before
                        // OTA_ResRetrieveRS; only this branch does this.
                        webServices.webService.xmlMainFile = webServices.webService.xmlFile;
                        // A false result is only logged. The run still goes on to the counter
                        // reset at the end of process.
                        if (!webServices.webService.OTA_ResRetrieveRS(xmldoc, doReply))
                            webServices.g.WriteLog("cm-get::Error retrieving SITEMINDER reservations", -7, false);
                    }
                    catch (Exception ex)
                    {
                        // Exit(-1) ends the whole process at once. It skips the counter reset and
                        // any remaining cmIni entries.
                        webServices.g.WriteLog("cm-get::SITEMINDER error: " + ex.Message);
                        Environment.Exit(-1);
                    }
                }
                else if (cm_id == "LEVART")
                {
                    try
                    {
                        webServices.webService.Source = "LEVART";
                        string[] s = webServices.g.getCredentials();
                        XmlDocument xmldoc = null;
                        if (fromfile)
                        {
                            string[] files = System.IO.Directory.GetFiles(filefolder);
                            System.IO.FileInfo fi = null; int count = -1;
                            do
                            {
                                count++;
                                fi = new System.IO.FileInfo(files[count]);
                            } while (fi.Extension != ".xml");
                            xmldoc = new XmlDocument();
                            xmldoc.Load(files[count]);
                        }
                        else xmldoc = webServices.webService.OTA_ReadRQ(s[0], s[0], s[1], webServices.g.getConfigValue("getep"));
                        if (!webServices.webService.OTA_ResRetrieveRS(xmldoc, doReply))
                            webServices.g.WriteLog("cm-get::Error retrieving Levart reservations", -9, false);
                    }
                    catch (Exception ex)
                    {
                        webServices.g.WriteLog("cm-get::LEVART error: " + ex.Message, -8, false);
                        Environment.Exit(-1);
                    }
                }
                else if (cm_id == "UPDATE247")
                {
                    webServices.webService.Source = "UPDATE247";
                    // Unlike the other branches, UPDATE247 and STAAH re-init with cm_config before
                    // doing any work.
                    webServices.webService.init("cm-get.txt", Assembly.GetExecutingAssembly().GetName().Version.ToString(), webServices.g.cm_config);

                    Update247.Update247 u247 = new Update247.Update247();
                    if (fromfile)
                    {
                       // Removes the trailing backslash that the parser added. When not reading
                       // from file, null is passed in place of a folder.
                       if(filefolder.EndsWith("\\")) filefolder = filefolder.Substring(0, filefolder.Length - 1);                      
                        u247.downloadBookings(filefolder, doReply);
                    }
                    else u247.downloadBookings(null, doReply);
                }
                else if (cm_id == "STAAH")
                {
                    try
                    {
                        webServices.webService.Source = "STAAH";
                        webServices.webService.init("cm-get.txt", Assembly.GetExecutingAssembly().GetName().Version.ToString(), webServices.g.cm_config);
                        string nextdate = webServices.g.getConfigValue("nextdate");
                        // "***" stands for no saved date. It is replaced with a fixed start date,
                        // which is also written back to config at the end.
                        if (nextdate == "***") nextdate = "2010-12-10";

                        string[] s = webServices.g.getCredentials();

                        // Username, password and hotel id are XML-escaped, so characters such as &
                        // or < keep the request well-formed. nextdate is inserted as it is.
                        string webdata = " <THS_FetchBookingsRQ>" +
                                "  <Authentication>" + "  <Username>" + SecurityElement.Escape(s[0]) + "</Username>" + "  <Password>" + SecurityElement.Escape(s[1]) + "</Password>" + "  </Authentication>" +
                                "  <Location LocationId=\"" + SecurityElement.Escape(webServices.g.getConfigValue("hotel")) + "\">" + "  <DateSince>" + nextdate + "</DateSince>" + "  </Location>" +
                                "  </THS_FetchBookingsRQ> ";

                        XmlDocument xmldoc = null;
                        // The folder is captured before the request. OutputXML writes the booking
                        // files there.
                        string folder = webServices.webService.folder;
                        if (fromfile)
                        {
                            string[] files = System.IO.Directory.GetFiles(filefolder);
                            System.IO.FileInfo fi = null; int count = -1;
                            do
                            {
                                count++;
                                fi = new System.IO.FileInfo(files[count]);
                            } while (fi.Extension != ".xml");
                            xmldoc = new XmlDocument();
                            xmldoc.Load(files[count]);
                        }
                        else
                        {
                            string uri = webServices.g.getConfigValue("getep");
                            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(uri);
                            req.Method = "POST";
                            req.ContentType = "text/xml";
                            // The timeout is in milliseconds, so 600000 is ten minutes.
                            req.Timeout = 600000;
                            Stream reqStream = req.GetRequestStream();
                            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(webdata);
                            reqStream.Write(bytes, 0, bytes.Length);
                            reqStream.Close();

                            HttpWebResponse resp = null;
                            try
                            {
                                resp = (HttpWebResponse)req.GetResponse();
                            }
                            catch (WebException wex)
                            {
                                // If a WebException carries a response, such as one with an HTTP
                                // error status, its body is still read and parsed below. Only a
                                // missing response ends the run here.
                                resp = (HttpWebResponse)wex.Response;
                                if (resp == null)
                                {
                                    webServices.g.WriteLog("cm-get::STAAH Error retrieving response: " + wex.Message, -11, false);
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                webServices.g.WriteLog("cm-get::STAAH Error retrieving response: " + ex.Message, -11, false);
                                return;
                            }

                            Stream respStream = resp.GetResponseStream();
                            StreamReader streamReader = new StreamReader(respStream, Encoding.GetEncoding("utf-8"));
                            string response = streamReader.ReadToEnd();
                            streamReader.Close(); resp.Close();

                            xmldoc = new XmlDocument();
                            try
                            {
                                // An unparseable response is logged in full and ends the run
                                // without changing nextdate.
                                xmldoc.LoadXml(response);
                            }
                            catch (Exception exx)
                            {
                                webServices.g.WriteLog("cm-get::STAAH Error parsing web response: " + exx.Message, -12, false);
                                webServices.g.WriteLog(response);
                                return;
                            }
                        }

                        // local-name() finds the error element in any namespace. Its ErrorMessage
                        // attribute is logged, and nextdate stays unchanged.
                        XmlNode e_error = xmldoc.SelectSingleNode("//*[local-name()='OTA_ErrorRS']");
                        if (e_error != null)
                        {
                            webServices.g.WriteLog("cm-get::STAAH Error: " + e_error.Attributes["ErrorMessage"].InnerText, -11, false);
                            return;
                        }
                                             
                        // d is the largest CreateDateTime string seen, or empty when there were no
                        // reservations.
                        string d=OutputXML(folder, xmldoc);                        
                        if (d != "")
                        {
                            // Adding one second moves the next DateSince past the latest booking
                            // already fetched. For example, a latest time of 10:15:30 is saved as
                            // 10:15:31 in yyyy-MM-ddTHH:mm:ss form.
                            nextdate = DateTime.Parse(d).AddSeconds(1).ToString("yyyy-MM-ddTHH:mm:ss");
                        }
                        // This is saved even when no reservations came back. In that case the
                        // existing value, or the fixed start date, is written back.
                        webServices.g.setConfigValue("nextdate", nextdate);
                    }
                    catch (Exception ex)
                    {
                        webServices.g.WriteLog("cm-get::STAAH error: " + ex.Message, -10, false);
                        Environment.Exit(-1);
                    }
                    // Reached only when the try block ran to completion, not after any of the
                    // early returns above.
                    webServices.g.WriteLog("cm-get::STAAH success: ");
                }
                else
                {
                    // An unknown cm value is only logged, and the counters below are still reset.
                    webServices.g.WriteLog("cm-get::No such cm " + cm_id, -1003, false);
                }
            }
            catch (Exception ex)
            {
                // Any error not caught inside a branch is logged and ends the whole process.
                webServices.g.WriteLog("Error: " + ex.Message, -4, false);
                Environment.Exit(-1);
            }
            // These resets run only when process reaches its end. Early returns and
            // Environment.Exit skip them.
            webServices.g.setConfigValue("get-errors", "0");
            webServices.g.setConfigValue("get-bad-errors", "0");           
        }

       /// <summary>
       /// Writes one booking-&lt;id&gt;.txt per HotelReservation element and returns the largest
       /// CreateDateTime string seen. First the raw document is saved under tx\\ with a timestamped
       /// name, and each booking file records that name. After all bookings, one interface record
       /// is written.
       /// </summary>
       public static string OutputXML(string folder, XmlDocument xmldoc)
       {
           // Pipe-separated values used to tell a state apart from a second address line.
           string statelist = "NSW|VIC|SA|NT|WA|QLD|ACT|TAS";
           string d = "";
           XmlNamespaceManager xnm = new XmlNamespaceManager(xmldoc.NameTable);
           xnm.AddNamespace("ota", "http://www.opentravel.org/OTA/2003/05");
           // GetElementsByTagName matches on the qualified name, so only unprefixed
           // HotelReservation elements are found. The child paths below then expect those elements
           // in the OTA namespace bound to the ota prefix.
           XmlNodeList nlist = xmldoc.GetElementsByTagName("HotelReservation");
           
            // The timestamp goes down to hundred-thousandths of a second. The name is built even
            // when no file is saved, but then it is never used.
            string filename = "tx\\tx"+DateTime.Now.ToString("yyMMdd-HHmmss-fffff")+"-get.xml";
            if (nlist.Count > 0)
            {
                if (!System.IO.Directory.Exists(webServices.g.filepath + "tx")) System.IO.Directory.CreateDirectory(webServices.g.filepath + "tx");
                xmldoc.Save(webServices.g.filepath + filename);
            }

           for (int v = 0; v < nlist.Count; v++)
           {
               // GetNextID supplies the number used both in the file name and in the "satin" pms
               // reference.
               string newid = webServices.g.GetNextID();
               string uid = nlist[v].SelectSingleNode("ota:UniqueID", xnm).Attributes["ID"].Value;
               string resID = nlist[v].SelectSingleNode("ota:ResGlobalInfo/ota:HotelReservationIDs/ota:HotelReservationID", xnm).Attributes["ResID_Value"].Value;
               // An empty UniqueID ID falls back to ResID_Value. uid is used only in the log line.
               if (uid == "") uid = resID;
               // The file holds key=value lines, then [end], then the reservation's raw XML.
               System.IO.TextWriter ofile = new System.IO.StreamWriter(folder + "\\booking-" + newid + ".txt");

               // The status comes from the reservation's own OTA_HotelResNotifRQ. Commit maps to
               // new, Modify to modify, and any other value to cancel. If the element or attribute
               // is missing, the exception is swallowed and the action stays "new".
               string action="new";
               try
               { action = nlist[v].SelectSingleNode("ancestor::ota:OTA_HotelResNotifRQ", xnm).Attributes["ResStatus"].Value;
               if (action == "Commit") action = "new"; else if (action == "Modify") action = "modify"; else action = "cancel";
               }
               catch { }
               writeDecodedStream(ofile, "action="+action);
               writeDecodedStream(ofile, "tx file name=" + filename);
               writeDecodedStream(ofile, "cm-get version=" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
               // The source is the POS of the reservation or of its own OTA_HotelResNotifRQ.
               XmlNode source = nlist[v].SelectSingleNode("ota:POS/ota:Source/ota:RequestorID | ancestor::ota:OTA_HotelResNotifRQ/ota:POS/ota:Source/ota:RequestorID", xnm);
               // When no RequestorID is found, the key is still written with an empty value.
               if (source != null)
                 writeDecodedStream(ofile, "booking source=" + source.Attributes["ID"].Value);
               else writeDecodedStream(ofile, "booking source=" );

               webServices.g.WriteLog(action + " reservation ID = " + uid);
               // GivenName[1] takes the first given name of the first matching customer. The
               // surname and address paths below are pinned to ResGuest[1].
               XmlNode e = nlist[v].SelectSingleNode("ota:ResGuests/ota:ResGuest/ota:Profiles/ota:ProfileInfo/ota:Profile/ota:Customer/ota:PersonName/ota:GivenName[1]", xnm);
               if (e != null) writeDecodedStream(ofile, "first name=" + e.InnerText);
               e = nlist[v].SelectSingleNode("ota:ResGuests/ota:ResGuest[1]/ota:Profiles/ota:ProfileInfo/ota:Profile/ota:Customer/ota:PersonName/ota:Surname", xnm);
               if (e != null) writeDecodedStream(ofile, "surname=" + e.InnerText);
                // reference is written only when UniqueID exists, yet its value is ResID_Value,
                // not the UniqueID.
                if (nlist[v].SelectSingleNode("ota:UniqueID", xnm) != null)
                    writeDecodedStream(ofile, "reference=" + nlist[v].SelectSingleNode("ota:ResGlobalInfo/ota:HotelReservationIDs/ota:HotelReservationID", xnm).Attributes["ResID_Value"].Value);

               // For example, newid 123 gives "satin123".
               string pmsref = "satin" + newid;
               writeDecodedStream(ofile, "pms reference=" + pmsref);
               XmlNodeList nl = nlist[v].SelectNodes("ota:ResGuests/ota:ResGuest[1]/ota:Profiles/ota:ProfileInfo/ota:Profile/ota:Customer/ota:Address/ota:AddressLine", xnm);
               if (nl != null)
               {
                   if (nl.Count > 0) writeDecodedStream(ofile, "address 1=" + nl[0].InnerText);
                   // A second address line that is one of the states in statelist is written as the
                   // state instead of address 2.
                   if (nl.Count > 1)
                       if (Array.IndexOf(statelist.Split('|'), nl[1].InnerText) >= 0) writeDecodedStream(ofile, "state=" + nl[1].InnerText);
                       else writeDecodedStream(ofile, "address 2=" + nl[1].InnerText);
               }
               e = nlist[v].SelectSingleNode("ota:ResGuests/ota:ResGuest[1]/ota:Profiles/ota:ProfileInfo/ota:Profile/ota:Customer/ota:Address/ota:CityName", xnm);
               if (e != null) writeDecodedStream(ofile, "suburb=" + e.InnerText);
               e = nlist[v].SelectSingleNode("ota:ResGuests/ota:ResGuest[1]/ota:Profiles/ota:ProfileInfo/ota:Profile/ota:Customer/ota:Address/ota:PostalCode", xnm);
               if (e != null) writeDecodedStream(ofile, "postcode=" + e.InnerText);
               e = nlist[v].SelectSingleNode("ota:ResGuests/ota:ResGuest[1]/ota:Profiles/ota:ProfileInfo/ota:Profile/ota:Customer/ota:Address/ota:CountryName", xnm);
               if (e != null) writeDecodedStream(ofile, "country=" + e.InnerText);

               nl = nlist[v].SelectNodes("ota:ResGuests/ota:ResGuest[1]/ota:Profiles/ota:ProfileInfo/ota:Profile/ota:Customer/ota:Telephone", xnm);
               if (nl != null)
               {
                   foreach (XmlNode n in nl)
                   {
                       // PhoneTechType 1, 3 and 5 become home, fax and mobile. Any other type is
                       // skipped.
                       if (n.Attributes["PhoneTechType"].Value == "1") writeDecodedStream(ofile, "home phone #=" + n.Attributes["PhoneNumber"].Value);
                       else if (n.Attributes["PhoneTechType"].Value == "3") writeDecodedStream(ofile, "fax #=" + n.Attributes["PhoneNumber"].Value);
                       else if (n.Attributes["PhoneTechType"].Value == "5") writeDecodedStream(ofile, "mobile phone #=" + n.Attributes["PhoneNumber"].Value);
                   }
               }
               e = nlist[v].SelectSingleNode("ota:ResGuests/ota:ResGuest[1]/ota:Profiles/ota:ProfileInfo/ota:Profile/ota:Customer/ota:Email", xnm);
               if (e != null) writeDecodedStream(ofile, "email =" + e.InnerText);
               // CreateDateTime values are compared as text, so d ends as the value that sorts
               // last. For values that share one ISO format, that is the latest one.
               string creationdate = nlist[v].Attributes["CreateDateTime"].Value; if (creationdate.CompareTo(d) > 0) d = creationdate;
               // A date that cannot be parsed drops both the date booked and time booked lines.
               try
               {
                   DateTime date = DateTime.Parse(creationdate);
                   writeDecodedStream(ofile, "date booked=" + date.ToString("yyyy-MM-dd"));
                   writeDecodedStream(ofile, "time booked=" + date.ToString("HH:mm:ss"));
               }
               catch { }

               try
               {
                   // Taken from the first ResGuest. If the element or attribute is missing, the
                   // line is left out.
                   writeDecodedStream(ofile, "arrival time=" + nlist[v].SelectSingleNode("ota:ResGuests/ota:ResGuest", xnm).Attributes["ArrivalTime"].Value);
               }catch{}

               e = nlist[v].SelectSingleNode("ota:ResGlobalInfo//ota:PaymentCard", xnm);
               if (e != null)
               {
                   writeDecodedStream(ofile, "payment method=" + e.Attributes["CardCode"].Value);
                   writeDecodedStream(ofile, "card #=" + e.Attributes["CardNumber"].Value);
                   string d2 = e.Attributes["ExpireDate"].Value;
                   // A 4-character expiry is MMYY and a 6-character one is MMYYYY; both are
                   // written as year/month/01. So 0927 and 092027 both give 2027/09/01. Any other
                   // length writes no expiry line.
                   if (d2.Length == 4)
                       writeDecodedStream(ofile, "card expiry date=20" + d2.Substring(2, 2) + "/" + d2.Substring(0, 2) + "/01");
                   else if (d2.Length == 6)
                       writeDecodedStream(ofile, "card expiry date=" + d2.Substring(2, 4) + "/" + d2.Substring(0, 2) + "/01");
                   writeDecodedStream(ofile, "cardholder name=" + e.SelectSingleNode("ota:CardHolderName", xnm).InnerText);
               }

               nl = nlist[v].SelectNodes("ota:ResGlobalInfo/ota:Services/ota:Service", xnm);
               // The total adds each service amount to each room's AmountAfterTax. For example,
               // one service of 20 and two rooms of 150 and 200 give total = 370.
               double d_total = 0;
               if (nl != null)
               {
                   foreach (XmlNode n in nl)
                   {
                       string serviceName = n.Attributes["ServiceName"].Value;
                       string quantity = n.Attributes["ServiceQuantity"].Value;
                       // The amount is read from the service's first child node.
                       string amount = n.ChildNodes[0].Attributes["Amount"].Value;
                       d_total += Double.Parse(amount);
                       writeDecodedStream(ofile, "extra=" + serviceName + "|" + quantity + "|" + amount);
                   }
               }

               XmlNodeList nl2 = nlist[v].SelectNodes("ota:RoomStays/ota:RoomStay/ota:RoomRates/ota:RoomRate/ota:Total/@AmountAfterTax", xnm);
               foreach (XmlNode n in nl2)
               {
                   d_total += Double.Parse(n.InnerText);
               }
               // Written after all extra= lines and before the room sections.
               writeDecodedStream(ofile, "total = " + d_total);

               nl2 = nlist[v].SelectNodes("ota:RoomStays/ota:RoomStay", xnm);
               // Each RoomStay opens its own [room type] section with dates, type, count, rate
               // plan, daily rates and guest counts.
               foreach (XmlNode n in nl2)
               {
                   writeDecodedStream(ofile, "[room type]");
                   e = n.SelectSingleNode("ota:TimeSpan", xnm);
                   if (e != null)
                   {
                       DateTime date = DateTime.Parse(e.Attributes["Start"].Value);
                       writeDecodedStream(ofile, "arrive=" + date.ToString("yyyy-MM-dd"));
                       date = DateTime.Parse(e.Attributes["End"].Value);
                       writeDecodedStream(ofile, "depart=" + date.ToString("yyyy-MM-dd"));
                   }

                   e = n.SelectSingleNode("ota:RoomTypes/ota:RoomType", xnm);
                   if (e != null)
                   {
                       writeDecodedStream(ofile, "room type=" + e.Attributes["InvBlockCode"].Value);
                       writeDecodedStream(ofile, "room count=" + e.Attributes["NumberOfUnits"].Value);
                   }
                   e = n.SelectSingleNode("ota:RatePlans/ota:RatePlan", xnm);
                   if (e != null)
                   {
                       writeDecodedStream(ofile, "room code=" + e.Attributes["RatePlanCode"].Value);
                   }

                   XmlNodeList nl3 = n.SelectNodes("ota:RoomRates/ota:RoomRate/ota:Rates/ota:Rate", xnm);
                   // Writes one "rate amount yyyy-MM-dd=" line per Rate, using its first child's
                   // AmountAfterTax.
                   foreach (XmlNode n3 in nl3)
                   {
                       DateTime date = DateTime.Parse(n3.Attributes["EffectiveDate"].Value);
                       writeDecodedStream(ofile, "rate amount " + date.ToString("yyyy-MM-dd") + "=" + n3.ChildNodes[0].Attributes["AmountAfterTax"].Value);
                   }

                   nl = n.SelectNodes("ota:GuestCounts/ota:GuestCount", xnm);
                   if (nl != null)
                   {
                       // AgeQualifyingCode 1 and 10 map to adults, 2 to seniors, 11 to senior, 3
                       // and 7 to infants, 4 and 8 to children, and 5, 6 and 9 to teenagers. Other
                       // codes are skipped. If a category repeats, its key is written again.
                       foreach (XmlNode n1 in nl)
                           if (n1.Attributes["AgeQualifyingCode"].Value == "1") writeDecodedStream(ofile, "adults=" + n1.Attributes["Count"].Value);
                           else if (n1.Attributes["AgeQualifyingCode"].Value == "2") writeDecodedStream(ofile, "seniors=" + n1.Attributes["Count"].Value);
                           else if (n1.Attributes["AgeQualifyingCode"].Value == "3") writeDecodedStream(ofile, "infants=" + n1.Attributes["Count"].Value);
                           else if (n1.Attributes["AgeQualifyingCode"].Value == "4") writeDecodedStream(ofile, "children=" + n1.Attributes["Count"].Value);
                           else if (n1.Attributes["AgeQualifyingCode"].Value == "5") writeDecodedStream(ofile, "teenagers=" + n1.Attributes["Count"].Value);
                           else if (n1.Attributes["AgeQualifyingCode"].Value == "6") writeDecodedStream(ofile, "teenagers=" + n1.Attributes["Count"].Value);
                           else if (n1.Attributes["AgeQualifyingCode"].Value == "7") writeDecodedStream(ofile, "infants=" + n1.Attributes["Count"].Value);
                           else if (n1.Attributes["AgeQualifyingCode"].Value == "8") writeDecodedStream(ofile, "children=" + n1.Attributes["Count"].Value);
                           else if (n1.Attributes["AgeQualifyingCode"].Value == "9") writeDecodedStream(ofile, "teenagers=" + n1.Attributes["Count"].Value);
                           else if (n1.Attributes["AgeQualifyingCode"].Value == "10") writeDecodedStream(ofile, "adults=" + n1.Attributes["Count"].Value);
                           else if (n1.Attributes["AgeQualifyingCode"].Value == "11") writeDecodedStream(ofile, "senior=" + n1.Attributes["Count"].Value);
                   }
               }
               // The notes are the comments found anywhere within this reservation.
               nl = nlist[v].SelectNodes(".//ota:Comments/ota:Comment/ota:Text", xnm);
               if (nl!=null)
               {
                   // writeNotes gets the same writer, so the notes land before the [end] marker.
                   foreach (XmlNode notes in nl) webServices.webService.writeNotes( ofile,notes.InnerText);
               }

               ofile.WriteLine("[end]");
               ofile.WriteLine();ofile.WriteLine();ofile.WriteLine();
               // The raw reservation XML follows the [end] marker and three blank lines.
               ofile.WriteLine(nlist[v].InnerXml);
               ofile.Close();
               // The upload comes after Close, so the uploaded file is complete.
               webServices.g.UploadFile(folder + "\\booking-" + newid + ".txt");
           }
            // At most one interface record is written per call, and only when there was at least
            // one reservation.
            if(nlist.Count>0)
            {
                string in_id = webServices.g.GetID(false);
                System.IO.TextWriter file = new System.IO.StreamWriter(webServices.g.filepath + "interface\\tmp-in-cm-get-" + in_id + ".txt");
                // The id is zero-padded to nine digits, so 42 becomes 000000042. It is followed by
                // the timestamp and a fixed label, then 250 spaces before the line break.
                file.Write(Convert.ToInt32(in_id).ToString("000000000") + " " + DateTime.Now.ToString("dd/MM/yy  HH:mm:ss") + "  " + "cm-get    file rx   ");
                for (int z = 0; z < 250; z++) file.Write(" ");
                writeDecodedStream(file, "");
                file.Close();
                // The record is written under a tmp- name and renamed afterwards, so the in- file
                // only appears once its content is complete.
                File.Move(webServices.g.filepath + "interface\\tmp-in-cm-get-" + in_id + ".txt", webServices.g.filepath + "interface\\in-cm-get-" + in_id + ".txt");
            }
            return d;
        }

        /// <summary>
        /// HTML-decodes the whole line before writing it, so an entity such as &amp;amp; in the
        /// data is written as &amp;. Every key=value line goes through here; [end], the blank lines
        /// and the raw XML do not.
        /// </summary>
        private static void writeDecodedStream(TextWriter stream, string message)
        {
            stream.WriteLine(HttpUtility.HtmlDecode(message));
        }
    }
}
