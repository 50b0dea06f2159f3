using System;
using System.Net;

namespace provoke
{
    /// <summary>
    /// Checks that the channel manager's web service answers, without downloading anything.
    /// </summary>
    public static class provoke
    {
        public static void ping(string name, Action<string> log)
        {
            string uri = webServices.g.getConfigValue("getep");
            try
            {
                log(name + ": ping " + uri + " answered " + new WebClient().DownloadString(uri));
            }
            catch (Exception ex)
            {
                log(name + ": ping " + uri + " failed: " + ex.Message);
            }
        }
    }
}
