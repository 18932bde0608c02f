/*
 * Keeps cached web responses in memory, keyed by URL string, and mirrors them on disk as one body
 * file per entry plus a tab-separated index file. Add, Remove and Get load the index on first use.
 * Add writes the body to a new randomly named file and rewrites the whole index. Get reads a body
 * from disk only when it is not already in memory, and drops the entry if that read fails.
 */
using System;
using System.Collections;
using System.IO;

namespace GalriVio {
	public class Cache {
		public const String cacheIndex = "!INDEX.txt";
		public const String cacheDir = "cache";
		public const String cacheExt = ".txt";
		public const char cacheDelimiter = '\t';

		private static Hashtable cache = new Hashtable();
		private static Random random = new Random();
		/// <summary>
		/// Set only when LoadIndex reads the whole index without error, so a failed load is retried
		/// on the next call.
		/// </summary>
		private static bool indexLoaded = false;

		public Cache() {
		}

		public static void LoadIndex() {
			StreamReader reader = null;
			String[] parts;
			CachedResponse response;

			try{
				reader = File.OpenText(Session.AppPath+cacheDir+Path.DirectorySeparatorChar+cacheIndex);
				while(reader.Peek() >= 0) {
					String line = reader.ReadLine();
					// Each line needs five tab-separated fields with a numeric status. A bad line
					// stops loading: entries read so far stay, but the index is not marked as
					// loaded.
					parts = line.Split(cacheDelimiter);
					response = new CachedResponse();

					response.File = parts[0];
					response.ContentType = parts[1];
					response.Url = parts[2];
					response.StatusCode = Convert.ToInt32(parts[3]);
					response.StatusDescription= parts[4];

					// Removing first lets a URL that appears again later in the index replace the
					// earlier entry instead of throwing on a duplicate key.
					cache.Remove(response.Url);
					cache.Add(response.Url,response);			
				}
				reader.Close();
				indexLoaded = true;
			} catch {
				if(reader != null) {
					reader.Close();
				}
			}
		}

		public static void SaveIndex() {
			StreamWriter writer = null;

			try {
				String indexPath = Session.AppPath+cacheDir+Path.DirectorySeparatorChar+cacheIndex;
                // The index is rebuilt from scratch on each save, so it lists exactly the entries
                // now in the table.
                File.Delete(indexPath);
				writer = File.CreateText(indexPath);
				foreach(CachedResponse response in cache.Values) {
					writer.WriteLine(
						"{0}\t{1}\t{2}\t{3}\t{4}",
						response.File,
						response.ContentType,
						response.Url,
						response.StatusCode,
						response.StatusDescription);
				}
				writer.Close();
			} catch {
				if(writer != null) {
					writer.Close();
				}
			}
		}
		public static void Add(Uri url, CachedResponse response) {
			String cacheFile;
			String filename;
			
			if(!indexLoaded) {
				LoadIndex();
			}
			// Also deletes any old body file for this URL, so the Add below cannot hit a duplicate
			// key.
			Remove(url);

			do {
				// The name is a random value in hex, for example 255 gives "FF.txt". The loop
				// retries until the name is unused.
				filename = random.Next(int.MaxValue).ToString("X") + Cache.cacheExt;
				cacheFile = Session.AppPath + Cache.cacheDir + Path.DirectorySeparatorChar + filename;
			} while(File.Exists(cacheFile));
		
			if(!Directory.Exists(Session.AppPath + Cache.cacheDir)) {
				Directory.CreateDirectory(Session.AppPath + Cache.cacheDir);
			}
			File.Delete(cacheFile);
			FileStream fileStream = new FileStream(cacheFile, FileMode.Create);
			BinaryWriter binaryWriter = new BinaryWriter(fileStream);
			binaryWriter.Write(response.Body);
			binaryWriter.Close();
			fileStream.Close();

			response.File = filename;
			response.Url = url.ToString();
			// Body stays on the entry, so a Get right after this is served from memory.
			cache.Add(url.ToString(),response);
			SaveIndex();
		}
		public static void Remove(Uri url) {
			if(!indexLoaded) {
				LoadIndex();
			}

			CachedResponse response = (CachedResponse)cache[url.ToString()];
			if(response != null) {
				if(response.File != null) {
					try {
						File.Delete(Session.AppPath + Cache.cacheDir + Path.DirectorySeparatorChar + response.File);
					} catch {}
				}
			}
			cache.Remove(url.ToString());
		}
		public static CachedResponse Get(Uri url) {
			if(!indexLoaded) {
				LoadIndex();
			}

			CachedResponse response = (CachedResponse)cache[url.ToString()];
			if(response != null) {
				// If body was preloaded, the response will be returned immediately.
				// If body needs to be loaded from disk to memory, then do it now.
				if(response.Body == null) {
					// If filename is missing from cache index, the entry is considered corrupted.
					if(response.File == null) {
						Remove(url);
						response = null;
					} else {
						try {
							FileStream fileStream = new FileStream(Session.AppPath + Cache.cacheDir + Path.DirectorySeparatorChar + response.File, FileMode.Open, FileAccess.Read);
							BinaryReader binaryReader = new BinaryReader(fileStream);
							response.Body = binaryReader.ReadBytes((int)fileStream.Length);
							binaryReader.Close();
							fileStream.Close();
						} catch {
							Remove(url);
							response = null;
						}
					}
				}
			}
			return response;
		}

		public static void Clear() {
			// Removes every file in the directory, the index included, but leaves indexLoaded
			// unchanged.
			cache.Clear();
			try {
				DirectoryInfo cacheDirInfo = new DirectoryInfo(Session.AppPath+Cache.cacheDir);
				FileInfo[] fileInfoArray = cacheDirInfo.GetFiles();
				foreach(FileInfo fileInfo in fileInfoArray) {
					try {
						File.Delete(fileInfo.FullName);
					} catch {}
				}
			} catch {}
		}
	}
}
