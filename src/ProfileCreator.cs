/*
 * Fetches client data from a server, checks the JSON reply and writes its results array,
 * encrypted, to a file named profile in the given directory. Whether a serial is given decides the
 * scheme and the path. Each failure maps to a ResultCode. The file is written only while the code
 * is still GENERAL_ERROR, which here means nothing failed.
 */
using System;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ProfileGenerator
{
    public class ProfileCreator
    {
        static int REQUEST_TIMEOUT = 10000;

        /// <summary>
        /// This is registered process-wide through ServicePointManager before each HTTPS request,
        /// so it also governs other HttpWebRequest calls.
        /// </summary>
        private static bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        { // accept only certificates the platform itself accepts
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        public static int CreateProfile(string sn, string path, string sServer)
        {
            JObject jo = new JObject();
            string[] protos = { "https", };
            string relativeUrl = "/profiles/clients/_find";

            // Without a serial, the request goes over plain HTTP to the config path instead of the
            // client search.
            if (string.IsNullOrEmpty(sn))
            {
                protos[0] = "http";
                relativeUrl = "/tools/anubis_config";
            }


            int iRetval = (int)ResultCode.GENERAL_ERROR;
            bool succeeded = false;
            string strResult = string.Empty;

            // The array holds one scheme, so one request is made.
            for (int i = 0; i < protos.Length && !succeeded; i++)
            {
                string uriString = protos[i] + "://" + sServer;
                var baseUri = new Uri(uriString);
                var fullUri = new Uri(baseUri, relativeUrl);
                // The serial is wrapped as a JSON filter and URL-encoded. For sn ABC the query is
                // ?criteria=%7B%22_id%22%3A%22ABC%22%7D, and an empty sn still sends an empty _id.
                string parstr = string.Format("?{0}={1}",
                    WebUtility.UrlEncode("criteria"),
                    WebUtility.UrlEncode(string.Format("{{\"_id\":\"{0}\"}}", sn)));
                // A reference made only of a query keeps the path of fullUri.
                var parUri = new Uri(fullUri, parstr);
                Console.WriteLine(parUri.ToString());
                try
                {
                    HttpWebRequest wr = null;
                    if (string.Compare(protos[i], "https", true) == 0)
                    {
                        ServicePointManager.ServerCertificateValidationCallback = 
                            new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                        wr = WebRequest.Create(parUri) as HttpWebRequest;
                        wr.ProtocolVersion = HttpVersion.Version10;
                    }
                    else
                    {
                        wr = WebRequest.Create(parUri) as HttpWebRequest;
                    }
                    // This is in milliseconds; a timeout raises a WebException and becomes
                    // NetDataException.
                    wr.Timeout = REQUEST_TIMEOUT;

                    using HttpWebResponse wrp = (HttpWebResponse)wr.GetResponse();
                    if (wrp.StatusCode == HttpStatusCode.OK)
                    {
                        Stream stream = wrp.GetResponseStream();
                        StreamReader reader = new StreamReader(stream);
                        strResult = reader.ReadToEnd();
                        Console.WriteLine("return:" + strResult);
                        reader.Close();
                        wrp.Close();

                        if (string.IsNullOrEmpty(strResult))
                            iRetval = (int)ResultCode.NetDataException;
                        else
                        {
                            var jResult = JToken.Parse(strResult);
                            var ok = (string)jResult["ok"];
                            // A missing or empty ok field counts as a rejected reply.
                            if (string.IsNullOrEmpty(ok))
                            {
                                iRetval = (int)ResultCode.PFiltersException;
                            }
                            else
                            {
                                var jArray = (JArray)jResult["results"];
                                // An empty results array is an error but a missing one is not.
                                // Either way the value goes into jo, which is written only on
                                // success.
                                if (jArray != null && jArray.Count == 0)
                                {
                                    iRetval = (int)ResultCode.PFiltersException;
                                }
                                jo.Add("results", jArray);
                            }
                        }
                    }
                    else iRetval = (int)ResultCode.NetDataException;
                }
                catch (WebException e)
                {
                    // GetResponse throws this for connection failures and error statuses. JSON
                    // parse or cast failures fall to the general catch as OtherException.
                    Console.WriteLine("error:" + e.ToString());
                    iRetval = (int)ResultCode.NetDataException;
                }
                catch (Exception e)
                {
                    Console.WriteLine("error:" + e.ToString());
                    iRetval = (int)ResultCode.OtherException;
                }
            }


            if (iRetval == (int)ResultCode.GENERAL_ERROR)
            {
                try
                {
                    // Any failure while encrypting or writing, such as a missing directory,
                    // becomes FileParsingError.
                    File.WriteAllText(Path.Combine(path, "profile"),
                        Encryptor.Encrypt(jo.ToString()));
                }
                catch (System.Exception)
                {
                    iRetval = (int)ResultCode.FileParsingError;
                }
            }

            return iRetval;
        }
    }
}
