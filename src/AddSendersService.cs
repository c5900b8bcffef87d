/*
 * Adds or updates account senders listed in a CSV file through the account REST API and writes an
 * Excel report of each outcome. AddSenders reads the file line by line and turns each group of
 * three fields into an AccountMember. It then calls GetSenderIdByEmail to pick a path: no match
 * leads to InviteUser, and a match leads to UpdateSender with the found id. The two write methods
 * throw EslException on any non-200 reply, which AddSenders catches and records as FAILED. All
 * three HTTP methods build their own client and authenticate from the same CheckAccount, so its
 * checkAccount must have succeeded first.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Silanis.ESL.SDK;

namespace BulkAddSenders
{
    class AddSendersService
    {
        /// <summary>
        /// Reads the CSV at the given path as UTF-8 and writes one worksheet row per sender: first
        /// name, last name, email, result and message, starting at row 1 with no header row. A true
        /// status makes senders ACTIVE and false makes them INVITED. The report is saved only after
        /// the whole file is read, so an exception other than EslException thrown mid-file, such as
        /// from the lookup call, leaves no report.
        /// </summary>
        public void AddSenders(CheckAccount checkAccount, bool status, string csv, string company)
        {
            // Assigning replaces the whole protocol set for the process with TLS 1.2 alone,
            // including the TLS 1.1 flag that Program.Main added.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
           
            FileInfo newFile = new FileInfo(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "/report.xlsx");

            
            int row = 1;
            int column = 1;


            String result = null;
            String error = null;

            // senderCount counts every three-field group tried. inviteCount counts those invited
            // or updated without an EslException, so the final line reads, for example, 4 / 5 when
            // one of five failed.
            int senderCount = 0;
            int inviteCount = 0;


            using (var fs = new StreamReader(csv, Encoding.UTF8))
            {
                using (ExcelPackage excel = new ExcelPackage())
                {
                    ExcelWorksheet excelWorksheet = excel.Workbook.Worksheets.Add("Worksheet1");


                    while (!fs.EndOfStream)
                    {
                        var arr = fs.ReadLine().Split(',');
                        // A line is skipped as a header only if all three columns match the header
                        // names. A line with fewer than three fields, such as a blank one, is skipped too.
                        if (arr.Length > 2 && !(arr[0].Equals("Firstname") && arr[1].Equals("Lastname") && arr[2].Equals("Email")))
                        {
                            Console.WriteLine("==========================================================");
                            Console.WriteLine("Inviting Sender: " + arr[0] + " " + arr[1] + " : " + arr[2]);
                            // Each line may hold several people in groups of three fields. For
                            // example, 6 fields are read as two senders at 0..2 and 3..5. The
                            // console banner above shows only the first group. A trailing group of
                            // fewer than three fields, such as one from a trailing comma, is skipped.
                            for (int i = 0; i + 2 < arr.Count(); i += 3)
                            {
                                // Reset for each sender so that a FAILED outcome does not carry
                                // over to the next one.
                                result = "SUCCESS";
                                error = "";
                                senderCount++;
                                // Names, email and company are trimmed before they go to the API,
                                // while the report cells further down get the untrimmed fields.
                                var sender = AccountMemberBuilder.NewAccountMember(arr[i + 2].Trim()).WithFirstName(arr[i].Trim()).WithLastName(arr[i + 1].Trim()).WithStatus(status ? SenderStatus.ACTIVE : SenderStatus.INVITED).WithCompany(company.Trim()).Build();

                                

                                // A null id means no sender with this email was found, which picks
                                // inviting over updating.
                                String senderId = GetSenderIdByEmail(checkAccount, arr[i + 2].Trim());
                                if (senderId == null)
                                {
                                    try
                                    {
                                        InviteUser(checkAccount, sender);
                                        error = "Successfully invited the sender.";
                                        inviteCount++;
                                    }
                                    catch (EslException err)
                                    {
                                        result = "FAILED";
                                        // The inner exception carries the response body that
                                        // InviteUser or UpdateSender put there, so the report
                                        // shows the API's reason.
                                        error = err.Message + ";\nReason: " + err.InnerException.Message;
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        UpdateSender(checkAccount, sender, senderId);
                                        error = "Sender has already been a member in this account, updated the sender.";
                                        inviteCount++;
                                    }
                                    catch (EslException err)
                                    {
                                        result = "FAILED";
                                        error = err.Message + ";\nReason: " + err.InnerException.Message;
                                    }
                                }

                                Console.WriteLine(result + " : " + error + "\n");

                                // The raw fields from the split are written, not the trimmed ones,
                                // so the report shows each value as it was in the file.
                                excelWorksheet.Cells[row, column].Value = arr[i];
                                excelWorksheet.Cells[row, column + 1].Value = arr[i + 1];
                                excelWorksheet.Cells[row, column + 2].Value = arr[i + 2];
                                excelWorksheet.Cells[row, column + 3].Value = result;
                                excelWorksheet.Cells[row, column + 4].Value = error;
                                row++;

                            }
                        }
                    }
                    try
                    {
                        // A failed save is printed and does not stop the summary below.
                        excel.SaveAs(newFile);
                    }
                    catch (Exception err)
                    {
                        Console.WriteLine("Fail when saving report.xlsx! Reason: " + err.Message + "\n");
                    }
                    Console.WriteLine("==========================================================");
                }
            }
            if (senderCount == 0)
            {
                Console.WriteLine("Total 0 of senders have been detected from your CSV file, please check the file!");
            }
            else
            {
                Console.WriteLine(inviteCount.ToString() + " / " + senderCount.ToString() + " has been successfully added to your account!");
            }
        }

        /// <summary>
        /// Overwrites the profile of an existing sender by POSTing the same JSON body as InviteUser
        /// to that sender's own path, using the senderId from GetSenderIdByEmail. Any reply other
        /// than 200 OK throws EslException, and its inner exception message is the response body.
        /// </summary>
        private void UpdateSender(CheckAccount checkAccount, AccountMember invitee, String senderId)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var baseAddress = new Uri(checkAccount.ApiUrl);
            var cookieContainer = new CookieContainer();
            // Each call makes its own cookie container, handler and client and disposes them at
            // the end, so no session or connection is shared between calls.
            using (var handler = new HttpClientHandler() { CookieContainer = cookieContainer })

            using (var httpClient = new HttpClient(handler) { BaseAddress = baseAddress })
            {
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                
                // CredentialVal 1 sends the API key as typed in a Basic Authorization header. Any
                // other value relies on the session token that CheckAccount.checkAccount stored in
                // SessionId, sent as a cookie.
                if (checkAccount.CredentialVal == 1)
                    httpClient.DefaultRequestHeaders.Add("Authorization", "Basic " + checkAccount.Apikey);
                else
                    cookieContainer.Add(baseAddress, new Cookie("ESIGNLIVE_SESSION_ID", checkAccount.SessionId));
                    
                //payload content
                var payload = new StringBuilder();
                payload.AppendLine("      {");
                // JsonConvert.ToString returns the value as a quoted, escaped JSON string, so
                // quotes or backslashes in names keep the body valid.
                payload.AppendLine("         \"email\" : " + JsonConvert.ToString(invitee.Email) + ",");
                payload.AppendLine("         \"firstName\" : " + JsonConvert.ToString(invitee.FirstName) + ",");
                payload.AppendLine("         \"lastName\" : " + JsonConvert.ToString(invitee.LastName) + ",");
                payload.AppendLine("         \"company\" : " + JsonConvert.ToString(invitee.Company) + ",");
                payload.AppendLine("         \"title\" : \"" + invitee.Title + "\",");
                // The sender status is cast to string for the status field; AddSenders sets it to
                // ACTIVE or INVITED.
                payload.AppendLine("         \"status\" : \"" + (string)invitee.Status + "\"");
                payload.AppendLine("      }");
                var stringContent = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
                var httpResponse = httpClient.PostAsync("/api/account/senders/" + senderId, stringContent).Result;
                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    throw new EslException("Fail to invite Sender " + invitee.Email, new Exception(httpResponse.Content.ReadAsStringAsync().Result));
                }
                
            }
            
        }

        /// <summary>
        /// Creates a sender with a POST to the collection path. The body, authentication and error
        /// handling match UpdateSender, and a non-200 reply throws EslException carrying the
        /// response body.
        /// </summary>
        public void InviteUser(CheckAccount checkAccount, AccountMember invitee)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var baseAddress = new Uri(checkAccount.ApiUrl);
            var cookieContainer = new CookieContainer();
            using (var handler = new HttpClientHandler() { CookieContainer = cookieContainer })

            using (var httpClient = new HttpClient(handler) { BaseAddress = baseAddress })
            {
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

                if (checkAccount.CredentialVal == 1)
                    httpClient.DefaultRequestHeaders.Add("Authorization", "Basic " + checkAccount.Apikey);
                else
                    cookieContainer.Add(baseAddress, new Cookie("ESIGNLIVE_SESSION_ID", checkAccount.SessionId));

                //payload content
                var payload = new StringBuilder();
                payload.AppendLine("      {");
                payload.AppendLine("         \"email\" : " + JsonConvert.ToString(invitee.Email) + ",");
                payload.AppendLine("         \"firstName\" : " + JsonConvert.ToString(invitee.FirstName) + ",");
                payload.AppendLine("         \"lastName\" : " + JsonConvert.ToString(invitee.LastName) + ",");
                payload.AppendLine("         \"company\" : " + JsonConvert.ToString(invitee.Company) + ",");
                payload.AppendLine("         \"title\" : \"" + invitee.Title + "\",");
                payload.AppendLine("         \"status\" : \"" + (string)invitee.Status + "\"");
                payload.AppendLine("      }");
                var stringContent = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
                var httpResponse = httpClient.PostAsync("/api/account/senders", stringContent).Result;
                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    throw new EslException("Fail to invite Sender " + invitee.Email, new Exception(httpResponse.Content.ReadAsStringAsync().Result));
                }
            }


        }

        /// <summary>
        /// Searches the account's senders for the email and returns the id of the first result
        /// whose email matches it, ignoring case and surrounding spaces. It returns null if none
        /// matches or if the API answers with a non-200 status.
        /// </summary>
        public String GetSenderIdByEmail(CheckAccount checkAccount, String senderEmail)
        {


            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var baseAddress = new Uri(checkAccount.ApiUrl);
            var cookieContainer = new CookieContainer();
            using (var handler = new HttpClientHandler() { CookieContainer = cookieContainer })

            using (var httpClient = new HttpClient(handler) { BaseAddress = baseAddress })
            {
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json");

                if (checkAccount.CredentialVal == 1)
                    httpClient.DefaultRequestHeaders.Add("Authorization", "Basic " + checkAccount.Apikey);
                else
                    cookieContainer.Add(baseAddress, new Cookie("ESIGNLIVE_SESSION_ID", checkAccount.SessionId));

                var count = 0;
                var totalRead = 0;
                // from is 1-based, and each request asks for from to from + 99 inclusive. For
                // example, a count of 250 takes three requests (1-100, 101-200 and 201-300), after
                // which totalRead is 250 and the loop ends.
                int from = 1;

                do
                {

                    // The full URI is built from ApiUrl rather than the client's base address, and
                    // the email is escaped so that characters such as + or @ survive in the query.
                    var response = httpClient.GetAsync(new Uri(checkAccount.ApiUrl + "/api/account/senders?search=" + Uri.EscapeDataString(senderEmail) + "&from=" + from + "&to=" + (from + 99))).Result;
                    from = from + 100;
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var responseObject = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                        // count is the total number of matches the API reports for the search, not
                        // the size of this page; a count of zero ends the search at once.
                        count = Convert.ToInt32(responseObject["count"].ToString());

                        if (count <= 0)
                        {
                            break;
                        }


                        totalRead += responseObject["results"].Count();
                        var results = responseObject["results"];
                        foreach (var item in results)
                        {
                            if (item["email"].ToString().Trim().ToLower().Equals(senderEmail.Trim().ToLower()))
                            {
                                return item["id"].ToString();
                            }
                        }
                    }
                    // An error status ends the search as if nothing matched, rather than asking again.
                    else
                        break;
                } while (totalRead < count);
            }
            return null;
        }

    }
}
