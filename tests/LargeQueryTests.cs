/*
 * Round-trip tests of LargeQuery. Results of QueryResultMaxSize items or more must make each
 * handler throw LargeQueryException, naming a zip that sits directly in the test folder. The
 * matching deserializer must rebuild the data in order and leave the zip gone. Smaller results
 * must pass without leaving any file. Row carries nested children in its own binary format.
 * Unmarked lacks BinaryClass and is used to check refusal. A missing or empty zip must fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using PELDEBEX.Library.ChannelLibrary;
using PELDEBEX.ServerCluster.CustomException;
using PELDEBEX.Utils.Common;
using Xunit;

// Constants.QueryResultFolderPath is static: the test classes take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.Library.ChannelLibrary.Tests
{
    /// <summary>
    /// Result is marked Serializable and goes through HandleObject and Deserialize, not the custom
    /// binary path.
    /// </summary>
    [Serializable]
    public class Result : IBinaryObjectCount
    {
        public List<string> Names = new();

        /// <summary>
        /// Count is the number of names, so a Result of Max names is the large case and an empty
        /// Result is the small case.
        /// </summary>
        public int Count => Names.Count;
    }

    [BinaryClass]
    public class Row : IBinaryObjectCount, ICustomBinarySerializable
    {
        public int Id;

        public string Name;

        public List<Row> Children = new();

        public int Count => Children.Count;

        /// <summary>
        /// Writes Id, then Name with a length prefix, then the child count, then each child
        /// recursively. For Id 2 and Name "xx" with no children, that is 4 + 1 + 2 + 4 = 11 bytes.
        /// Name must not be null here, because BinaryWriter.Write(string) throws on null.
        /// </summary>
        public void WriteDataTo(BinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(Name);
            writer.Write(Children.Count);
            Children.ForEach(c => c.WriteDataTo(writer));
        }

        public void SetDataFrom(BinaryReader reader)
        {
            Id = reader.ReadInt32();
            Name = reader.ReadString();
            // The child count is read first, and ToList then reads each child in turn from the
            // same reader, so children come back in written order.
            Children = Enumerable.Range(0, reader.ReadInt32()).Select(_ =>
            {
                var child = new Row();
                child.SetDataFrom(reader);
                return child;
            }).ToList();
        }
    }

    /// <summary>
    /// Unmarked has no BinaryClass attribute, and the test expects the custom handlers to refuse
    /// it.
    /// </summary>
    public class Unmarked : ICustomBinarySerializable
    {
        public void WriteDataTo(BinaryWriter writer)
        {
        }

        public void SetDataFrom(BinaryReader reader)
        {
        }
    }

    public class LargeQueryTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own GUID folder.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), Constants.QueryResultFolderName);

        private static readonly int Max = Constants.QueryResultMaxSize;

        public LargeQueryTests()
        {
            Directory.CreateDirectory(m_folder);
            Constants.QueryResultFolderPath = m_folder;
        }

        private static List<Row> Rows(int n)
        {
            // Name lengths cycle from 0 to 6, so Id plus Name gives a distinct check string for
            // each row; for i = 9 it is "9xx".
            return Enumerable.Range(0, n).Select(i => new Row { Id = i, Name = new string('x', i % 7) }).ToList();
        }

        /// <summary>
        /// Runs the handler, requires a LargeQueryException, and checks that its zip exists
        /// directly inside this test's folder.
        /// </summary>
        private string ZipOf(Action handle)
        {
            var zipFile = Assert.Throws<LargeQueryException>(handle).ZipFile;
            Assert.Equal(m_folder, Path.GetDirectoryName(zipFile));
            Assert.True(File.Exists(zipFile));
            return zipFile;
        }

        [Fact]
        public void LargeList_RoundTripsThroughZip_AndZipIsDeleted()
        {
            // Exactly Max items is enough to throw. Multiplying by 3 makes the values differ from
            // their positions, so a wrong order or wrong contents would show.
            var list = Enumerable.Range(0, Max).Select(i => i * 3).ToList();
            var zipFile = ZipOf(() => LargeQuery.HandleList(list));

            Assert.Equal(list, (List<int>)LargeQuery.Deserialize(zipFile));
            Assert.False(File.Exists(zipFile));
            // No extracted files may remain after reading back.
            Assert.Empty(Directory.GetFileSystemEntries(m_folder));
        }

        [Fact]
        public void LargeObject_RoundTripsThroughZip()
        {
            var result = new Result { Names = Enumerable.Range(0, Max).Select(i => "n" + i).ToList() };
            var zipFile = ZipOf(() => LargeQuery.HandleObject(result));

            Assert.Equal(result.Names, ((Result)LargeQuery.Deserialize(zipFile)).Names);
            Assert.False(File.Exists(zipFile));
        }

        [Fact]
        public void LargeCustomList_ReadsEveryItemBackInOrder()
        {
            // One item over the limit; the items are compared in order after reading back.
            var rows = Rows(Max + 1);
            var zipFile = ZipOf(() => LargeQuery.HandleCustomList(rows));

            var back = LargeQuery.CustomDeserializeList<Row>(zipFile);
            Assert.Equal(rows.Select(r => r.Id + r.Name), back.Select(r => r.Id + r.Name));
            Assert.False(File.Exists(zipFile));
            Assert.Empty(Directory.GetFileSystemEntries(m_folder));
        }

        [Fact]
        public void LargeCustomObject_ReadsTheObjectBack()
        {
            // The top row holds Max children, so it reaches the limit through its Count even
            // though it is a single object.
            var row = new Row { Id = 7, Name = "top", Children = Rows(Max) };
            var zipFile = ZipOf(() => LargeQuery.HandleCustomObject(row));

            var back = LargeQuery.CustomDeserializeObject<Row>(zipFile);
            Assert.Equal("7top", back.Id + back.Name);
            Assert.Equal(row.Children.Select(r => r.Id + r.Name), back.Children.Select(r => r.Id + r.Name));
            Assert.False(File.Exists(zipFile));
        }

        [Fact]
        public void DebugLogging_KeepsResultsAndErrors()
        {
            // Swaps the private static Log field for a Debug-level console logger by reflection;
            // the finally block puts the old one back so other tests are unaffected.
            var log = typeof(LargeQuery).GetField("Log", BindingFlags.NonPublic | BindingFlags.Static);
            var old = log.GetValue(null);
            log.SetValue(null, LoggerFactory.Create(b => b.AddConsole().SetMinimumLevel(LogLevel.Debug)).CreateLogger("LargeQuery"));
            try
            {
                var list = Enumerable.Range(0, Max).ToList();
                Assert.Equal(list, (List<int>)LargeQuery.Deserialize(ZipOf(() => LargeQuery.HandleList(list))));
                Assert.Equal(Max, LargeQuery.CustomDeserializeList<Row>(ZipOf(() => LargeQuery.HandleCustomList(Rows(Max)))).Count);

                // a zip with no entries: only the end of central directory record
                var emptyZip = Path.Combine(m_folder, "empty.zip");
                var noEntries = new byte[] { 0x50, 0x4B, 5, 6 }.Concat(new byte[18]).ToArray();
                File.WriteAllBytes(emptyZip, noEntries);
                Assert.EndsWith("Data' do not exists", Assert.ThrowsAny<Exception>(() => LargeQuery.Deserialize(emptyZip)).Message);
                // The file is written again so the second reader gets the same bytes, whatever the
                // first call left on disk.
                File.WriteAllBytes(emptyZip, noEntries);
                Assert.EndsWith("Data' do not exists", Assert.ThrowsAny<Exception>(() => LargeQuery.CustomDeserializeList<Row>(emptyZip)).Message);
            }
            finally
            {
                log.SetValue(null, old);
            }
        }

        [Fact]
        public void ResultsUnderMaxSize_PassWithNoFile()
        {
            LargeQuery.HandleList(Enumerable.Range(0, Max - 1).ToList());
            LargeQuery.HandleObject(new Result());
            LargeQuery.HandleCustomList(Rows(Max - 1));
            LargeQuery.HandleCustomObject(new Row());
            // Below the limit, CustomSerializeList is expected to return null rather than a file.
            Assert.Null(LargeQuery.CustomSerializeList(Rows(Max - 1)));

            Assert.Empty(Directory.GetFileSystemEntries(m_folder));
        }

        [Fact]
        public void MissingZip_Throws()
        {
            var missing = Path.Combine(m_folder, "missing.zip");

            // Deserialize must fail with ApplicationException specifically; for the custom
            // readers, any exception is accepted.
            Assert.Throws<ApplicationException>(() => LargeQuery.Deserialize(missing));
            Assert.ThrowsAny<Exception>(() => LargeQuery.CustomDeserializeList<Row>(missing));
            Assert.ThrowsAny<Exception>(() => LargeQuery.CustomDeserializeObject<Row>(missing));
        }

        [Fact]
        public void TypeWithoutBinaryClass_IsRefused()
        {
            var list = Enumerable.Range(0, Max).Select(_ => new Unmarked()).ToList();

            var ex = Assert.ThrowsAny<Exception>(() => LargeQuery.HandleCustomList(list));
            // A refusal must be some other exception than the large-result signal, and it must
            // leave no file behind.
            Assert.IsNotType<LargeQueryException>(ex);
            Assert.Empty(Directory.GetFileSystemEntries(m_folder));
        }
    }
}
