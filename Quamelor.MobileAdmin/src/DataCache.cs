/*
 * Keeps named text entries for one user and server in an XML file, each a cache element with name
 * and state attributes. Callers append chunks with WriteCacheData while an entry is writing, then
 * mark it done with FinalizeCache; writing to a done entry replaces its text and reopens it. Every
 * change is saved straight to disk, and a FileSystemWatcher reloads the document when the file is
 * written. The watcher callback and the mutating methods lock on the instance, so a reload cannot
 * interleave with an edit.
 */
using System;
using System.IO;
using System.Xml;

namespace Quamelor.MobileAdmin {
	public class DataCache {
		/// <summary>
		/// State codes are stored as the state attribute's text; a name with no node reads as
		/// empty.
		/// </summary>
		public const int CACHE_STATE_EMPTY = 0;
		public const int CACHE_STATE_WRITING = 1;
		public const int CACHE_STATE_DONE = 2;
		
		private string cacheName;
		private string cacheDir;
		private XmlDocument doc;
		private FileSystemWatcher watcher = new FileSystemWatcher();
		public DataCache(string user, string server) {
			string fileName;
			
			DirectoryInfo appBase = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			// The cache folder sits in the parent of the application base directory, not in the
			// base itself.
			appBase = appBase.Parent;
			
			doc = new XmlDocument();
			
			fileName = user.Replace("\\", "-").ToLower() + "@" + server.ToLower() + ".cache";

			cacheDir = Path.Combine(appBase.FullName, "cache");
			if (!Directory.Exists(cacheDir)) {
				Directory.CreateDirectory(cacheDir);
			}
			cacheName = Path.Combine(cacheDir, fileName);
			if (File.Exists(cacheName)) {
				LoadDoc();
			} else {
				// A new file starts as an empty usercache root and is written at once, so the file
				// exists before the watcher starts.
				doc.LoadXml("<usercache></usercache>");
				SaveDoc();
			}
			
			watcher.Path = cacheDir;
			watcher.Filter = fileName;
			// Only writes to this one file raise Changed, which reloads the document.
			watcher.NotifyFilter = NotifyFilters.LastWrite;
			watcher.Changed+= new FileSystemEventHandler(CacheFileChanged);
			watcher.EnableRaisingEvents = true;
		}
		
		private XmlNode GetCacheNode(string name) {
			lock (this) {
				try {
					// Scans direct cache children in order, and the first with a matching name
					// wins, so later duplicates are never reached.
					foreach (XmlNode node in doc.DocumentElement.SelectNodes("cache")) {
						XmlAttribute nameAttr = node.Attributes["name"];
						if ((nameAttr != null) && (nameAttr.Value == name)) {
							return node;
						}
					}
					return null;
				} catch (Exception) {
					LoadDoc();
					return null;
				}
			}
		}
		
		private void LoadDoc() {
			StreamReader sr = null;
			try {
				sr = new StreamReader(cacheName);
				XmlDocument loaded = new XmlDocument();
				loaded.Load(sr);
				// The new document replaces the old one only after a full parse, so a failed read
				// leaves the previous contents in place.
				doc = loaded;
			} catch (Exception) {
				// When nothing is loaded yet, an unreadable or missing file is replaced by an empty
				// root and written back, discarding its contents; otherwise the loaded document is kept.
				if (doc.DocumentElement == null) {
					doc.LoadXml("<usercache></usercache>");
					SaveDoc();
				}
			} finally {
				try {
					sr.Close();
				} catch (Exception) {
				}
			}
		}
		
		private void SaveDoc() {
			try {
				doc.Save(cacheName);
			} catch (Exception) {
			}
		}
		
		private void CacheFileChanged(object sender, FileSystemEventArgs e) {
			lock (this) {
				LoadDoc();
			}
		}
		
		public int GetCacheState(string name) {
			XmlNode node = GetCacheNode(name);
			if (node == null) {
				return CACHE_STATE_EMPTY;
			}
			return int.Parse(node.Attributes["state"].Value);
		}
		
		public string GetCacheData(string name) {
			XmlNode node = GetCacheNode(name);
			if (node == null) {
				return null;
			}
			return node.InnerText;
		}
		
		public void WriteCacheData(string name, string data) {
			lock (this) {
				XmlNode cNode = GetCacheNode(name);
				if (cNode == null) {
					XmlElement el = doc.CreateElement("cache");
					XmlAttribute nameA = doc.CreateAttribute("name");
					nameA.Value = name;
					XmlAttribute stateA = doc.CreateAttribute("state");
					stateA.Value = CACHE_STATE_WRITING.ToString();
					el.Attributes.Append(nameA);
					el.Attributes.Append(stateA);
					el.InnerText = data;
					doc.DocumentElement.AppendChild(el);
					SaveDoc();
				} else {
					// While writing, chunks are appended: "ab" then "cd" yields "abcd".
					// Whitespace-only text is replaced rather than kept in front.
					if (int.Parse(cNode.Attributes["state"].Value) == CACHE_STATE_WRITING) {
						if ((cNode.InnerText == null) || (cNode.InnerText.Trim().Length == 0)) {
							cNode.InnerText = data;
						} else {
							cNode.InnerText = cNode.InnerText + data;
						}
						SaveDoc();
					} else {
						// A done entry gets its text replaced and goes back to writing, which
						// starts a new cycle.
						cNode.InnerText = data;
						cNode.Attributes["state"].Value = CACHE_STATE_WRITING.ToString();
						SaveDoc();
					}
				}
			}
		}
		
		public void FinalizeCache(string name) {
			lock (this) {
				XmlNode cNode = GetCacheNode(name);
				if(cNode != null) {
					cNode.Attributes["state"].Value = CACHE_STATE_DONE.ToString();
					SaveDoc();
				}
			}
		}
		
		public void ResetCache(string name) {
			lock (this) {
				XmlNode cNode = GetCacheNode(name);
				if(cNode != null) {
					// After removal, GetCacheState reports empty and GetCacheData returns null for
					// this name.
					doc.DocumentElement.RemoveChild(cNode);
					SaveDoc();
				}
			}
		}
	}
}
