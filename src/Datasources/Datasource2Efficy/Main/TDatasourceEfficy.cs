/*
 * Loads companies and contact persons from an Efficy CRM server into datasource rows of seven
 * columns: id, display name, three phone numbers, a pop-up link and a type tag.
 * InitializeDatasource normalises the configured URL, derives the database name from it and picks
 * the link format. GetTotal then posts two SOAP queries that fetch every company and every contact
 * as XML strings, which AddDatasourceRows relies on and reads back in batches. Companies are
 * emitted first and their phone numbers are remembered, so that a contact whose phone matches a
 * company phone has that number blanked. The countTotal field carries the read position across
 * batch calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using BravaLor.Datasource2;
using Newtonsoft.Json;
using System.IO;
using System.Net;
using System.Security;

namespace RUCS2017DatasourceEfficy
{
    /// <summary>
    /// Settings filled from the datasource's JSON configuration by JsonConvert in
    /// InitializeDatasource; property names must match the JSON keys.
    /// </summary>
    public class TEfficyDatasourceSettings
    {
        public TEfficyDatasourceSettings()
        {
        }

        public String UserName { get; set; }
        public string PassWord { get; set; }
        public string Url { get; set; }

    }

    public class TDatasourceEfficy : TDatasourceBase
    {
        /// <summary>
        /// Efficy database name, taken from the host part of the URL before its first dot; sent in
        /// each SOAP logon.
        /// </summary>
        private string _database = "";
        private TEfficyDatasourceSettings mSettings;
        /// <summary>
        /// Raw SOAP response holding the company rows; set by LoginCompany and parsed again on
        /// every batch call.
        /// </summary>
        private string scomp;
        /// <summary>
        /// Raw SOAP response holding the contact rows; set by LoginPerson.
        /// </summary>
        private string spers;
        /// <summary>
        /// Number of source rows consumed so far, companies first and then contacts, including rows
        /// that produced no record; it lets the next batch call resume where the last one stopped.
        /// </summary>
        private int countTotal;
        /// <summary>
        /// Phone numbers of every company record built so far, used to blank matching phones on
        /// contacts.
        /// </summary>
        private List<string> _compPhoneNumbers = new List<string>();
        /// <summary>
        /// Chooses the link format in column 5; cleared when the URL contains ".dll".
        /// </summary>
        private bool _efficy11 = true;

        /// <summary>
        /// With an IntegrationGuid set, the batch size is raised to one million, so at most that
        /// many rows come back in one call.
        /// </summary>
        protected override Boolean AddDatasourceRows(ref Int32 aIndex, Int32 aRequestSize, Int32? aTotal, List<String[]> aList)
        {
            if (!String.IsNullOrEmpty(IntegrationGuid))
            {
                aRequestSize = 1000000;
            }
            return AddDatasourceRowsContacts(ref aIndex, aRequestSize, aTotal, aList);
        }

        /// <summary>
        /// Fills aList with up to aRequestSize records and returns true while more may follow.
        /// Example with 3 companies, 2 contacts and a batch size of 2: the first call adds two
        /// companies and returns early, the second adds the last company and one contact, the third
        /// adds the last contact and returns true, and the fourth returns false because countTotal
        /// is 5.
        /// </summary>
        protected Boolean AddDatasourceRowsContacts(ref Int32 aIndex, Int32 aRequestSize, Int32? aTotal, List<String[]> aList)
        {
            try
            { 
                // A null aTotal makes both comparisons false, so reading goes on.
                if (aIndex >= aTotal){
                    return false;
                }

                if (countTotal >= aTotal)
                {
                    return false;
                }

                try
                {
                    // The query is lazy and runs again on each enumeration, including the
                    // inputc.Count() below; a row with a missing element throws and lands in the
                    // inner catch.
                    var inputc = from c in XDocument.Parse(scomp).Root.Descendants("row")
                                 select new[] { c.Element("K_COMPANY").Value, c.Element("NAME").Value, c.Element("PHONE1").Value, c.Element("PHONE2").Value, c.Element("PHONE3").Value };

                    // get the company list
                    foreach (var company in inputc.Skip(countTotal))
                    {
                        // countTotal rises even when the record is null, so skipped rows are not
                        // read again on later calls.
                        String[] row = ContactRecordCompany(company[0], company[1], company[2], company[3], company[4]);
                        countTotal++;

                        if (row != null)
                        {
                            aList.Add(row);
                            aIndex++;

                            if (aList.Count >= aRequestSize) break;
                        }
                    }

                    // A full batch returns before the contact pass, so the next call resumes
                    // inside the companies.
                    if (aList.Count >= aRequestSize)
                    {
                        return true;
                    }

                    XDocument docp = XDocument.Parse(spers);
                    _compPhoneNumbers.Sort();

                    var inputp = from p in docp.Root.Descendants("row")
                                 select new[] { p.Element("K_CONTACT").Value, p.Element("FIRSTNAME").Value, p.Element("MIDDLENAME").Value, p.Element("NAME").Value, p.Element("PHONE1").Value, p.Element("PHONE2").Value, p.Element("PHONE3").Value };

                    //get the contact person list
                    foreach (var contact in inputp.Skip(countTotal - inputc.Count()))
                    {
                        String[] row = ContactRecordPerson(contact[0], contact[1], contact[2], contact[3], contact[4], contact[5], contact[6]);
                        countTotal++;

                        if (row != null)
                        {
                            aList.Add(row);
                            aIndex++;

                            if (aList.Count >= aRequestSize) break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any parse or read error ends the import with Failed set and returns false.
                    FireLogEvent(TDatasourceLogLevelEnum.Error, String.Format("Exception while getting records: {0}", e.Message));
                    FireLogEvent(TDatasourceLogLevelEnum.Error, String.Format("Stacktrace: {0}", e.StackTrace));
                    Failed = true;
                    return false;
                }
                    return true;
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Fatal, "Exception in AddDatasourceRowsContacts: e=" + e.Message);
                Failed = true;
                return false;
            }
        }

        /// <summary>
        /// Builds a contact row or returns null when the id is empty or no phone is left. Every
        /// phone that also belongs to a company read earlier is blanked first, so a contact that
        /// only has shared numbers is dropped.
        /// </summary>
        protected String[] ContactRecordPerson(Object aIdentifier, Object aContactFirstName, Object aContactMiddleName, Object aContactLastName, String aPhoneNr1, String aPhoneNr2, String aPhoneNr3)
        {
            try
            {
                String PhoneNr1 = aPhoneNr1;
                String PhoneNr2 = aPhoneNr2;
                String PhoneNr3 = aPhoneNr3;
                String fullId = aIdentifier.ToString();
                // The caller passes XML element values, which are never null; the SQL's ISNULL
                // turns missing phones into "".
                if (fullId == "" || (PhoneNr1 == "" && PhoneNr2 == "" && PhoneNr3 == ""))
                    return null;

                if (!String.IsNullOrEmpty(PhoneNr1))
                {
                    if (_compPhoneNumbers.Contains(PhoneNr1))
                    {
                        PhoneNr1 = "";
                    }
                }

                if (!String.IsNullOrEmpty(PhoneNr2))
                {
                    if (_compPhoneNumbers.Contains(PhoneNr2))
                    {
                        PhoneNr2 = "";
                    }
                }

                if (!String.IsNullOrEmpty(PhoneNr3))
                {
                    if (_compPhoneNumbers.Contains(PhoneNr3))
                    {
                        PhoneNr3 = "";
                    }
                }

                // Checked again because the company-phone filter can blank all three numbers.
                if (PhoneNr1 == "" && PhoneNr2 == "" && PhoneNr3 == "")
                {
                    return null;
                }

                String[] record = new String[7];
                record[0] = fullId;

                String name = aContactLastName.ToString();
                String voornaam = aContactFirstName.ToString();
                String middlename = aContactMiddleName.ToString();

                // The name is "first middle last", with empty parts left out, and is only built
                // when a last name exists. For example "Ann", "", "Lee" gives "Ann Lee", while an
                // empty last name gives "" even when a first name is set.
                if (name != "")
                {
                    String fullname = name;
                    if (middlename != "")
                    {
                        fullname = middlename + " " + fullname;
                    }

                    if (voornaam != "")
                    {
                        fullname = voornaam + " " + fullname;
                    }


                    record[1] = fullname;
                }
                else
                {
                    record[1] = "";
                }

                record[2] = PhoneNr1;
                record[3] = PhoneNr2;
                record[4] = PhoneNr3;

                if (_efficy11)
                {
                    //to Efficy 11
                    record[5] = mSettings.Url + "/view/Cont/" + fullId;
                }
                else
                {
                    //older Efficy versions
                    record[5] = mSettings.Url + "/dialog?page=remote/DialogOperation&action=View('Cont'," + fullId + ")&close=T";
                }

                // Tags the row as a contact; the companies use "COMP".
                record[6] = "CONT";

                return record;

            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Fatal, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds a company row or returns null when the id is empty or all three phones are "".
        /// The non-empty phones are added to _compPhoneNumbers, which the contact pass needs, so
        /// companies must be processed before contacts.
        /// </summary>
        protected String[] ContactRecordCompany(Object aIdentifier, Object aContactName, String aPhoneNr1, String aPhoneNr2, String aPhoneNr3)
        {
            try
            {
                String fullId = aIdentifier.ToString();
                String name = aContactName.ToString();

                if (fullId == "" || (aPhoneNr1 == "" && aPhoneNr2 == "" && aPhoneNr3 == ""))
                    return null;

                if (!String.IsNullOrEmpty(aPhoneNr1))
                {
                    // Duplicates are kept; the list is only searched with Contains.
                    _compPhoneNumbers.Add(aPhoneNr1);
                }

                if (!String.IsNullOrEmpty(aPhoneNr2))
                {
                    _compPhoneNumbers.Add(aPhoneNr2);
                }

                if (!String.IsNullOrEmpty(aPhoneNr3))
                {
                    _compPhoneNumbers.Add(aPhoneNr3);
                }

                String[] record = new String[7];
                record[0] = fullId;
                record[1] = name;
                record[2] = aPhoneNr1;
                record[3] = aPhoneNr2;
                record[4] = aPhoneNr3;

                if (_efficy11)
                {
                    //to Efficy 11
                    record[5] = mSettings.Url + "/view/Comp/" + fullId;
                }
                else
                {
                    //older Efficy versions
                    record[5] = mSettings.Url + "/dialog?page=remote/DialogOperation&action=View('Comp'," + fullId + ")&close=T";
                }

                record[6] = "COMP";

                return record;

            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Fatal, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Declares the columns in the same order as the indices of the record arrays built by
        /// ContactRecordCompany and ContactRecordPerson.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Identifier",
                FieldLabel = "Identifier",
                FieldType = TDatasourceFieldTypeEnum.Integer
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.Name
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PhoneNumber1",
                FieldLabel = "PhoneNumber1",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PhoneNumber2",
                FieldLabel = "PhoneNumber2",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PhoneNumber3",
                FieldLabel = "PhoneNumber3",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.String
            });

            AddDatasourceField(new TDatasourceField()
            {
                Identifier = "Type",
                FieldLabel = "Type",
                FieldType = TDatasourceFieldTypeEnum.Integer
            });
        }

        protected override void InitializeDatasource(String aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = JsonConvert.DeserializeObject<TEfficyDatasourceSettings>(aJsonDatasourceSettings);
            // Throws when the JSON deserialises to null; a missing Url property would instead fail
            // on the string calls below.
            if (mSettings == null)
                throw new ArgumentException("Invalid settings.");

            if (mSettings.Url.EndsWith("/")) {
                mSettings.Url = mSettings.Url.Remove(mSettings.Url.Length - 1);
            }

            // A ".dll" URL skips the "/crm" suffix.
            if (mSettings.Url.Contains(".dll"))
            {
                _efficy11 = false;
            }
            else if (!mSettings.Url.EndsWith("crm"))
            {
                mSettings.Url = mSettings.Url + "/crm";
            }

            if (mSettings.Url.EndsWith("/"))
            {
                mSettings.Url.Substring(mSettings.Url.Length - 1);
            }

            //If the Url doesn't start with http or https then prepend http://
            if (!mSettings.Url.StartsWith("http"))
            {
                // The database name is taken before the scheme is prepended, so it is the first
                // label of the host.
                _database = mSettings.Url.Split('.')[0];
                mSettings.Url = "http://" + mSettings.Url;
            }
            else if (mSettings.Url.StartsWith("http://"))
            {
                String url = mSettings.Url.Remove(0, 7);
                _database = url.Split('.')[0];
            }
            else if (mSettings.Url.StartsWith("https://"))
            {
                String url = mSettings.Url.Remove(0, 8);
                _database = url.Split('.')[0];
            }
            else
            {
                throw new ArgumentException("Invalid Url.");
            }
        }

        /// <summary>
        /// Performs both SOAP calls, which fill scomp and spers for the batch reads, and returns
        /// the company row count plus the contact row count. This includes rows that will later be
        /// dropped for having no id or no phone.
        /// </summary>
        protected override Int32? GetTotal()
        {
            int countCompany = 0;
            int countPerson = 0;

            // LoginCompany throws on a SOAP fault or an HTTP error, so GetTotal throws too.
            LoginCompany();

            var inputC = from c in XDocument.Parse(scomp).Root.Descendants("row")
                         select c.Element("K_COMPANY").Value;

            List<string> identifiers = new List<string>();

            foreach (var identifier in inputC)
            {
                identifiers.Add(identifier);
            }

            countCompany = identifiers.Count();

            LoginPerson();

            var inputP = from p in XDocument.Parse(spers).Root.Descendants("row")
                         select p.Element("K_CONTACT").Value;

            identifiers = new List<string>();

            foreach (var identifier in inputP)
            {
                identifiers.Add(identifier);
            }

            countPerson = identifiers.Count();

            return countCompany + countPerson;
        }

        /// <summary>
        /// Posts one SOAP envelope that logs on, runs a SQL query over COMPANIES limited to 500000
        /// rows, and logs off, then stores the response body in scomp. SecurityElement.Escape
        /// encodes XML special characters in the logon attribute values. ISNULL turns null phones
        /// into empty strings, which the record builders compare against "".
        /// </summary>
        protected void LoginCompany()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(mSettings.Url + "/SOAP?SS_ID=1");
            request.Headers.Add(@"SOAP:Action");
            request.ContentType = "application/xml;charset=\"utf-8\"";
            request.Accept = "application/xml";
            request.Method = "POST";

            string data = "<SOAP-ENV:Envelope xmlns:efficy=\"http://www.efficy.com\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope\"><SOAP-ENV:Body><efficy:logon database =\"" + SecurityElement.Escape(_database) + "\" user = \"" + SecurityElement.Escape(mSettings.UserName) + "\" password = \"" + SecurityElement.Escape(mSettings.PassWord) + "\"/><efficy:api><datacontainer operation = \"executesqlquery\" recordcount = \"500000\"><sql>SELECT K_COMPANY, NAME, ISNULL(PHONE1, '') as PHONE1, ISNULL(PHONE2, '') as PHONE2, ISNULL(PHONE3, '') AS PHONE3 FROM COMPANIES</sql><queryparams></queryparams></datacontainer></efficy:api><efficy:logoff/></SOAP-ENV:Body></SOAP-ENV:Envelope>";

            using (var stream = request.GetRequestStream())
            using (var writer = new StreamWriter(stream))
                writer.Write(data);

            StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream());
            scomp = reader.ReadToEnd();

            // A SOAP fault is turned into an ArgumentException carrying the text of the first
            // faultstring element.
            if (scomp.Contains("faultstring"))
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, LoadXml fetches no external DTDs or entities.
                doc.XmlResolver = null;
                doc.LoadXml(scomp);
                throw new ArgumentException(doc.GetElementsByTagName("faultstring")[0].InnerText);
            }
            
        }

        /// <summary>
        /// Same request as LoginCompany, but over CONTACTS with the first, middle and last names;
        /// it stores the response in spers.
        /// </summary>
        protected void LoginPerson()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(mSettings.Url + "/SOAP?SS_ID=1");
            request.Headers.Add(@"SOAP:Action");
            request.ContentType = "application/xml;charset=\"utf-8\"";
            request.Accept = "application/xml";
            request.Method = "POST";

            string data = "<SOAP-ENV:Envelope xmlns:efficy=\"http://www.efficy.com\" xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope\"><SOAP-ENV:Body><efficy:logon database = \"" + SecurityElement.Escape(_database) + "\" user = \"" + SecurityElement.Escape(mSettings.UserName) + "\" password = \"" + SecurityElement.Escape(mSettings.PassWord) + "\"/><efficy:api><datacontainer operation = \"executesqlquery\" recordcount = \"500000\" ><sql>SELECT K_CONTACT, FIRSTNAME, MIDDLENAME, NAME, ISNULL(PHONE1, '') as PHONE1, ISNULL(PHONE2, '') as PHONE2, ISNULL(PHONE3, '') AS PHONE3 FROM CONTACTS</sql><queryparams></queryparams></datacontainer></efficy:api><efficy:logoff/></SOAP-ENV:Body></SOAP-ENV:Envelope>";

            using (var stream = request.GetRequestStream())
            using (var writer = new StreamWriter(stream))
                writer.Write(data);

            StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream());
            spers = reader.ReadToEnd();
            // Fault handling matches LoginCompany.
            if (spers.Contains("faultstring"))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(spers);
                throw new ArgumentException(doc.GetElementsByTagName("faultstring")[0].InnerText);
            }
        }
    }
}
