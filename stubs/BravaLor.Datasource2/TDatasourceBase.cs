// Stand-in for the caller-identification host's datasource framework (BravaLor.Datasource2), the
// product maker's own code, which is not to be had here. It holds only what the Efficy datasource
// and the example call, written from those callers.
using System;
using System.Collections.Generic;

namespace BravaLor.Datasource2
{
    public enum TDatasourceFieldTypeEnum
    {
        Integer,
        Name,
        PhoneNumber,
        String
    }

    public enum TDatasourceLogLevelEnum
    {
        Error,
        Fatal
    }

    public class TDatasourceField
    {
        public String Identifier { get; set; }
        public String FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
    }

    public abstract class TDatasourceBase
    {
        public String IntegrationGuid { get; set; }
        public Boolean Failed { get; protected set; }
        public List<TDatasourceField> Fields { get; } = new List<TDatasourceField>();

        public void Initialize(String aJsonDatasourceSettings, bool aFullImport)
        {
            CreateDatasourceFields();
            InitializeDatasource(aJsonDatasourceSettings, aFullImport);
        }

        // Asks for the total once, then for pages of rows until the datasource says there are no more.
        public List<String[]> GetRows(Int32 aRequestSize)
        {
            List<String[]> rows = new List<String[]>();
            Int32? total = GetTotal();
            Int32 index = 0;
            Boolean more;
            do
            {
                List<String[]> page = new List<String[]>();
                more = AddDatasourceRows(ref index, aRequestSize, total, page);
                rows.AddRange(page);
            }
            while (more);
            return rows;
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, String aMessage)
        {
            Console.Error.WriteLine(aLevel + ": " + aMessage);
        }

        protected void AddDatasourceField(TDatasourceField aField)
        {
            Fields.Add(aField);
        }

        protected virtual void InitializeDatasource(String aJsonDatasourceSettings, bool aFullImport)
        {
        }

        protected abstract void CreateDatasourceFields();

        protected abstract Int32? GetTotal();

        protected abstract Boolean AddDatasourceRows(ref Int32 aIndex, Int32 aRequestSize, Int32? aTotal, List<String[]> aList);
    }
}
