// Stand-in for Efficy's SOAP API, which is not to be had here: it answers the logon and the
// executesqlquery calls that the Efficy datasource sends, running their SQL on an in-memory SQLite
// database loaded from a SQL file. Usage: EfficyServer <port> <data.sql> <user> <password>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace EfficyServer
{
    public class TEfficyServer : IDisposable
    {
        private static readonly XNamespace mEfficy = "http://www.efficy.com";
        private static readonly XNamespace mSoap = "http://schemas.xmlsoap.org/soap/envelope";
        private readonly HttpListener mListener = new HttpListener();
        private readonly SqliteConnection mConnection = new SqliteConnection("Data Source=:memory:");
        private readonly String mUserName;
        private readonly String mPassWord;

        public TEfficyServer(Int32 aPort, String aSqlFile, String aUserName, String aPassWord)
        {
            mUserName = aUserName;
            mPassWord = aPassWord;
            mConnection.Open();
            using (SqliteCommand command = mConnection.CreateCommand())
            {
                command.CommandText = File.ReadAllText(aSqlFile);
                command.ExecuteNonQuery();
            }
            mListener.Prefixes.Add("http://127.0.0.1:" + aPort + "/");
        }

        public void Start()
        {
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            mListener.Close();
            mConnection.Dispose();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                using (HttpListenerResponse response = context.Response)
                {
                    if (context.Request.HttpMethod != "POST" || !context.Request.Url.AbsolutePath.EndsWith("/SOAP"))
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    String request = new StreamReader(context.Request.InputStream).ReadToEnd();
                    XElement answer;
                    try
                    {
                        answer = Answer(XDocument.Parse(request));
                    }
                    catch (Exception e)
                    {
                        answer = new XElement(mSoap + "Fault", new XElement("faultstring", e.Message));
                    }
                    response.ContentType = "application/xml; charset=utf-8";
                    Byte[] body = System.Text.Encoding.UTF8.GetBytes(new XElement(mSoap + "Envelope", new XAttribute(XNamespace.Xmlns + "SOAP-ENV", mSoap), new XAttribute(XNamespace.Xmlns + "efficy", mEfficy), new XElement(mSoap + "Body", answer)).ToString());
                    response.ContentLength64 = body.Length;
                    // Each answer closes its connection: the listener can drop a kept-alive one that the client reuses.
                    response.KeepAlive = false;
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        // Refuses a logon with another user or password, else runs each executesqlquery.
        private XElement Answer(XDocument aRequest)
        {
            XElement logon = aRequest.Descendants(mEfficy + "logon").First();
            if ((String)logon.Attribute("user") != mUserName || (String)logon.Attribute("password") != mPassWord)
            {
                throw new UnauthorizedAccessException("Logon failed: wrong user name or password.");
            }
            XElement api = new XElement(mEfficy + "api");
            foreach (XElement container in aRequest.Descendants("datacontainer").Where(c => (String)c.Attribute("operation") == "executesqlquery"))
            {
                XElement result = new XElement("datacontainer", new XAttribute("operation", "executesqlquery"));
                using (SqliteCommand command = mConnection.CreateCommand())
                {
                    // T-SQL's two-argument ISNULL is SQLite's IFNULL.
                    command.CommandText = container.Element("sql").Value.Replace("ISNULL(", "IFNULL(", StringComparison.OrdinalIgnoreCase);
                    Int32 recordCount = (Int32?)container.Attribute("recordcount") ?? Int32.MaxValue;
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        for (Int32 count = 0; count < recordCount && reader.Read(); count++)
                        {
                            result.Add(new XElement("row", Enumerable.Range(0, reader.FieldCount).Select(i => new XElement(reader.GetName(i), Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture)))));
                        }
                    }
                }
                api.Add(result);
            }
            return api;
        }

        public static void Main(String[] aArguments)
        {
            TEfficyServer server = new TEfficyServer(Int32.Parse(aArguments[0]), aArguments[1], aArguments[2], aArguments[3]);
            server.Start();
            Console.WriteLine("Efficy stand-in listening on http://127.0.0.1:" + aArguments[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
