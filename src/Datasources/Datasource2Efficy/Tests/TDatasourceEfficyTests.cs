using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using EfficyServer;
using RUCS2017DatasourceEfficy;
using Xunit;

namespace RUCS2017DatasourceEfficy.Tests
{
    // Each test drives TDatasourceEfficy as the host does, against the Efficy stand-in loaded with demo.sql.
    public class TDatasourceEfficyTests : IDisposable
    {
        private readonly Int32 mPort;
        private readonly TEfficyServer mServer;

        public TDatasourceEfficyTests()
        {
            // Binding to port 0 lets the system hand out a free port; the probe stops again so the
            // server can listen on that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            mPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            mServer = new TEfficyServer(mPort, "demo.sql", "admin", "secret");
            mServer.Start();
        }

        public void Dispose()
        {
            mServer.Dispose();
        }

        private static List<String[]> Rows(TDatasourceEfficy aDatasource, String aUrl, String aPassWord, Int32 aRequestSize)
        {
            // The password goes into the JSON unescaped, so test passwords must not hold quotes or
            // backslashes; the second argument asks for a full import.
            aDatasource.Initialize("{\"UserName\":\"admin\",\"PassWord\":\"" + aPassWord + "\",\"Url\":\"" + aUrl + "\"}", true);
            return aDatasource.GetRows(aRequestSize);
        }

        [Fact]
        public void Efficy11HandsBackOneRowForEachRecordWithANumber()
        {
            TDatasourceEfficy datasource = new TDatasourceEfficy();
            List<String[]> rows = Rows(datasource, "127.0.0.1:" + mPort + "/", "secret", 1000);
            String popUp = "http://127.0.0.1:" + mPort + "/crm/view/";

            // There are seven fields in this order, and every row's columns follow the same order.
            Assert.Equal(new[] { "Identifier", "DisplayName", "PhoneNumber1", "PhoneNumber2", "PhoneNumber3", "PopUpUri", "Type" }, datasource.Fields.Select(f => f.Identifier));
            // A missing phone number stays an empty string in its own slot: Els Peeters has no
            // first number, and her others do not move up. Companies come before contacts.
            Assert.Equal(new[]
            {
                new[] { "1", "Acme NV", "+3232001001", "", "", popUp + "Comp/1", "COMP" },
                new[] { "2", "Brava BV", "+3232002001", "+3232002002", "", popUp + "Comp/2", "COMP" },
                new[] { "3", "Cobalt SA", "+3232003001", "+3232003002", "+3232003003", popUp + "Comp/3", "COMP" },
                new[] { "11", "Jan van den Berg", "+32475001001", "", "", popUp + "Cont/11", "CONT" },
                new[] { "12", "Els Peeters", "", "+32475002001", "+32475002002", popUp + "Cont/12", "CONT" }
            }, rows);
            Assert.False(datasource.Failed);
        }

        [Fact]
        public void OlderEfficyGetsTheDialogPopUp()
        {
            String url = "http://127.0.0.1:" + mPort + "/efficy.dll";
            List<String[]> rows = Rows(new TDatasourceEfficy(), url, "secret", 1000);

            // A URL that ends in efficy.dll expects the dialog link, which carries the entity and
            // the id. Column 5 is PopUpUri, and rows 0 and 3 are the first company and the first
            // contact.
            Assert.Equal(url + "/dialog?page=remote/DialogOperation&action=View('Comp',1)&close=T", rows[0][5]);
            Assert.Equal(url + "/dialog?page=remote/DialogOperation&action=View('Cont',11)&close=T", rows[3][5]);
        }

        [Fact]
        public void PagesGoOnWhereThePreviousPageEnded()
        {
            String url = "127.0.0.1:" + mPort;
            List<String[]> onePage = Rows(new TDatasourceEfficy(), url, "secret", 1000);

            // With a request size of 2, the five records take three pages (2, 2, 1). The result
            // must equal the single-page run, so each page must start where the last one ended,
            // with no gaps or repeats.
            Assert.Equal(onePage, Rows(new TDatasourceEfficy(), url, "secret", 2));
        }

        [Fact]
        public void RefusedLogonReachesTheCaller()
        {
            ArgumentException refused = Assert.Throws<ArgumentException>(() => Rows(new TDatasourceEfficy(), "127.0.0.1:" + mPort, "wrong", 1000));

            Assert.Contains("Logon failed", refused.Message);
        }

        [Fact]
        public void NullSettingsAreInvalid()
        {
            // The JSON literal null parses but gives no settings, and the message must match
            // exactly.
            ArgumentException invalid = Assert.Throws<ArgumentException>(() => new TDatasourceEfficy().Initialize("null", true));

            Assert.Equal("Invalid settings.", invalid.Message);
        }
    }
}
