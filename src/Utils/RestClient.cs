/*
 * Sends one synchronous HTTP request per MakeRequest call, using the public properties as its
 * settings, and returns the response body as a string. The URL is EndPoint followed by the
 * parameters text. A body is written only for POST requests with non-empty PostData, and any
 * failure yields null.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace TordaVel.Utils
{
    public class RestClient
    {
        public string EndPoint { get; set; }
        public HttpVerb Method { get; set; }
        public string ContentType { get; set; }
        public string PostData { get; set; }
        public string UserAgent { get; set; }
        /// <summary>
        /// The defaults are GET, text/xml, no body and a fixed user agent. The other constructors
        /// differ only in the values they take.
        /// </summary>
        public RestClient()
        {
            EndPoint = "";
            Method = HttpVerb.GET;
            ContentType = "text/xml";
            PostData = "";
            UserAgent = "DriverWhiz/2.6";
        }
        public RestClient(string endpoint)
        {
            EndPoint = endpoint;
            Method = HttpVerb.GET;
            ContentType = "text/xml";
            PostData = "";
            UserAgent = "DriverWhiz/2.6";
        }
        public RestClient(string endpoint, HttpVerb method)
        {
            EndPoint = endpoint;
            Method = method;
            ContentType = "text/xml";
            PostData = "";
            UserAgent = "DriverWhiz/2.6";
        }

        public RestClient(string endpoint, HttpVerb method, string postData)
        {
            EndPoint = endpoint;
            Method = method;
            ContentType = "text/xml";
            PostData = postData;
            UserAgent = "DriverWhiz/2.6";
        }
        public string MakeRequest()
        {
            return MakeRequest("");
        }
        /// <summary>
        /// The parameters text is appended as-is, so callers must supply their own "?" or "&amp;".
        /// </summary>
        public string MakeRequest(string parameters)
        {
            var responseValue = string.Empty;

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(EndPoint + parameters);

                request.Method = Method.ToString();
                // Zero is the length for requests without a body; it is overwritten below when
                // PostData is sent.
                request.ContentLength = 0;
                request.ContentType = ContentType;
                request.UserAgent = UserAgent;

                if (!string.IsNullOrEmpty(PostData) && Method == HttpVerb.POST)
                {
                    // The body is encoded as ISO-8859-1, and ContentLength is set to the byte
                    // count; "a=1" sends 3 bytes.
                    var bytes = Encoding.GetEncoding("iso-8859-1").GetBytes(PostData);
                    request.ContentLength = bytes.Length;

                    using (var writeStream = request.GetRequestStream())
                    {
                        writeStream.Write(bytes, 0, bytes.Length);
                    }
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // This exception is caught below, so a non-OK status also makes the method
                    // return null.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        var message = String.Format("Request failed. Received HTTP {0}", response.StatusCode);
                        throw new ApplicationException(message);
                    }

                    // grab the response
                    using (var responseStream = response.GetResponseStream())
                    {
                        // When there is no response stream, responseValue stays empty, so the
                        // caller gets "" rather than null.
                        if (responseStream != null)
                            using (var reader = new StreamReader(responseStream))
                            {
                                responseValue = reader.ReadToEnd();
                            }
                    }

                    return responseValue;
                }
            }
            catch (Exception)
            {
            }

            // This is reached only when something above threw, so null means failure and "" means
            // an empty body.
            return null;
        }
    }
}
