// Stand-in for the iTunes COM library iTunesLib and for the player behind it. The library (one source,
// its library playlist of every track and the other playlists) comes from library.xml, the player's
// state (current playlist and track, playing or stopped, volume, mute) from itunes-state.xml, both in
// ITUNES_DATA or the folder of this assembly; every call that changes the state writes it back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace iTunesLib {
	public enum ITPlayerState { ITPlayerStateStopped, ITPlayerStatePlaying }

	public enum ITSourceKind { ITSourceKindLibrary }

	public enum ITPlaylistSearchField { ITPlaylistSearchFieldAll, ITPlaylistSearchFieldArtists, ITPlaylistSearchFieldAlbums, ITPlaylistSearchFieldSongNames }

	public class iTunesApp {
		private readonly string folder;
		internal readonly IITSource source = new IITSource();
		private IITPlaylist playlist;
		private IITTrack track;
		private bool playing, mute;
		private int volume = 50;

		public iTunesApp() {
			folder = Environment.GetEnvironmentVariable("ITUNES_DATA");
			if (string.IsNullOrEmpty(folder))
				folder = Path.GetDirectoryName(typeof(iTunesApp).Assembly.Location);
			XElement library = XElement.Load(Path.Combine(folder, "library.xml"));
			Dictionary<string, XElement> tracks = library.Elements("track").ToDictionary(t => (string) t.Attribute("id"));
			int id = 1;
			source.Playlists.Add(new IITPlaylist(this, id++, "Library", tracks.Values));
			foreach (XElement list in library.Elements("playlist"))
				source.Playlists.Add(new IITPlaylist(this, id++, (string) list.Attribute("name"),
					list.Value.Split((char[]) null, StringSplitOptions.RemoveEmptyEntries).Select(t => tracks[t])));
			string state = Path.Combine(folder, "itunes-state.xml");
			if (File.Exists(state)) {
				XElement s = XElement.Load(state);
				playlist = source.Playlists.FirstOrDefault(p => p.playlistID == (int) s.Attribute("playlist"));
				if (playlist != null)
					track = playlist.Tracks.items.FirstOrDefault(t => t.trackID == (int) s.Attribute("track"));
				playing = (bool) s.Attribute("playing");
				volume = (int) s.Attribute("volume");
				mute = (bool) s.Attribute("mute");
			}
		}

		private void Save() {
			new XElement("player", new XAttribute("playlist", playlist == null ? 0 : playlist.playlistID),
				new XAttribute("track", track == null ? 0 : track.trackID), new XAttribute("playing", playing),
				new XAttribute("volume", volume), new XAttribute("mute", mute)).Save(Path.Combine(folder, "itunes-state.xml"));
		}

		public ITPlayerState PlayerState { get { return playing ? ITPlayerState.ITPlayerStatePlaying : ITPlayerState.ITPlayerStateStopped; } }
		public IITTrack CurrentTrack { get { return track; } }
		public IITPlaylist CurrentPlaylist { get { return playlist; } }
		public IITPlaylist LibraryPlaylist { get { return source.Playlists[0]; } }
		public IITSourceCollection Sources { get { return new IITSourceCollection { source }; } }

		public int SoundVolume {
			get { return volume; }
			set { volume = Math.Max(0, Math.Min(100, value)); Save(); }
		}

		public bool Mute {
			get { return mute; }
			set { mute = value; Save(); }
		}

		internal void Select(IITTrack next) {
			if (next == null)
				return;
			playlist = next.playlist;
			track = next;
			playing = true;
			Save();
		}

		/// <summary>Plays the current track, or the library's first one when none is chosen.</summary>
		public void Play() {
			if (track == null)
				Select(LibraryPlaylist.Tracks.get_ItemByPlayOrder(1));
			else {
				playing = true;
				Save();
			}
		}

		public void Pause() {
			playing = false;
			Save();
		}

		public void NextTrack() {
			if (track != null)
				Select(playlist.Tracks.get_ItemByPlayOrder(track.PlayOrderIndex + 1));
		}

		public void PreviousTrack() {
			if (track != null)
				Select(playlist.Tracks.get_ItemByPlayOrder(track.PlayOrderIndex - 1));
		}

		/// <summary>A playlist for (source, playlist, 0, 0), else that playlist's track; throws when none matches.</summary>
		public IITObject GetITObjectByID(int sourceID, int playlistID, int trackID, int databaseID) {
			IITPlaylist list = source.Playlists.FirstOrDefault(p => p.sourceID == sourceID && p.playlistID == playlistID);
			IITObject found = trackID == 0 && databaseID == 0 ? list
				: list == null ? null : list.Tracks.items.FirstOrDefault(t => t.trackID == trackID && t.TrackDatabaseID == databaseID);
			if (found == null)
				throw new ArgumentException("No object has the given IDs.");
			return found;
		}
	}

	public class IITObject {
		public int sourceID { get; internal set; }
		public int playlistID { get; internal set; }
		public int trackID { get; internal set; }
		public int TrackDatabaseID { get; internal set; }
		public string Name { get; internal set; }
	}

	public class IITTrack : IITObject {
		internal IITPlaylist playlist;
		public string Artist { get; internal set; }
		public string Album { get; internal set; }
		public int PlayOrderIndex { get; internal set; }

		public void Play() {
			playlist.app.Select(this);
		}
	}

	public class IITPlaylist : IITObject {
		internal readonly iTunesApp app;
		public IITTrackCollection Tracks { get; private set; }

		internal IITPlaylist(iTunesApp app, int id, string name, IEnumerable<XElement> tracks) {
			this.app = app;
			sourceID = 1;
			playlistID = id;
			Name = name;
			Tracks = new IITTrackCollection(tracks.Select((t, i) => new IITTrack {
				playlist = this, sourceID = 1, playlistID = id, trackID = (int) t.Attribute("id"), TrackDatabaseID = (int) t.Attribute("id"),
				Name = (string) t.Attribute("name"), Artist = (string) t.Attribute("artist"), Album = (string) t.Attribute("album"), PlayOrderIndex = i + 1
			}));
		}

		public void PlayFirstTrack() {
			app.Select(Tracks.get_ItemByPlayOrder(1));
		}

		/// <summary>The tracks whose chosen field holds the text (any case); null when none does.</summary>
		public IITTrackCollection Search(string searchText, ITPlaylistSearchField searchFields) {
			string text = (searchText ?? "").ToLowerInvariant();
			Func<string, bool> has = s => s != null && s.ToLowerInvariant().Contains(text);
			IITTrackCollection found = new IITTrackCollection(Tracks.items.Where(t =>
				searchFields == ITPlaylistSearchField.ITPlaylistSearchFieldSongNames ? has(t.Name)
				: searchFields == ITPlaylistSearchField.ITPlaylistSearchFieldArtists ? has(t.Artist)
				: searchFields == ITPlaylistSearchField.ITPlaylistSearchFieldAlbums ? has(t.Album)
				: has(t.Name) || has(t.Artist) || has(t.Album)));
			return found.Count == 0 ? null : found;
		}
	}

	public class IITTrackCollection {
		internal readonly List<IITTrack> items;

		internal IITTrackCollection(IEnumerable<IITTrack> tracks) {
			items = tracks.ToList();
		}

		public int Count { get { return items.Count; } }

		/// <summary>1-based.</summary>
		public IITTrack this[int index] { get { return items[index - 1]; } }

		/// <summary>The track at the play order position, or null past either end.</summary>
		public IITTrack get_ItemByPlayOrder(int index) {
			return items.FirstOrDefault(t => t.PlayOrderIndex == index);
		}
	}

	public class IITSource {
		public ITSourceKind Kind { get { return ITSourceKind.ITSourceKindLibrary; } }
		public IITPlaylistCollection Playlists { get; } = new IITPlaylistCollection();
	}

	public class IITSourceCollection : List<IITSource> {
	}

	public class IITPlaylistCollection : List<IITPlaylist> {
	}
}
