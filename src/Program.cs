/*
 * Console entry point that gathers credentials and a server URL, verifies them, then runs the bulk
 * add. The first loop asks for an API key or an email and password, then an environment. It stores
 * the answers in one CheckAccount and repeats until checkAccount returns true, which for a login
 * also fills SessionId. It then asks for the company, whether senders start active, and the CSV
 * path, and hands them to AddSendersService.AddSenders.
 */
using System;
using System.Text;
using System.Net;

namespace BulkAddSenders
{
    class Program
    {
        static void Main(string[] args)
        {
            // The |= operator adds TLS 1.1 and 1.2 to whatever is already enabled; the service and
            // check methods later overwrite this with TLS 1.2 alone.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            CheckAccount checkAccount = new CheckAccount();

            bool isActive = false;
            String company = null;
            String csv = null;

            do
            {
                StringBuilder credential = new StringBuilder();
                credential.Append("Choose API Key or Credentials:       \n");
                credential.Append("(1) API KEY                          \n");
                credential.Append("(2) Username + Password              \n");

                Console.Write(credential.ToString());

                // Input that is not a number reads as 0 and falls back like any other number.
                int.TryParse(Console.ReadLine(), out int credentialVal);

                switch (credentialVal)
                {
                    case 1:
                        checkAccount.CredentialVal = credentialVal;
                        Console.Write("Please input your API KEY: ");
                        // Inputs are trimmed because stray spaces would go straight into the
                        // Authorization header or the login body.
                        checkAccount.Apikey = Console.ReadLine().Trim();
                        break;
                    case 2:
                        checkAccount.CredentialVal = credentialVal;
                        Console.Write("Please input your Login Email: ");
                        checkAccount.Username = Console.ReadLine().Trim();
                        Console.Write("Please input your Password: ");
                        checkAccount.Password = Console.ReadLine().Trim();
                        break;
                    // Anything but 1 or 2 is treated as choice 1, so CredentialVal is only ever 1
                    // or 2.
                    default:
                        credentialVal = 1;
                        checkAccount.CredentialVal = credentialVal;
                        Console.Write("Please input your API KEY: ");
                        checkAccount.Apikey = Console.ReadLine().Trim();
                        break;
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("Choose an environment:\n");
                sb.Append("(1) sandbox US 11 (https://sandbox.esignlive.com)\n");
                sb.Append("(2) sandbox US 10 (https://sandbox.e-signlive.com)\n");
                sb.Append("(3) sandbox CA 11 (https://sandbox.e-signlive.ca)\n");
                sb.Append("(4) apps US 11 (https://apps.esignlive.com)\n");
                sb.Append("(5) apps CA 11 (https://apps.e-signlive.ca)\n");
                sb.Append("(6) apps US  (https://apps.e-signlive.com)\n");
                sb.Append("(7) apps AU 11 (https://apps.esignlive.com.au)\n");
                sb.Append("(8) apps EU 11 (https://apps.esignlive.eu)\n");
                sb.Append("(9) Custom URL (for on-prem users)\n");

                Console.Write(sb.ToString());

                // As with the credential prompt, input that is not a number gives 0 and takes the
                // default URL.
                int.TryParse(Console.ReadLine(), out int env);
                String url = null;

                switch (env)
                {
                    case 1:
                        url = "https://sandbox.esignlive.com";
                        break;

                    case 2:
                        url = "https://sandbox.e-signlive.com";
                        break;

                    case 3:
                        url = "https://sandbox.e-signlive.ca";
                        break;

                    case 4:
                        url = "https://apps.esignlive.com";
                        break;

                    case 5:
                        url = "https://apps.e-signlive.ca";
                        break;

                    case 6:
                        url = "https://apps.e-signlive.com";
                        break;

                    case 7:
                        url = "https://apps.esignlive.com.au";
                        break;

                    case 8:
                        url = "https://apps.esignlive.eu";
                        break;

                    case 9:
                        Console.Write("Please input your custom instance URL:\n");
                        url = Console.ReadLine().Trim();
                        // Only the scheme is added. Otherwise the URL is used as typed, and API
                        // paths starting with a slash are appended to it directly.
                        if (!url.StartsWith("https://") && !url.StartsWith("http://"))
                        {
                            url = "https://" + url;
                        }

                        break;

                    default:
                        // Unknown choices fall back to the same sandbox URL as option 1.
                        url = "https://sandbox.esignlive.com";
                        break;
                }

                checkAccount.ApiUrl = url;

                // A failed check sends the user back through both prompts, and fields from the
                // earlier attempt stay on the same CheckAccount.
                Console.Write("Checking your account......\n");
            } while (!checkAccount.checkAccount());

            Console.Write("Account is valid!\n");

            Console.Write("What is the company? ");
            company = Console.ReadLine().Trim();

            Console.Write("Do you want your senders to be activated immediately? Enter yes/no: ");
            // Only yes, in any case and with surrounding spaces, makes senders ACTIVE; any other
            // answer leaves them INVITED.
            if (Console.ReadLine().ToLower().Trim() == "yes")
            {
                isActive = true;
            }

            Console.Write("Enter the location of your csv file: ");
            // The path is opened as given apart from trimming, so a relative path is resolved
            // against the working directory.
            csv = Console.ReadLine().Trim();
            try
            {
                // Exceptions from the run, such as a missing CSV, are printed
                // and the program ends without the exit prompt.
                new AddSendersService().AddSenders(checkAccount, isActive, csv, company);
                Console.WriteLine("");
                Console.WriteLine("Report generated on your desktop. Press enter to exit the application...");
                Console.ReadLine();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

    }
}
