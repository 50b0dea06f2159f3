namespace ResOnLine
{
    /// <summary>
    /// ResOnline download: an OTA_ReadRQ to getep, then each reservation is written and confirmed.
    /// </summary>
    public class ResOnline
    {
        string hotel = webServices.g.getConfigValue("hotel");
        string[] credentials = webServices.g.getCredentials();
        string endpoint = webServices.g.getConfigValue("getep");

        public void downloadBookings()
        {
            webServices.webService.OTA_ResRetrieveRS(webServices.webService.OTA_ReadRQ(hotel, credentials[0], credentials[1], endpoint), true);
        }
    }
}
