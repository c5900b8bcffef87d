/*
 * Holds the connection settings and credentials shared by every API call and checks them against
 * the server. With CredentialVal 1, checkAccount sends a GET to the system info path with the API
 * key in a Basic header. With any other value, it posts the email and password to the login path
 * and, on 200 OK, stores the returned session token in SessionId for later calls to send as a
 * cookie. It returns true only on a 200 OK reply, and Program repeats its prompts until it does.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BulkAddSenders
{
    internal class CheckAccount
    {
        public string ApiUrl { get; set; }
        public string Apikey { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// The value 1 selects the API key. Program sets 2 for email and password, and every caller
        /// treats anything but 1 as a session login.
        /// </summary>
        public int CredentialVal { get; set; }
        public string SessionId { get; set; }


        public bool checkAccount()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpClient httpClient = new HttpClient();

            httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

            if (CredentialVal == 1)
            {
                httpClient.DefaultRequestHeaders.Add("Authorization", "Basic " + this.Apikey);
                if (httpClient.GetAsync(new Uri(ApiUrl + "/api/sysinfo")).Result.StatusCode == HttpStatusCode.OK)
                    return true;
                else
                    return false;
            }
            else
            {
                // The email and password are written as escaped JSON strings, so a quote or
                // backslash in them keeps the body valid.
                var payload = new StringBuilder();
                payload.AppendLine("      {");
                payload.AppendLine("         \"email\" : " + JsonConvert.ToString(Username) + ",");
                payload.AppendLine("         \"password\" : " + JsonConvert.ToString(Password));
                payload.AppendLine("      }");

                var stringContent = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");

                var uri = ApiUrl + "/a/auth";
                var httpResponse = httpClient.PostAsync(uri, stringContent).Result;

                if (httpResponse.StatusCode == HttpStatusCode.OK)
                {
                    var responseObject = JObject.Parse(httpResponse.Content.ReadAsStringAsync().Result);
                    SessionId = responseObject.GetValue("sessionToken").ToString();

                    return true;
                }
                else
                    return false;
            }
        }
    }
}
