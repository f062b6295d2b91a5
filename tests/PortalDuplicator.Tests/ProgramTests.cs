/*
 * Runs the built PortalDuplicator program as a child dotnet process in a temporary folder holding
 * a copy of sample.xml, answers its prompts through standard input, then checks both its printed
 * text and the Portal_Duplicate_*.xml files it writes. Small helpers pull entity ids and attribute
 * values out of those files by their contract namespaces. One test checks that two copies get
 * fresh ids and a new website entity that links the copied records. The other checks that bad
 * input prints an error and writes no file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace PortalDuplicator.Tests
{
    public class ProgramTests
    {
        static readonly XNamespace Xrm = "http://schemas.microsoft.com/xrm/2011/Contracts";
        static readonly XNamespace Pair = "http://schemas.datacontract.org/2004/07/System.Collections.Generic";
        /// <summary>
        /// Ids that no written copy may contain; each file's raw text is searched for all of them.
        /// </summary>
        static readonly string[] SourceIds =
        {
            "22222222-2222-4222-8222-222222222222", "33333333-3333-4333-8333-333333333333",
            "44444444-4444-4444-8444-444444444444", "55555555-5555-4555-8555-555555555555",
            "66666666-6666-4666-8666-666666666666",
        };
        /// <summary>
        /// Expected ownerid of every new website entity.
        /// </summary>
        const string SystemUserId = "5a0a0a0a-0000-4000-8000-00000000000a";

        /// <summary>
        /// Runs the built program with dir as its working folder, answers its prompts with the
        /// given lines and returns what it printed. Its last Console.ReadKey
        /// throws with input redirected, so the exit code says nothing.
        /// </summary>
        static string Run(string dir, string answers)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PortalDuplicator.dll"))
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(start)!;
            // Draining standard error in the background stops a full error pipe from blocking the
            // child while standard output is read to its end.
            _ = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(answers);
            // Closing input gives the child end of stream, so any read past the given answers
            // returns at once instead of waiting.
            process.StandardInput.Close();
            // Reading all output before WaitForExit keeps a full output pipe from deadlocking the
            // wait.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        static string NewFolderWithSample()
        {
            var dir = Directory.CreateTempSubdirectory("portalduplicator").FullName;
            File.Copy(Path.Combine(AppContext.BaseDirectory, "sample.xml"), Path.Combine(dir, "sample.xml"));
            return dir;
        }

        /// <summary>
        /// Single throws when the key is absent or repeated, so a malformed attribute list fails
        /// the test here.
        /// </summary>
        static XElement Value(XElement entity, string key) =>
            entity.Element(Xrm + "Attributes")!.Elements(Xrm + "KeyValuePairOfstringanyType")
                .Single(pair => pair.Element(Pair + "key")!.Value == key).Element(Pair + "value")!;

        static string RefId(XElement entity, string key) => Value(entity, key).Element(Xrm + "Id")!.Value;

        static string Id(XElement entity) => entity.Element(Xrm + "Id")!.Value;

        [Fact]
        public void WritesCopiesWithNewIdsAndANewWebsite()
        {
            var dir = NewFolderWithSample();
            // Answers the file path prompt, then asks for 2 copies, each answer ended by a
            // newline.
            var output = Run(dir, Path.Combine(dir, "sample.xml") + "\n2\n");

            var files = Directory.GetFiles(dir, "Portal_Duplicate_*.xml");
            Assert.Equal(2, files.Length);
            var idsOfCopies = new List<HashSet<string>>();
            foreach (var file in files)
            {
                Assert.Contains(file, output);
                var text = File.ReadAllText(file);
                // Fails if the text contains any source id.
                Assert.DoesNotContain(SourceIds, text.Contains);
                var entities = XDocument.Parse(text).Root!.Element(Xrm + "Entities")!.Elements(Xrm + "Entity").ToList();
                var website = entities.Last();
                // For Portal_Duplicate_abc.xml this yields abc, the id the website entity must
                // carry.
                var websiteId = Path.GetFileNameWithoutExtension(file).Substring("Portal_Duplicate_".Length);
                Assert.Equal("adx_website", website.Element(Xrm + "LogicalName")!.Value);
                Assert.Equal(websiteId, Id(website));
                Assert.Equal(websiteId, Value(website, "adx_websiteid").Value);
                Assert.Equal(SystemUserId, RefId(website, "ownerid"));
                var copied = entities.Take(entities.Count - 1).ToList();
                // The Header template, read first, refers to no website.
                Assert.All(copied.Skip(1), entity => Assert.Equal(websiteId, RefId(entity, "adx_websiteid")));
                // Copies keep the sample's order: 0 header template, 1 footer template, 2
                // language, 3 parent page of 4.
                Assert.Equal(Id(copied[2]), RefId(website, "adx_defaultlanguage"));
                Assert.Equal(Id(copied[0]), RefId(website, "adx_headerwebtemplateid"));
                Assert.Equal(Id(copied[1]), RefId(website, "adx_footerwebtemplateid"));
                Assert.Equal(Id(copied[3]), RefId(copied[4], "adx_parentpageid"));
                idsOfCopies.Add(entities.Select(Id).ToHashSet());
            }
            // The two copies share no id at all, website included.
            Assert.Empty(idsOfCopies[0].Intersect(idsOfCopies[1]));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void AMissingFileOrANonIntegerCountShowsTheErrorAndWritesNothing()
        {
            var dir = NewFolderWithSample();

            Assert.Contains("File Not found!!!", Run(dir, Path.Combine(dir, "missing.xml") + "\n2\n"));
            // Takes the runtime's own message for this failure rather than fixed text, which can
            // differ by culture.
            var formatError = Assert.Throws<FormatException>(() => Convert.ToInt32("two")).Message;
            Assert.Contains(formatError, Run(dir, Path.Combine(dir, "sample.xml") + "\ntwo\n"));
            Assert.Empty(Directory.GetFiles(dir, "Portal_Duplicate_*.xml"));
            Directory.Delete(dir, true);
        }
    }
}
