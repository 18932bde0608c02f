using System;
using System.IO;
using Quamelor.MobileAdmin;
using Xunit;

namespace Pages.Tests
{
	public class ITunesTests : PageTest
	{
		public ITunesTests()
		{
			Ship("library.xml");
		}

		string Page(string query, params string[] form)
		{
			return Send<ITunes>("server=localhost&" + query, form);
		}

		string Command(string command)
		{
			return Page("method=DoCommand", "command", command);
		}

		string Find(string text, string field, string currentOnly)
		{
			return Page("method=FindTrack", "Search For:", text, "Search in:", field, "Search current playlist only:", currentOnly);
		}

		[Fact]
		public void HomeShowsTheCurrentAndNextTrack()
		{
			Assert.Contains("&lt;none selected&gt;", Page(""));
			Command("play");
			string home = Page("");
			Assert.Contains("iTunes (Playing)", home);
			Assert.Contains("label=\"Name:\" value=\"Blue in Green\"", home);
			Assert.Contains("label=\"Name:\" value=\"So What\"", home);
		}

		[Fact]
		public void TransportCommandsMoveThroughThePlaylistAndSetTheSound()
		{
			Command("play");
			Assert.Contains("<label label=\"Name:\" value=\"So What\" /><label label=\"Artist:\" value=\"Miles Davis\" /><label label=\"Album:\"", Command("next"));
			Assert.Contains("Previous track", Command("prev"));
			Assert.Contains("iTunes (Paused)", Command("pause"));
			Command("voldown");
			Assert.Contains("value=\"40\"", Page(""));
			Command("volup");
			Assert.Contains("value=\"50 (Muted)\"", Command("mute"));
			Assert.Contains("iTunes (Playing)", Command("play"));
		}

		[Fact]
		public void ListsPlaylistsAndPlaysOne()
		{
			Assert.Contains("label=\"Standards\" url=\"?server=localhost&amp;method=Playlist&amp;sid=1&amp;pid=3\"", Page("method=PlaylistList"));
			Assert.Contains("value=\"Take Five\"", Page("method=Playlist&sid=1&pid=3"));
			Assert.Contains("label=\"Playlist:\" value=\"Standards\"", Page(""));
			Assert.Contains("Unable to select playlist", Page("method=Playlist&sid=1&pid=9"));
		}

		[Fact]
		public void FindsTracksInTheLibraryOrTheCurrentPlaylist()
		{
			string found = Find("COLTRANE", "artist", "false");
			Assert.Contains("Naima [John Coltrane]", found);
			Assert.Contains("Giant Steps [John Coltrane]", found);
			Page("method=Playlist&sid=1&pid=2");
			found = Find("coltrane", "all", "true");
			Assert.Contains("label=\"Naima [John Coltrane]\" url=\"?server=localhost&amp;method=PlayTrack&amp;track=1%3a2%3a3%3a3\"", found);
			Assert.DoesNotContain("Giant Steps", found);
			Assert.Contains("No tracks found", Find("Kind", "name", "false"));
		}

		[Fact]
		public void PlaysAFoundTrack()
		{
			Assert.Contains("value=\"Giant Steps\"", Page("method=PlayTrack&track=1:1:4:4"));
			Assert.Contains("Unable to open track", Page("method=PlayTrack&track=1:1:9:9"));
		}
	}
}
