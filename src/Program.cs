/*
 * Makes copies of an exported XML data file in which each Entity Id gets a new GUID. Main asks for
 * the file and a count. For each copy, ProcessSourceFile reloads the XML, maps every Entity Id to
 * a fresh GUID, captures a few ids into static fields and appends a website record built from
 * WebSiteTag. ReplaceIDs then rewrites every GUID-shaped text that is a mapped Id and writes the
 * result beside the source file. The static ids are filled on the first pass and reused by later
 * copies, and SourceXMLFile must be set before ProcessSourceFile runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace PortalDuplicator
{
    internal class Program
    {
        /// <summary>
        /// Source ids captured by ProcessSourceFile. Each is set only while still empty, so the
        /// first matching entity in document order wins. Being static, they keep their values
        /// across all copies in one run.
        /// </summary>
        static string WebSiteId;
        static string adx_defaultlanguageid;
        static string adx_footerwebtemplateid;
        static string adx_headerwebtemplateid;
        /// <summary>
        /// Starts as string.Empty, while the other captured ids start as null; the IsNullOrEmpty
        /// checks treat both the same.
        /// </summary>
        static string systemuserid=string.Empty;
        /// <summary>
        /// Set once by Main after the existence check, and read by ProcessSourceFile and ReplaceIDs
        /// for every copy.
        /// </summary>
        static string SourceXMLFile;
        static void Main(string[] args)
        {
            try
            {
                DisplayMessage("Enter Path of XML File");
                var InputFile = Console.ReadLine();
                // A missing file throws here, so the catch below prints the message and no copy is
                // attempted.
                if (File.Exists(InputFile))
                {
                    SourceXMLFile = InputFile;
                    DisplayMessage("File Found!!!");
                }
                else { throw new Exception("File Not found!!!"); }
                DisplayMessage("Number of duplicates required(Integer only) ?");

                // Non-numeric input makes Convert.ToInt32 throw a FormatException, which the catch
                // reports. Zero or a negative count skips the loop, but the closing message is
                // still printed.
                int Noofduplicates = Convert.ToInt32(Console.ReadLine());
                for (int i = 0; i < Noofduplicates; i++)
                {
                    XmlDocument doc;
                    Dictionary<string, string> dicGuid;
                    // The file is reloaded for every copy, so each copy gets its own fresh GUID
                    // map and a document without an earlier copy's appended website record.
                    ProcessSourceFile(out doc, out dicGuid);
                    CreateDuplicateWebsite(i + 1, doc, dicGuid);
                }
                DisplayMessage($"{Noofduplicates} WebSites duplicate ready are to import. Press key to exit...");
                Console.ReadKey();
            }
            catch (Exception ex)
            {
                DisplayMessage(ex.Message);
                Console.ReadKey();
            }
        }
        static void DisplayMessage(string msg)
        {
            Console.WriteLine(msg);
        }
        /// <summary>
        /// Builds the old-to-new Id map for one copy and leaves doc holding the source records plus
        /// the added website record; ReplaceIDs applies the map afterwards.
        /// </summary>
        static void ProcessSourceFile(out XmlDocument doc, out Dictionary<string, string> DictionaryGuid)
        {
            doc = new XmlDocument();
            doc.Load(SourceXMLFile);
            DictionaryGuid = new Dictionary<string, string>();
            // Every entity is checked for each id that is still empty.
            foreach (XmlNode item in doc.GetElementsByTagName("Entity"))
            {
                if (item["LogicalName"] != null)
                {
                    if (string.IsNullOrEmpty(systemuserid))
                    {
                        // Reparsing the entity as its own document keeps GetElementsByTagName
                        // within that entity's descendants. Pairs are found by the literal
                        // prefixed name "d4p1:key", so pairs written with another prefix are not
                        // matched.
                        XmlDocument tempdoc = new XmlDocument();
                        tempdoc.LoadXml(item.OuterXml);
                        foreach (XmlNode tempitem in tempdoc.GetElementsByTagName("KeyValuePairOfstringanyType"))
                        {
                            // The first createdby reference to a systemuser in any entity supplies
                            // the owner id used for the added website record.
                            if ((tempitem["d4p1:key"].InnerText == "createdby") && (tempitem["d4p1:value"].GetElementsByTagName("LogicalName").Count > 0) && (tempitem["d4p1:value"].GetElementsByTagName("LogicalName")[0].InnerText == "systemuser"))
                            {
                                systemuserid = tempitem["d4p1:value"].GetElementsByTagName("Id")[0].InnerText;
                                break;
                            }
                        }
                    }
                    // The first adx_websitelanguage entity becomes the default language of the
                    // added website.
                    if (item["LogicalName"].InnerText == "adx_websitelanguage" && string.IsNullOrEmpty(adx_defaultlanguageid))
                    {
                        adx_defaultlanguageid = item["Id"].InnerText;
                    }
                    if (string.IsNullOrEmpty(WebSiteId))
                    {
                        XmlDocument tempdoc = new XmlDocument();
                        tempdoc.LoadXml(item.OuterXml);
                        foreach (XmlNode tempitem in tempdoc.GetElementsByTagName("KeyValuePairOfstringanyType"))
                        {
                            // The website id is taken from an adx_websiteid lookup inside any
                            // entity, not from an adx_website entity's own Id.
                            if ((tempitem["d4p1:key"].InnerText == "adx_websiteid") && (tempitem["d4p1:value"].GetElementsByTagName("LogicalName").Count > 0) && (tempitem["d4p1:value"].GetElementsByTagName("LogicalName")[0].InnerText == "adx_website"))
                            {
                                WebSiteId = tempitem["d4p1:value"].GetElementsByTagName("Id")[0].InnerText;
                                break;
                            }
                        }
                    }
                    // Footer and header are told apart only by an adx_name value of exactly
                    // "Footer" or "Header". It is the template entity's own Id that is stored
                    // here.
                    if (item["LogicalName"].InnerText == "adx_webtemplate" && string.IsNullOrEmpty(adx_footerwebtemplateid))
                    {
                        XmlDocument tempdoc = new XmlDocument();
                        tempdoc.LoadXml(item.OuterXml);
                        foreach (XmlNode tempitem in tempdoc.GetElementsByTagName("KeyValuePairOfstringanyType"))
                        {
                            if (tempitem["d4p1:key"].InnerText == "adx_name" && tempitem["d4p1:value"].InnerText == "Footer")
                            {
                                adx_footerwebtemplateid = item["Id"].InnerText;
                                break;
                            }
                        }
                    }
                    if (item["LogicalName"].InnerText == "adx_webtemplate" && string.IsNullOrEmpty(adx_headerwebtemplateid))
                    {
                        XmlDocument tempdoc = new XmlDocument();
                        tempdoc.LoadXml(item.OuterXml);
                        foreach (XmlNode tempitem in tempdoc.GetElementsByTagName("KeyValuePairOfstringanyType"))
                        {
                            if (tempitem["d4p1:key"].InnerText == "adx_name" && tempitem["d4p1:value"].InnerText == "Header")
                            {
                                adx_headerwebtemplateid = item["Id"].InnerText;
                                break;
                            }
                        }

                    }
                }
                
                var Id = item["Id"].InnerText;
                var LogicalName = item["LogicalName"].InnerText;
                // If an Id occurs on more than one entity, it keeps the first GUID given to it, so
                // every occurrence maps to the same new value.
                if (!DictionaryGuid.ContainsKey(Id))
                {
                    var newID = Guid.NewGuid().ToString();
                    DictionaryGuid.Add(Id, newID);
                }
                Console.WriteLine("Processing record->" + LogicalName + ", Id -> " + Id);

            }
            XmlDocument docws = new XmlDocument();
            // Placeholders {0} to {4} are the language, footer, header, owner and website ids. A
            // value never found is null and formats as empty text inside its element.
            docws.LoadXml(string.Format(WebSiteTag,adx_defaultlanguageid,adx_footerwebtemplateid,adx_headerwebtemplateid,systemuserid,WebSiteId));
            // The node after the document's first node is the root element when the file begins
            // with an XML declaration. The website record is added as the last child of that
            // node's first child.
            doc.FirstChild.NextSibling.FirstChild.AppendChild(doc.ImportNode(docws.DocumentElement, true));
           }
        /// <summary>
        /// Rewrites GUIDs in the serialized text instead of walking XML nodes, so ids in attribute
        /// values, lookups and element text are all replaced in one pass.
        /// </summary>
        static void ReplaceIDs( string SourceXMLFile, XmlDocument doc, Dictionary<string, string> DictionaryGuid, out string DestinationXMLFile)
        {
            System.IO.FileInfo info = new System.IO.FileInfo(SourceXMLFile);
            string DirectoryName = info.DirectoryName;
            string newid = Guid.NewGuid().ToString();
            // Overwrites any mapping ProcessSourceFile made for the website id. The same new id
            // names the output file and replaces every occurrence of the source website id, so the
            // file name matches the copy's website record Id.
            DictionaryGuid[WebSiteId] = newid;
            DestinationXMLFile = DirectoryName+"/Portal_Duplicate_"+newid+".xml";


            // Matches the hyphenated 8-4-4-4-12 hex form, in upper or lower case. Dictionary
            // lookups are case-sensitive, so a GUID written in a different letter case than its
            // Entity Id stays unchanged.
            string pattern = @"[a-fA-F0-9]{8}-([a-fA-F0-9]{4}-){3}[a-fA-F0-9]{12}";
            int lastIndex = 0;
            MemoryStream ms = new MemoryStream();
            doc.Save(ms);
            ms.Flush();
            // Rewinds the stream after Save so that ReadToEnd reads the whole document from the
            // start.
            ms.Position = 0;
            if (!File.Exists(SourceXMLFile))
            {
                throw new Exception("Source file not found");
            }
            var stream = new StreamReader(ms);
            var Filecontent = stream.ReadToEnd();
            stream.Close();
            StringBuilder sbObj = new StringBuilder();
          
            // Text is copied in slices. For example, with a GUID at index 10 of length 36, the
            // first pass appends characters 0 to 9, then the mapped or original GUID, and moves
            // lastIndex to 46. The tail after the last match is appended after the loop.
            foreach (Match item in Regex.Matches(Filecontent, pattern))
            {
                var FoundGuid = item.Value;
                // GUIDs that are not Entity Ids, such as ids of records missing from the file, are
                // written back unchanged.
                var ReplaceString = (!DictionaryGuid.ContainsKey(FoundGuid)) ? FoundGuid : DictionaryGuid[FoundGuid];
                sbObj.Append(Filecontent.Substring(lastIndex, item.Index - lastIndex));
                sbObj.Append(ReplaceString);
                lastIndex = item.Index + item.Length;
             }
                sbObj.Append(Filecontent.Substring(lastIndex));
                UTF8Encoding encoding = new UTF8Encoding(false);  // No BOM

                // false means an existing file at this path is overwritten rather than appended
                // to. Names include a new GUID, so copies do not collide.
                StreamWriter Writer = new StreamWriter(DestinationXMLFile, false, encoding);

            Writer.Write(sbObj.ToString());
            Writer.Flush();
            Writer.Close();
        }
        /// <summary>
        /// This is a fixed website record. Its Id and its adx_websiteid value are both {4}, the
        /// source website id, which ReplaceIDs maps to the copy's new website id.
        /// </summary>
        static string WebSiteTag { get {
                // Apart from placeholders {0} to {4}, the template contains no braces. Any literal
                // brace added here must be doubled, or string.Format in ProcessSourceFile throws.
                return @"<Entity xmlns:i='http://www.w3.org/2001/XMLSchema-instance' xmlns='http://schemas.microsoft.com/xrm/2011/Contracts'>
  <Attributes xmlns:d2p1='http://schemas.datacontract.org/2004/07/System.Collections.Generic'>
    <KeyValuePairOfstringanyType>
      <d2p1:key>adx_defaultlanguage</d2p1:key>
      <d2p1:value i:type='EntityReference'>
        <Id>{0}</Id>
        <KeyAttributes xmlns:d5p1='http://schemas.microsoft.com/xrm/7.1/Contracts' />
        <LogicalName>adx_websitelanguage</LogicalName>
        <Name>English</Name>
        <RowVersion i:nil='true' />
      </d2p1:value>
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>adx_footerwebtemplateid</d2p1:key>
      <d2p1:value i:type='EntityReference'>
        <Id>{1}</Id>
        <KeyAttributes xmlns:d5p1='http://schemas.microsoft.com/xrm/7.1/Contracts' />
        <LogicalName>adx_webtemplate</LogicalName>
        <Name>Footer</Name>
        <RowVersion i:nil='true' />
      </d2p1:value>
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>adx_headerwebtemplateid</d2p1:key>
      <d2p1:value i:type='EntityReference'>
        <Id>{2}</Id>
        <KeyAttributes xmlns:d5p1='http://schemas.microsoft.com/xrm/7.1/Contracts' />
        <LogicalName>adx_webtemplate</LogicalName>
        <Name>Header</Name>
        <RowVersion i:nil='true' />
      </d2p1:value>
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>adx_name</d2p1:key>
      <d2p1:value xmlns:d4p1='http://www.w3.org/2001/XMLSchema' i:type='d4p1:string'>Customer Self-Service</d2p1:value>
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>adx_parentwebsiteid</d2p1:key>
      <d2p1:value i:nil='true' />
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>adx_partialurl</d2p1:key>
      <d2p1:value i:nil='true' />
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>adx_primarydomainname</d2p1:key>
      <d2p1:value i:nil='true' />
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>adx_website_language</d2p1:key>
      <d2p1:value xmlns:d4p1='http://www.w3.org/2001/XMLSchema' i:type='d4p1:int'>1033</d2p1:value>
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>adx_websiteid</d2p1:key>
      <d2p1:value xmlns:d4p1='http://schemas.microsoft.com/2003/10/Serialization/' i:type='d4p1:guid'>{4}</d2p1:value>
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>importsequencenumber</d2p1:key>
      <d2p1:value i:nil='true' />
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>overriddencreatedon</d2p1:key>
      <d2p1:value i:nil='true' />
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>ownerid</d2p1:key>
      <d2p1:value i:type='EntityReference'>
        <Id>{3}</Id>
        <KeyAttributes xmlns:d5p1='http://schemas.microsoft.com/xrm/7.1/Contracts' />
        <LogicalName>systemuser</LogicalName>
        <Name>SYSTEM</Name>
        <RowVersion i:nil='true' />
      </d2p1:value>
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>owneridtype</d2p1:key>
      <d2p1:value i:nil='true' />
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>statecode</d2p1:key>
      <d2p1:value i:type='OptionSetValue'>
        <Value>0</Value>
      </d2p1:value>
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>statuscode</d2p1:key>
      <d2p1:value i:type='OptionSetValue'>
        <Value>1</Value>
      </d2p1:value>
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>timezoneruleversionnumber</d2p1:key>
      <d2p1:value i:nil='true' />
    </KeyValuePairOfstringanyType>
    <KeyValuePairOfstringanyType>
      <d2p1:key>utcconversiontimezonecode</d2p1:key>
      <d2p1:value i:nil='true' />
    </KeyValuePairOfstringanyType>
  </Attributes>
  <EntityState i:nil='true' />
  <FormattedValues xmlns:d2p1='http://schemas.datacontract.org/2004/07/System.Collections.Generic'>
    <KeyValuePairOfstringstring>
      <d2p1:key>adx_headerwebtemplateid</d2p1:key>
      <d2p1:value>Header</d2p1:value>
    </KeyValuePairOfstringstring>
    <KeyValuePairOfstringstring>
      <d2p1:key>adx_website_language</d2p1:key>
      <d2p1:value>1,033</d2p1:value>
    </KeyValuePairOfstringstring>
    <KeyValuePairOfstringstring>
      <d2p1:key>statecode</d2p1:key>
      <d2p1:value>Active</d2p1:value>
    </KeyValuePairOfstringstring>
    <KeyValuePairOfstringstring>
      <d2p1:key>statuscode</d2p1:key>
      <d2p1:value>Active</d2p1:value>
    </KeyValuePairOfstringstring>
    <KeyValuePairOfstringstring>
      <d2p1:key>adx_defaultlanguage</d2p1:key>
      <d2p1:value>English</d2p1:value>
    </KeyValuePairOfstringstring>
    <KeyValuePairOfstringstring>
      <d2p1:key>ownerid</d2p1:key>
      <d2p1:value>SYSTEM</d2p1:value>
    </KeyValuePairOfstringstring>
    <KeyValuePairOfstringstring>
      <d2p1:key>modifiedby</d2p1:key>
      <d2p1:value>SYSTEM</d2p1:value>
    </KeyValuePairOfstringstring>
    <KeyValuePairOfstringstring>
      <d2p1:key>createdon</d2p1:key>
      <d2p1:value>9/19/2020 12:26 AM</d2p1:value>
    </KeyValuePairOfstringstring>
    <KeyValuePairOfstringstring>
      <d2p1:key>adx_footerwebtemplateid</d2p1:key>
      <d2p1:value>Footer</d2p1:value>
    </KeyValuePairOfstringstring>
    <KeyValuePairOfstringstring>
      <d2p1:key>modifiedon</d2p1:key>
      <d2p1:value>9/19/2020 12:44 AM</d2p1:value>
    </KeyValuePairOfstringstring>
    <KeyValuePairOfstringstring>
      <d2p1:key>createdby</d2p1:key>
      <d2p1:value>SYSTEM</d2p1:value>
    </KeyValuePairOfstringstring>
  </FormattedValues>
  <Id>{4}</Id>
  <KeyAttributes xmlns:d2p1='http://schemas.microsoft.com/xrm/7.1/Contracts' xmlns:d2p2='http://schemas.datacontract.org/2004/07/System.Collections.Generic' />
  <LogicalName>adx_website</LogicalName>
  <RelatedEntities xmlns:d2p1='http://schemas.datacontract.org/2004/07/System.Collections.Generic' />
  <RowVersion>4056490</RowVersion>
</Entity>";
            }
        }

        /// <summary>
        /// CurrentIteration is the 1-based copy number and is used only in the progress message.
        /// </summary>
        static void CreateDuplicateWebsite(int CurrentIteration, XmlDocument doc, Dictionary<string, string> DictionaryGuid)
        {
            string DestinationXMLFile;
            ReplaceIDs(SourceXMLFile, doc, DictionaryGuid, out DestinationXMLFile);
            // FullName turns the path built from the source directory into an absolute path for
            // display.
            DisplayMessage($"{CurrentIteration} WebSite duplicate ready. Path -> {new System.IO.FileInfo(DestinationXMLFile).FullName}.");
        }
    }
}
