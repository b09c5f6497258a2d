/*
 * Moves large query results out of memory and back. A Handle method counts the result; at
 * Constants.QueryResultMaxSize items or more it serializes it to a temporary file in
 * Constants.QueryResultFolderPath, packs that into a uniquely named zip, and throws
 * LargeQueryException carrying the zip path, while a smaller result lets it return normally. Plain
 * results use BinaryFormatter and a zip with one Data entry; ICustomBinarySerializable results use
 * CustomBinaryFormatter and add an Index entry. The deserialize methods extract a zip into a fresh
 * folder beside it, rebuild the result, then delete both the folder and the zip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.CustomException;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.Zip;

// ReSharper disable All

namespace PELDEBEX.Library.ChannelLibrary
{
	/// <summary>
	/// For formatting large query result
	/// </summary>
	public static class LargeQuery
	{
		private static readonly ILogger Log = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

		/// <summary>
		/// check the result object
		/// </summary>
		/// <param name="obj"></param>
		public static void HandleObject(IBinaryObjectCount obj)
		{
			// Throwing is how the zip path leaves this method: a null path, from a small result or
			// a failed archive, means the caller keeps the object in hand. For example a Count of
			// 1500 produces a zip and throws, while a Count of 20 returns.
			var zipFile = SerializeObject(obj);
			if (!string.IsNullOrEmpty(zipFile) && File.Exists(zipFile))
			{
				throw new LargeQueryException(zipFile);
			}
		}

		/// <summary>
		/// check the result list
		/// </summary>
		/// <param name="list"></param>
		/// <typeparam name="T"></typeparam>
		public static void HandleList<T>(IList<T> list)
		{
			// Same pattern as HandleObject, using the list's Count and BinaryFormatter; list must
			// not be null because SerializeList reads Count directly.
			var zipFile = SerializeList(list);
			if (!string.IsNullOrEmpty(zipFile) && File.Exists(zipFile))
			{
				throw new LargeQueryException(zipFile);
			}
		}

		/// <summary>
		/// check the result list
		/// </summary>
		/// <param name="list"></param>
		/// <typeparam name="T"></typeparam>
		public static void HandleCustomList<T>(IList<T> list)
			where T : ICustomBinarySerializable
		{
			// Unlike HandleList, a null list is accepted here: CustomSerializeList returns null
			// for it, so nothing is thrown.
			var zipFile = CustomSerializeList(list);
			if (!string.IsNullOrEmpty(zipFile) && File.Exists(zipFile))
			{
				throw new LargeQueryException(zipFile);
			}
		}

		/// <summary>
		/// check the result object
		/// </summary>
		/// <param name="obj"></param>
		/// <typeparam name="T"></typeparam>
		public static void HandleCustomObject<T>(T obj)
			where T : IBinaryObjectCount, ICustomBinarySerializable
		{
			var zipFile = CustomSerializeObject(obj);
			if (!string.IsNullOrEmpty(zipFile) && File.Exists(zipFile))
			{
				throw new LargeQueryException(zipFile);
			}
		}

		/// <summary>
		/// check the result object
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		private static string SerializeObject(IBinaryObjectCount o)
		{
			// A Count equal to the limit already spills: with the limit at 1000, a Count of 999
			// returns null while 1000 writes a zip.
			if (o.Count < Constants.QueryResultMaxSize)
			{
				return null;
			}

			return CreateZipFile(o);
		}

		/// <summary>
		/// check the list 
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		private static string SerializeList<T>(ICollection<T> o)
		{
			if (o.Count < Constants.QueryResultMaxSize)
			{
				return null;
			}

			return CreateZipFile(o);
		}

		/// <summary>
		///  serialize it to zip file
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		private static string CreateZipFile(object o)
		{
			// The temp file is named Data_ plus a new Guid with no extension; ChangeExtension
			// gives the zip the same stem with .zip, so each call gets its own pair of files.
			var guid = String.Format("Data_{0}", Guid.NewGuid());
			var tmpFile = Path.Combine(Constants.QueryResultFolderPath, guid);
			var zipFile = Path.ChangeExtension(tmpFile, ".zip");

			Log.LogDebug("Begin create {0} temp file: {1}", o.GetType().Name, tmpFile);
			var binaryFormatter = new BinaryFormatter();
			using (var file = File.Open(tmpFile, FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				binaryFormatter.Serialize(file, o);
			}

			Log.LogDebug("End create {0} temp file: {1}", o.GetType().Name, tmpFile);
			Log.LogDebug("Begin create {0} zip file: {1}", o.GetType().Name, zipFile);

			// An archive failure is logged and turned into a null result, so the Handle methods
			// return normally instead of throwing.
			try
			{
				IList<ZipEntry> zipEntries = new List<ZipEntry>();
				zipEntries.Add(new ZipEntry(tmpFile, "Data"));
				var zipService = new ZipService();
				zipService.ArchiveFiles(zipEntries, zipFile);

				Log.LogDebug("Create {0} zip file: {1} success", o.GetType().Name, zipFile);
			}
			catch (Exception ex)
			{
				Log.LogError(ex, "Archive file exception");
				return null;
			}
			finally
			{
				// The unzipped temp file is removed whether or not archiving succeeded; only the
				// zip remains for the reader or for CleanUp.
				Disk.SafeDelete(tmpFile);
			}


			return zipFile;
		}

		/// <summary>
		/// deserialize local file
		/// </summary>
		/// <param name="zipFile"></param>
		/// <returns></returns>
		public static object Deserialize(string zipFile)
		{
			string tempDir = null;
			// A missing zip throws before the try, so the finally below does not run and nothing
			// is deleted.
			if (!File.Exists(zipFile))
			{
				Log.LogDebug("Deserialize zip file not exists: {0}", zipFile);
				throw new ApplicationException("File '" + zipFile + "' do not exists");
			}

			try
			{
				// Each call extracts into its own Guid-named folder next to the zip, so reads of
				// different zips do not share extracted files.
				tempDir = Path.Combine(Path.GetDirectoryName(zipFile), Guid.NewGuid().ToString());

				var dataFile = Path.Combine(tempDir, "Data");

				Log.LogDebug("Begin extract zip file: {0}", zipFile);
				try
				{
					var zipService = new ZipService();
					zipService.ExtractToDirectory(zipFile, tempDir);
					Log.LogDebug("Extract zip file: {0} to directory: {1} success", zipFile, tempDir);
				}
				catch (Exception ex)
				{
					Log.LogError(ex, "Extract file exception");
					throw;
				}

				// The archive must hold an entry named Data, the name CreateZipFile gave it.
				if (!File.Exists(dataFile))
				{
					Log.LogDebug("Data file not exists in zip file: {0}, file:{1}", zipFile, dataFile);
					throw new Exception("File '" + dataFile + "' do not exists");
				}

				Log.LogDebug("Begin deserialize data file: {0}", dataFile);

				var binaryFormatter = new BinaryFormatter();
				// Returning inside the using closes the data stream before the finally deletes the
				// folder that contains it.
				using (var file = File.Open(dataFile, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					var ret = binaryFormatter.Deserialize(file);
					Log.LogDebug("Deserialize data file: {0}, type of {1} success", dataFile, ret.GetType().Name);
					return ret;
				}
			}
			finally
			{
				// Runs on success and on every failure after the existence check, so the zip is
				// removed even when extraction or deserialization throws.
				Disk.SafeDeleteDirectory(tempDir);
				Disk.SafeDelete(zipFile);
			}
		}

		/// <summary>
		/// check the list 
		/// </summary>
		/// <param name="list"></param>
		/// <returns></returns>
		public static string CustomSerializeList<T>(IList<T> list)
			where T : ICustomBinarySerializable
		{
			// Public entry that returns the zip path instead of throwing; a null list or fewer
			// than QueryResultMaxSize items gives null.
			if (list == null || list.Count < Constants.QueryResultMaxSize)
			{
				return null;
			}

			return CustomSerializeObjectInternal<T>(list, CustomList<T>);
		}

		/// <summary>
		/// reload custom list from file
		/// </summary>
		/// <param name="zipFile"></param>
		/// <returns></returns>
		public static IList<T> CustomDeserializeList<T>(string zipFile)
			where T : ICustomBinarySerializable
		{
			// The method group resolves to the private overload taking a FileStream and formatter,
			// which always builds a List<T>, so this cast holds.
			return (IList<T>)CustomDeserializeInternal<T>(zipFile, CustomDeserializeList<T>);
		}

		/// <summary>
		/// check the object
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		private static string CustomSerializeObject<T>(T obj)
			where T : IBinaryObjectCount, ICustomBinarySerializable
		{
			if (obj == null || obj.Count < Constants.QueryResultMaxSize)
			{
				return null;
			}

			return CustomSerializeObjectInternal<T>(obj, CustomObject<T>);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="o"></param>
		/// <param name="action"></param>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		private static string CustomSerializeObjectInternal<T>(object o, Action<object, CustomBinaryFormatter, FileStream> action)
			where T : ICustomBinarySerializable
		{
			var guid = String.Format("Data_{0}", Guid.NewGuid());
			var tmpFile = Path.Combine(Constants.QueryResultFolderPath, guid);
			var indexTmpFile = Path.ChangeExtension(tmpFile, ".Index");
			var zipFile = Path.ChangeExtension(tmpFile, ".zip");

			// T must carry BinaryClassAttribute directly, since inherited attributes are not
			// searched; the check runs before any file is opened, so a rejected type leaves
			// nothing on disk.
			if (typeof(T).GetCustomAttributes(typeof(BinaryClassAttribute), false).Length == 0)
			{
				throw new Exception("Type:" + typeof(T).Name + " is not ICustomBinarySerializable");
			}

			Log.LogDebug("Begin create {0} temp file: {1}", typeof(T).Name, tmpFile);
			// The index stream is opened first because the formatter is built on it; the data
			// stream is handed separately to the write action.
			using (var indexFile = File.Open(indexTmpFile, FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				CustomBinaryFormatter indexBf = null;
				try
				{
					indexBf = new CustomBinaryFormatter(indexFile);
					// T is registered under id 0; CustomDeserializeInternal registers it under the
					// same id before reading.
					indexBf.Register<T>(0);

					using (var dataFile = File.Open(tmpFile, FileMode.Create, FileAccess.Write, FileShare.Read))
					{
						action(o, indexBf, dataFile);
					}
				}
				finally
				{
					// Close runs while the index stream is still open, before the outer using
					// disposes it, and also when the write action throws.
					if (indexBf != null)
					{
						indexBf.Close();
					}
				}
			}

			Log.LogDebug("End create {0} temp file: {1}", typeof(T).Name, tmpFile);
			Log.LogDebug("Begin create {0} zip file: {1}", typeof(T).Name, zipFile);

			try
			{
				IList<ZipEntry> zipEntries = new List<ZipEntry>();
				zipEntries.Add(new ZipEntry(tmpFile, "Data"));
				// The index file goes into the zip as Index beside Data; both names must match
				// what CustomDeserializeInternal looks for.
				zipEntries.Add(new ZipEntry(indexTmpFile, "Index"));
				var zipService = new ZipService();
				zipService.ArchiveFiles(zipEntries, zipFile);

				Log.LogDebug("Create {0} zip file: {1} success", typeof(T).Name, zipFile);
			}
			catch (Exception ex)
			{
				Log.LogError(ex, "Archive file exception");
				return null;
			}
			finally
			{
				// Both temp files are removed on success and on archive failure; only the zip
				// survives.
				Disk.SafeDelete(tmpFile);
				Disk.SafeDelete(indexTmpFile);
			}

			return zipFile;
		}

		/// <summary>
		/// reload custom object from file
		/// </summary>
		/// <param name="zipFile"></param>
		/// <returns></returns>
		public static T CustomDeserializeObject<T>(string zipFile)
			where T : ICustomBinarySerializable
		{
			// The private overload reads a single item from the start of the data stream and
			// returns it already cast to T.
			return (T)CustomDeserializeInternal<T>(zipFile, CustomDeserializeObject<T>);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="zipFile"></param>
		/// <param name="deserialize"></param>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		private static object CustomDeserializeInternal<T>(string zipFile, Func<FileStream, CustomBinaryFormatter, object> deserialize)
			where T : ICustomBinarySerializable
		{
			string tempDir = null;
			// Unlike Deserialize, a missing zip raises a plain Exception; as there, it is thrown
			// before the try, so nothing is deleted.
			if (!File.Exists(zipFile))
			{
				Log.LogDebug("Deserialize zip file not exists: {0}", zipFile);
				throw new Exception("File '" + zipFile + "' do not exists");
			}

			try
			{
				tempDir = Path.Combine(Path.GetDirectoryName(zipFile), Guid.NewGuid().ToString());

				var dataFile = Path.Combine(tempDir, "Data");
				var indexFile = Path.Combine(tempDir, "Index");

				Log.LogDebug("Begin extract zip file: {0}", zipFile);
				try
				{
					var zipService = new ZipService();
					zipService.ExtractToDirectory(zipFile, tempDir);
					Log.LogDebug("Extract zip file: {0} to directory: {1} success", zipFile, tempDir);
				}
				catch (Exception ex)
				{
					Log.LogError(ex, "Extract file exception");
					throw;
				}

				if (!File.Exists(dataFile))
				{
					Log.LogDebug("Data file not exists in zip file: {0}, file:{1}", zipFile, dataFile);
					throw new Exception("File '" + dataFile + "' do not exists");
				}

				// Both entries are required: the data stream holds the serialized items and the
				// index stream is what the formatter is built on.
				if (!File.Exists(indexFile))
				{
					Log.LogDebug("Index file not exists in zip file: {0}, file:{1}", zipFile, indexFile);
					throw new Exception("File '" + indexFile + "' do not exists");
				}

				// This check comes after extraction, so a rejected type still has its folder and
				// zip deleted by the finally.
				if (typeof(T).GetCustomAttributes(typeof(BinaryClassAttribute), false).Length == 0)
				{
					throw new Exception("Type:" + typeof(T).Name + " is not ICustomBinarySerializable");
				}

				Log.LogDebug("Begin deserialize {0} data file: {1}", dataFile, typeof(T).Name);

				using (var fileIndex = File.Open(indexFile, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					var indexBf = new CustomBinaryFormatter(fileIndex);
					indexBf.Register<T>(0);

					try
					{
						using (var file = File.Open(dataFile, FileMode.Open, FileAccess.Read, FileShare.Read))
						{
							var result = deserialize(file, indexBf);
							Log.LogDebug("Deserialize data file: {0}, type of {1} success", dataFile, typeof(T).Name);
							return result;
						}
					}
					finally
					{
						// The formatter is closed before its index stream is disposed, mirroring
						// the write path.
						indexBf.Close();
					}
				}
			}
			finally
			{
				Disk.SafeDeleteDirectory(tempDir);
				Disk.SafeDelete(zipFile);
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="o"></param>
		/// <param name="indexBf"></param>
		/// <param name="file"></param>
		/// <typeparam name="T"></typeparam>
		private static void CustomObject<T>(object o, CustomBinaryFormatter indexBf, FileStream file)
			where T : ICustomBinarySerializable
		{
			indexBf.Serialize(file, (T)o);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="o"></param>
		/// <param name="indexBf"></param>
		/// <param name="file"></param>
		/// <typeparam name="T"></typeparam>
		private static void CustomList<T>(object o, CustomBinaryFormatter indexBf, FileStream file)
			where T : ICustomBinarySerializable
		{
			var l = (IList<T>)o;
			// Items are written in list order, one Serialize call each, which is the order
			// CustomDeserializeList reads them back.
			foreach (var item in l)
			{
				indexBf.Serialize(file, item);
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="file"></param>
		/// <param name="binaryFormatter"></param>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		private static object CustomDeserializeObject<T>(FileStream file, CustomBinaryFormatter binaryFormatter)
			where T : ICustomBinarySerializable
		{
			return (T)binaryFormatter.Deserialize(file);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="file"></param>
		/// <param name="binaryFormatter"></param>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		private static object CustomDeserializeList<T>(FileStream file, CustomBinaryFormatter binaryFormatter)
			where T : ICustomBinarySerializable
		{
			IList<T> list = new List<T>();

			// Reads until the data stream is exhausted, so the item count comes from the file
			// itself rather than from a stored length.
			while (file.Position < file.Length)
			{
				// MoveTo receives the number of items read so far: 0 before the first item, 1
				// before the second, and so on.
				binaryFormatter.MoveTo(file, list.Count);
				list.Add((T)binaryFormatter.Deserialize(file));
			}

			return list;
		}
	}
}
