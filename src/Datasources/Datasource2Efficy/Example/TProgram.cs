// The start: does the host's part for one run of the Efficy datasource and prints what it hands back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RUCS2017DatasourceEfficy
{
    public static class TProgram
    {
        public static Int32 Main(String[] aArguments)
        {
            // Only the settings JSON is required. The request size and the integration guid are
            // positional, so giving a guid means giving a request size too.
            if (aArguments.Length < 1)
            {
                Console.Error.WriteLine("Usage: Example <settings JSON> [request size, default 1000] [integration guid]");
                return 1;
            }
            try
            {
                TDatasourceEfficy datasource = new TDatasourceEfficy();
                if (aArguments.Length > 2)
                {
                    datasource.IntegrationGuid = aArguments[2];
                }
                datasource.Initialize(aArguments[0], true);
                // A request size that is not a number makes Int32.Parse throw, and the catch below
                // turns that into exit code 1. For example, a second argument of 50 makes the
                // datasource fetch pages of 50 rows.
                List<String[]> rows = datasource.GetRows(aArguments.Length > 1 ? Int32.Parse(aArguments[1]) : 1000);
                // The header line is the field identifiers, tab-separated, in the same order as
                // each row's columns.
                Console.WriteLine(String.Join("\t", datasource.Fields.Select(f => f.Identifier)));
                foreach (String[] row in rows)
                {
                    Console.WriteLine(String.Join("\t", row));
                }
                // The rows are printed even when the datasource reports Failed; only the exit code
                // shows the failure.
                return datasource.Failed ? 1 : 0;
            }
            catch (Exception e)
            {
                // Any exception, such as a refused logon or invalid settings, prints only its
                // message, with no stack trace.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
