// Stands in for Renmera, the EMR that the VALRARIX Renmera sidebar (031) works with through
// MiroTra (021). It does what MiroTra reads of a Renmera installation:
//   serve <url> <folder> [installation]  registers the installation (HKLM\SOFTWARE\Renmera\
//       <installation>!WebServiceUrl = url) and answers its patient web service (SOAP 1.1,
//       RPC/encoded, namespace urn:GlobalInterface-IPatientWebService) at url until ended:
//       AddPatientImage, AddPatientDocument and AddPatientAttachment keep the file in
//       <folder>/<patient id>/<Images|Documents|Attachments>/<file name> (its description in
//       <file name>.txt) and answer 1; other operations answer a SOAP fault.
//   open <id> <first name> <surname> <yyyy-MM-dd> <Male|Female> [installation]  opens a patient
//       (HKCU\SOFTWARE\Renmera\<installation>\CurrentPatient).
//   close [installation]  closes it.
//   remove [installation]  unregisters the installation.
// The installation is "Renmera" unless named.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace RenmeraStandIn
{
    static class Program
    {
        const string RENMERA_KEY = @"SOFTWARE\Renmera\";
        const string SERVICE_NS = "urn:GlobalInterface-IPatientWebService";

        static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            switch (command)
            {
                case "serve" when args.Length >= 3:
                    return Serve(args[1], args[2], args.Length > 3 ? args[3] : "Renmera");
                case "open" when args.Length >= 6:
                    using (RegistryKey patient = Registry.CurrentUser.CreateSubKey(RENMERA_KEY + (args.Length > 6 ? args[6] : "Renmera") + @"\CurrentPatient"))
                    {
                        patient.SetValue("ID", int.Parse(args[1]), RegistryValueKind.DWord);
                        patient.SetValue("FirstName", args[2]);
                        patient.SetValue("Surname", args[3]);
                        patient.SetValue("DateOfBirth", args[4]);
                        patient.SetValue("Sex", args[5]);
                    }
                    return 0;
                case "close":
                    Registry.CurrentUser.DeleteSubKeyTree(RENMERA_KEY + (args.Length > 1 ? args[1] : "Renmera") + @"\CurrentPatient", false);
                    return 0;
                case "remove":
                    Registry.LocalMachine.DeleteSubKeyTree(RENMERA_KEY + (args.Length > 1 ? args[1] : "Renmera"), false);
                    Registry.CurrentUser.DeleteSubKeyTree(RENMERA_KEY + (args.Length > 1 ? args[1] : "Renmera"), false);
                    return 0;
                default:
                    Console.Error.WriteLine("usage: RenmeraStandIn serve <url> <folder> [installation] | open <id> <first> <surname> <yyyy-MM-dd> <Male|Female> [installation] | close [installation] | remove [installation]");
                    return 2;
            }
        }

        static int Serve(string url, string folder, string installation)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RENMERA_KEY + installation))
                key.SetValue("WebServiceUrl", url);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            Console.WriteLine("Renmera stand-in serving {0}", url);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string reply;
                try
                {
                    reply = Answer(context.Request, folder);
                    context.Response.StatusCode = 200;
                }
                catch (Exception ex)
                {
                    reply = Envelope(string.Format("<SOAP-ENV:Fault><faultcode>SOAP-ENV:Server</faultcode><faultstring>{0}</faultstring></SOAP-ENV:Fault>", SecurityEscape(ex.Message)));
                    context.Response.StatusCode = 500;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static string Answer(HttpListenerRequest request, string folder)
        {
            XmlDocument document = new XmlDocument();
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                document.LoadXml(reader.ReadToEnd());
            XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            XmlElement call = (XmlElement)document.SelectSingleNode("/soap:Envelope/soap:Body/*[1]", ns);
            string kind;
            switch (call?.LocalName)
            {
                case "AddPatientImage": kind = "Images"; break;
                case "AddPatientDocument": kind = "Documents"; break;
                case "AddPatientAttachment": kind = "Attachments"; break;
                default: throw new NotSupportedException((call?.LocalName ?? "The request") + " is not answered by the Renmera stand-in");
            }
            string Part(string name) => call.SelectSingleNode("*[local-name()='" + name + "']")?.InnerText;
            int patientID = int.Parse(Part("aPatientId"));
            string fileName = Path.GetFileName(Part("aFileName"));
            string target = Path.Combine(folder, patientID.ToString(), kind);
            Directory.CreateDirectory(target);
            File.WriteAllBytes(Path.Combine(target, fileName), Convert.FromBase64String(Part("aImageAsByteDynArray") ?? ""));
            File.WriteAllText(Path.Combine(target, fileName + ".txt"), Part("aDescription") ?? "");
            Console.WriteLine("{0}: {1} filed for patient {2}", call.LocalName, fileName, patientID);
            return Envelope(string.Format("<NS1:{0}Response xmlns:NS1=\"{1}\" SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><return xsi:type=\"xsd:int\">1</return></NS1:{0}Response>", call.LocalName, SERVICE_NS));
        }

        static string Envelope(string body) =>
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" " +
            "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\"><SOAP-ENV:Body>" + body + "</SOAP-ENV:Body></SOAP-ENV:Envelope>";

        static string SecurityEscape(string text) => System.Security.SecurityElement.Escape(text);
    }
}
