/*
 * Runs the large-result path once from the command line. It makes a result folder under the given
 * folder or the temp path, points Constants.QueryResultFolderPath at it, and starts the CleanUp
 * instance and a fresh SessionContext. It then passes n ints and then n Row objects to LargeQuery.
 * A handler either returns, meaning the result stayed under QueryResultMaxSize, or throws
 * LargeQueryException. In that case the zip named in the exception is read back and its item count
 * is printed.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using PELDEBEX.Library.ChannelLibrary;
using PELDEBEX.ServerCluster.CustomException;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.Library.ChannelLibrary.Example
{
    /// <summary>A row written in the custom binary format.</summary>
    [BinaryClass]
    public class Row : ICustomBinarySerializable
    {
        /// <summary>
        /// Id is the only field, so each Row's own data is a single 4-byte int.
        /// </summary>
        public int Id;

        public void WriteDataTo(BinaryWriter writer)
        {
            writer.Write(Id);
        }

        /// <summary>
        /// This must read the same fields in the same order as WriteDataTo wrote them.
        /// </summary>
        public void SetDataFrom(BinaryReader reader)
        {
            Id = reader.ReadInt32();
        }
    }

    /// <summary>Does the server's part once: usage: Example.exe [folder] [N]</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var folder = Path.Combine(args.Length > 0 ? args[0] : Path.GetTempPath(), Constants.QueryResultFolderName);
            // With no second argument, n is 1500; a value that is not a number makes int.Parse
            // throw before any folder is made.
            var n = args.Length > 1 ? int.Parse(args[1]) : 1500;
            Directory.CreateDirectory(folder);
            // This is set before any handler call, so a zip written by a handler is placed in this
            // folder.
            Constants.QueryResultFolderPath = folder;

            var cleanUp = CleanUp.InstanceOf();
            SessionContext.SetSessionContext(new SessionContext(Guid.NewGuid()));
            Console.WriteLine("Session: {0}", SessionContext.GetSessionContext().SessionId);

            try
            {
                LargeQuery.HandleList(Enumerable.Range(0, n).ToList());
                Console.WriteLine("List of {0} is under {1}: passed with no file", n, Constants.QueryResultMaxSize);
            }
            catch (LargeQueryException ex)
            {
                Console.WriteLine("List zip: {0}", ex.ZipFile);
                // Deserialize returns object, so the result is cast to IList to get its count.
                Console.WriteLine("List read back: {0} items", ((IList)LargeQuery.Deserialize(ex.ZipFile)).Count);
            }

            try
            {
                LargeQuery.HandleCustomList(Enumerable.Range(0, n).Select(i => new Row { Id = i }).ToList());
                Console.WriteLine("Rows of {0} are under {1}: passed with no file", n, Constants.QueryResultMaxSize);
            }
            catch (LargeQueryException ex)
            {
                Console.WriteLine("Rows zip: {0}", ex.ZipFile);
                Console.WriteLine("Rows read back: {0} items", LargeQuery.CustomDeserializeList<Row>(ex.ZipFile).Count);
            }

            cleanUp.Stop();
        }
    }
}
