using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using OfficeOpenXml;
using Silanis.ESL.SDK;
using Stubs;
using Xunit;

namespace BulkAddSenders.Tests
{
    /// <summary>
    /// Each test gets its own stand-in server on a free localhost port and its own HOME, so the
    /// report lands in a temporary Desktop folder. The tests share the console, so they run in one class.
    /// </summary>
    public class SenderJobTests
    {
        private const string Key = "test-key";
        private const string Email = "admin@example.com";
        /// <summary>
        /// The server reads the login with JObject.Parse, so this password, with its quote and
        /// backslash, matches only if the sign-in body escapes it as JSON.
        /// </summary>
        private const string Password = "s3\"cr\\et";

        private readonly SigningServer server;
        private readonly string url;
        private readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly StringWriter output = new StringWriter();

        public SenderJobTests()
        {
            // Binding to port 0 lets the operating system pick a free loopback port, and the probe
            // stops so the server can listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new SigningServer(port, Key, Email, Password).Start();
            url = "http://localhost:" + port;
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));
            Environment.SetEnvironmentVariable("HOME", home);
            Console.SetOut(output);
        }

        private CheckAccount KeyAccount()
        {
            return new CheckAccount { CredentialVal = 1, Apikey = Key, ApiUrl = url };
        }

        private string WriteCsv(string name, string text)
        {
            var path = Path.Combine(home, name);
            File.WriteAllText(path, text);
            return path;
        }

        private ExcelRange Report()
        {
            // Cells are indexed from 1 as [row, column].
            var excel = new ExcelPackage(new FileInfo(Path.Combine(home, "Desktop", "report.xlsx")));
            return excel.Workbook.Worksheets["Worksheet1"].Cells;
        }

        [Fact]
        public void ApiKeySignInAcceptsOnlyTheServersKey()
        {
            var account = KeyAccount();
            Assert.True(account.checkAccount());
            // Expects checkAccount to use the current Apikey on each call, not a result kept from
            // the first success.
            account.Apikey = "wrong";
            Assert.False(account.checkAccount());
        }

        [Fact]
        public void EmailSignInKeepsASessionThatAddsSenders()
        {
            var account = new CheckAccount { CredentialVal = 2, Username = Email, Password = "wrong", ApiUrl = url };
            Assert.False(account.checkAccount());
            account.Password = Password;
            Assert.True(account.checkAccount());
            Assert.NotNull(account.SessionId);

            // This account has no API key, so the add can pass the server's check only through the
            // session token, which the server accepts from any cookie.
            new AddSendersService().AddSenders(account, true, WriteCsv("one.csv", "Cy,Lee,cy@example.com\n"), "Acme");

            Assert.Equal("cy@example.com", (string)Assert.Single(server.Senders)["email"]);
            Assert.Contains("1 / 1 has been successfully added", output.ToString());
        }

        [Fact]
        public void InteractiveRunInvitesUpdatesAndReports()
        {
            // Three senders are expected here. Ann and Bob share a line that ends in a comma, and
            // the blank line and the header add none. Anna's email differs from Ann's only in
            // letter case.
            var csv = WriteCsv("Senders.csv", "Firstname,Lastname,Email\n"
                + "Ann,Smith,ann@example.com,Bob,Jones,bob@example.com,\n\n"
                + "Anna,Smith,ANN@example.com\n");
            // The scripted answers sign in twice, first with a wrong key and then with Key, so two
            // environment prompts are expected.
            Console.SetIn(new StringReader(string.Join("\n",
                "1", "wrong", "9", url, "1", Key, "9", url, "Acme", "yes", csv, "")));

            typeof(AddSendersService).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });

            Assert.Equal(2, server.Senders.Count);
            Assert.All(server.Senders, s => Assert.Equal(("ACTIVE", "Acme"), ((string)s["status"], (string)s["company"])));
            // The server refuses a second email that matches without regard to case. Yet the count
            // stays 2 and Ann's record reads Anna, so the third row must update the stored sender
            // by its id.
            Assert.Equal("Anna", (string)server.Senders[0]["firstName"]);
            var text = output.ToString();
            Assert.Equal(2, text.Split("Choose an environment:").Length - 1);
            Assert.Contains("3 / 3 has been successfully added to your account!", text);
            var cells = Report();
            // The report has three rows of five columns and no header row.
            Assert.Equal("A1:E3", cells.Worksheet.Dimension.Address);
            Assert.Equal(new object[] { "Bob", "Jones", "bob@example.com", "SUCCESS", "Successfully invited the sender." },
                Enumerable.Range(1, 5).Select(c => cells[2, c].Value));
            Assert.Equal("SUCCESS", cells[3, 4].Value);
        }

        [Fact]
        public void RefusedEmailIsReportedAndNotCountedAsSuccess()
        {
            // The first email has no @, so the server answers 400 with an "is not valid" message.
            var csv = WriteCsv("bad.csv", "Bad,Mail,bad.example.com\nCy,Lee,cy@example.com\n");

            new AddSendersService().AddSenders(KeyAccount(), false, csv, "Acme");

            var text = output.ToString();
            Assert.Contains("FAILED : Fail to invite Sender bad.example.com;\nReason: ", text);
            Assert.Contains("is not valid", text);
            Assert.Contains("1 / 2 has been successfully added", text);
            var cells = Report();
            Assert.Equal("FAILED", cells[1, 4].Value);
            Assert.Contains("is not valid", (string)cells[1, 5].Value);
            Assert.Equal("INVITED", (string)Assert.Single(server.Senders)["status"]);
        }

        [Fact]
        public void OnlyTheWholeHeaderLineIsSkipped()
        {
            // The data row repeats the header word Lastname, so only a check of the whole line
            // keeps it.
            var csv = WriteCsv("mixed.csv", "Firstname,Lastname,Email\nAnn,Lastname,ann@example.com\n");

            new AddSendersService().AddSenders(KeyAccount(), true, csv, "Acme");

            Assert.Equal("ann@example.com", (string)Assert.Single(server.Senders)["email"]);
            Assert.Equal("Lastname", Report()[1, 2].Value);
        }

        [Fact]
        public void LookupReadsPastTheFirstWindows()
        {
            var service = new AddSendersService();
            var account = KeyAccount();
            for (int i = 1; i < 200; i++)
                service.InviteUser(account, AccountMemberBuilder.NewAccountMember("x" + i + ".ann@example.com").WithStatus(SenderStatus.INVITED).Build());
            service.InviteUser(account, AccountMemberBuilder.NewAccountMember("ann@example.com").WithStatus(SenderStatus.INVITED).Build());

            Assert.Equal((string)server.Senders[199]["id"], service.GetSenderIdByEmail(account, "ann@example.com"));
        }

        [Fact]
        public void HeaderOnlyCsvFindsNoSenders()
        {
            new AddSendersService().AddSenders(KeyAccount(), true, WriteCsv("header.csv", "Firstname,Lastname,Email\n"), "Acme");

            Assert.Contains("Total 0 of senders have been detected", output.ToString());
        }
    }
}
