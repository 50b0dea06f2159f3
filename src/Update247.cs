/*
 * Feeds OTA reservation replies to webService.OTA_ResRetrieveRS. With no folder, it posts a read
 * request to getep using the configured hotel and credentials. Otherwise it loads every .xml file
 * in the folder and hands each one over on its own.
 */
using System.IO;
using System.Xml;

namespace Update247
{
    /// <summary>
    /// Update247 download: from getep, or from each saved reply in a folder.
    /// </summary>
    public class Update247
    {
        public void downloadBookings(string folder, bool doReply)
        {
            if (folder == null)
            {
                string[] s = webServices.g.getCredentials();
                webServices.webService.OTA_ResRetrieveRS(webServices.webService.OTA_ReadRQ(webServices.g.getConfigValue("hotel"), s[0], s[1], webServices.g.getConfigValue("getep")), doReply);
                return;
            }
            // Only *.xml files are read. A file that does not parse throws, so any files after it
            // are not reached.
            foreach (string file in Directory.GetFiles(folder, "*.xml"))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                webServices.webService.OTA_ResRetrieveRS(doc, doReply);
            }
        }
    }
}
