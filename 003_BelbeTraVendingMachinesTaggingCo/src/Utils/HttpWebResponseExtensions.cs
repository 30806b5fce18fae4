/*
 * Returns HTTP error replies, such as a 404, as normal responses instead of exceptions.
 */
using System.Net;

namespace BelbeTra.VendingMachines.Tagging.Core.Utils {
    public static class HttpWebResponseExtensions {
        public static HttpWebResponse GetResponseNoException(this HttpWebRequest req) {
            try {
                return (HttpWebResponse)req.GetResponse();
            } catch(WebException e) {
                HttpWebResponse response = e.Response as HttpWebResponse;
                // When there is no response, as after a connection failure, the WebException is
                // rethrown.
                if (response == null)
                    throw;
                return response;
            }
        }
    }
}
