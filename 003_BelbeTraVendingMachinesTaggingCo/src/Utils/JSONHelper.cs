/*
 * Sends JSON bodies or GET requests with HttpWebRequest and deserializes the reply with Json.NET.
 * Every verb helper goes through CreateRequest and then GetJSONResponse.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Net;
using System.IO;
using System.Web;

namespace BelbeTra.VendingMachines.Tagging.Core.Utils {
    public static class JsonHelper {
        static JsonHelper() {
        }

        public static T PostJSON<T>(string request, string json) {
            return SendJSON<T>("POST", request, json);
        }

        public static T PutJSON<T>(string request, string json) {
            return SendJSON<T>("PUT", request, json);
        }

        public static T DeleteJSON<T>(string request, string json) {
            return SendJSON<T>("DELETE", request, json);
        }

        public static T SendJSON<T>(string method, string request, string json) {
            // Content-Length is the UTF-8 byte count, not the character count: "é" is one char but
            // two bytes.
            byte[] data = System.Text.Encoding.UTF8.GetBytes(json);
            var req = CreateRequest(request, method, "application/json", data.Length);

            Stream reqStream = req.GetRequestStream();
            reqStream.Write(data, 0, data.Length);
            // The request stream is closed before GetJSONResponse asks for the reply.
            reqStream.Close();

            return GetJSONResponse<T>(req);
        }

        public static T GetRequestAsJSON<T>(string request) {
            var req = CreateRequest(request, "GET", "application/json");
            return GetJSONResponse<T>(req);
        }

        public static T GetJSONResponse<T>(HttpWebRequest req) {
            // GetResponse throws WebException on error statuses, so this check rejects only other
            // non-200 replies, such as 201 or 204, as an HttpException.
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) {
                if (res.StatusCode != HttpStatusCode.OK) {
                    throw new HttpException((int)res.StatusCode, res.StatusDescription);
                } else {
                    return JsonConvert.DeserializeObject<T>(new StreamReader(res.GetResponseStream()).ReadToEnd());
                }
            }
        }

        public static HttpWebRequest CreateRequest(string request, string method, string contentType, int contentLength = 0) {
            var req = (HttpWebRequest)WebRequest.Create(request);
            req.Method = method;
            // A length of zero, as for GET or an empty body, leaves ContentLength unset.
            if (contentLength != 0) req.ContentLength = contentLength;
            // Accept and Content-Type get the same value.
            req.Accept = req.ContentType = contentType;
            return req;
        }
    }
}
