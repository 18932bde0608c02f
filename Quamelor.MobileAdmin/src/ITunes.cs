/*
 * Serves a mobile remote-control page for a local iTunes instance through its COM interface.
 * DisplayServiceHomePage renders player state, the current and next track, a search form and
 * command buttons that post to DoCommand, FindTrack and PlaylistList, and the lists those build
 * link on to PlayTrack and Playlist. Commands and selections finish through RefreshHomePage, which
 * answers with a popup followed by a freshly rendered home page. Every handler shares one lazily
 * created iTunesApp, and tracks travel through URLs as the colon-joined ID string built by
 * EncodeIDs and parsed by RetrieveObject.
 */
using System;
using Quamelor.MobileAdmin;
using iTunesLib;

namespace Quamelor.MobileAdmin
{
    public class ITunes : BasePage
    {
        /// <summary>
        /// Filled on first use by the app getter, so no iTunes instance is created until a page
        /// touches it; every later call on this page object reuses the same one.
        /// </summary>
        private iTunesApp _app = null;
        private iTunesApp app
        {
            get
            {
                if (this._app == null)
                {
                    this._app = new iTunesApp();
                }

                return this._app;
            }
        }


        protected override MobileAdminDocument DisplayServiceHomePage()
        {
            string extra = "";
            // A state other than playing or stopped leaves the title without a suffix; stopped is
            // labelled as paused, matching the Play/Pause toggle near the end of the form.
            if ( app.PlayerState == ITPlayerState.ITPlayerStatePlaying )
                extra = " (Playing)";
            else if ( app.PlayerState == ITPlayerState.ITPlayerStateStopped )
                extra = " (Paused)";

            XmlForm form = new XmlForm("iTunes" + extra);
            
            // CurrentPlaylist and CurrentTrack are read only in this branch; without a current
            // track the form shows placeholder values and names the library as the playlist.
            if ( app.CurrentTrack != null )
            {
                form.AddLabel("Playlist:", app.CurrentPlaylist.Name);
                form.AddLabel("Volume:", app.SoundVolume.ToString() + (app.Mute ? " (Muted)" : ""));
                form.AddLabel("----Current Track----");
                form.AddLabel("Name:", app.CurrentTrack.Name);
                form.AddLabel("Artist:", app.CurrentTrack.Artist);
                form.AddLabel("Album:", app.CurrentTrack.Album);

                form.AddLabel("----Next Track----");
                IITTrack track = app.CurrentPlaylist.Tracks.get_ItemByPlayOrder(app.CurrentTrack.PlayOrderIndex + 1);

                if ( track != null )
                {
                    form.AddLabel("Name:", track.Name);
                    form.AddLabel("Artist:", track.Artist);
                }
                else
                {
                    form.AddLabel("<none>");
                }
            }
            else
            {
                form.AddLabel("Playlist:", "Library");
                form.AddLabel("Volume:", app.SoundVolume.ToString() + (app.Mute ? " (Muted)" : ""));
                form.AddLabel("Track name:", "<none selected>");
                form.AddLabel("Artist:", "<none selected>");
            }

            form.AddLabel("----Find Track----");
            form.AddTextfield("Search For:", "", true);
            // The second array holds the posted values, parallel to the labels; index 3 preselects
            // "All Fields", and FindTrack switches on these value strings.
            form.AddSelect("Search in:", new object[] { "Track Name","Artist","Album","All Fields" },new object[]{"name","artist","album","all"}, 3);
            form.AddCheckbox("Search current playlist only:", false);

            // Both labels post the same "mute" command, which DoCommand treats as a toggle, so
            // only the label follows the current state.
            if ( app.Mute )
                form.AddPost("Un-Mute", CreateUrl(this.DoCommand), "command=mute");
            else
                form.AddPost("Mute", CreateUrl(this.DoCommand), "command=mute");

            form.AddPost("Volume +", CreateUrl(this.DoCommand), "command=volup");
            form.AddPost("Volume -", CreateUrl(this.DoCommand), "command=voldown");
            form.AddLink("Change Playlist", CreateUrl(this.PlaylistList));
            form.AddSubmit("Find", CreateUrl(this.FindTrack), "Searching...");

            form.AddPost("Next", CreateUrl(this.DoCommand), "command=next");
            form.AddPost("Prev", CreateUrl(this.DoCommand), "command=prev");

            if ( app.PlayerState == ITPlayerState.ITPlayerStateStopped )
                form.AddPost("Play", CreateUrl(this.DoCommand), "command=play");
            else
                form.AddPost("Pause", CreateUrl(this.DoCommand), "command=pause");
            
            form.AddBack("Back", this.ServerHomePage);
            
            return form;
        }

        private MobileAdminDocument PlaylistList()
        {
            XmlList list = new XmlList("Playlists",false,this.Request);
            
            IITSourceCollection sources = app.Sources;

            foreach ( IITSource source in sources )
            {
                if ( source.Kind == ITSourceKind.ITSourceKindLibrary )
                {
                    foreach ( IITPlaylist playlist in source.Playlists )
                    {
                        // The playlist's source and playlist IDs go into the query string as sid
                        // and pid, which Playlist parses back to find the object.
                        list.AddItem(playlist.Name, CreateUrl(this.Playlist,"sid",playlist.sourceID.ToString(),"pid",playlist.playlistID.ToString()));
                    }
                }
            }

            list.AddPost("Play", null, "command=select");
            list.AddBack("Back", this.ServiceHomePage);

            return list;
        }

        private MobileAdminDocument Playlist()
        {
            try
            {
                // Track IDs of zero address the playlist itself; any failure here, whether a
                // missing or non-numeric parameter, the lookup, the cast or starting playback, is
                // caught and reported as a popup.
                IITPlaylist playlist = (IITPlaylist)app.GetITObjectByID(int.Parse(this.QueryString["sid"]), int.Parse(this.QueryString["pid"]), 0, 0);
                playlist.PlayFirstTrack();
                return RefreshHomePage("Playing playlist");
            }
            catch
            {
                return RefreshHomePage("Unable to select playlist");
            }
        }

        private MobileAdminDocument FindTrack()
        {
            // Stays on all fields when the posted value is missing or matches none of the cases
            // below.
            ITPlaylistSearchField searchField = ITPlaylistSearchField.ITPlaylistSearchFieldAll;
            switch (this.Form["Search in:"])
            {
                case "name" :
                    searchField = ITPlaylistSearchField.ITPlaylistSearchFieldSongNames;
                    break;
                case "artist" :
                    searchField = ITPlaylistSearchField.ITPlaylistSearchFieldArtists;
                    break;
                case "album" :
                    searchField = ITPlaylistSearchField.ITPlaylistSearchFieldAlbums;
                    break;
                case "all" :
                    searchField = ITPlaylistSearchField.ITPlaylistSearchFieldAll;
                    break;

            }


            IITTrackCollection tracks = null;
            // Searches the current playlist only when one exists and the checkbox posted "true" in
            // any letter case; otherwise the whole library is searched.
            if (app.CurrentPlaylist != null && this.Form["Search current playlist only:"].ToLower() == "true")
            {
                tracks = app.CurrentPlaylist.Search(this.Form["Search For:"], searchField);
            }
            else
            {
                tracks = app.LibraryPlaylist.Search(this.Form["Search For:"], searchField);
            }
            
            if ( tracks != null && tracks.Count > 0)
            {
                XmlList list = new XmlList("Results",false,this.Request,41);

                // The track collection is indexed from 1, and the loop stops at 40 results, e.g.
                // 55 hits list items 1 through 40.
                for ( int i = 1; i <= 40 && i <= tracks.Count; i++ )
                {
                    // Each row shows "Name [Artist]" and links to PlayTrack with the track's four
                    // IDs encoded in the URL.
                    list.AddItem(string.Format("{0} [{1}]",tracks[i].Name,tracks[i].Artist), CreateUrl(this.PlayTrack,"track",EncodeIDs(tracks[i])));
                }

                list.AddPost("Play", null, "command=play");
                list.AddBack("Back", this.ServiceHomePage);

                return list;
            }
            else
            {
                return new XmlPopup("No tracks found", this.ServiceHomePage);
            }
        }

        private string EncodeIDs(IITObject obj)
        {
            // Joins source, playlist, track and database IDs in the order RetrieveObject parses
            // them, e.g. "1:2:3:4".
            return obj.sourceID.ToString() + ":" + obj.playlistID + ":" + obj.trackID + ":" + obj.TrackDatabaseID;
        }

        private IITObject RetrieveObject(string encodedID)
        {
            string[] ids;
            IITObject obj;


            // Any failure, such as fewer than four parts, a non-numeric part or a failed lookup,
            // is turned into a null return rather than an exception.
            try
            {
                ids = encodedID.Split(':');

                obj = app.GetITObjectByID(int.Parse(ids[0]),int.Parse(ids[1]),int.Parse(ids[2]),int.Parse(ids[3]));
            }
            catch
            {
                obj = null;
            }
            
            
            return obj;

        }

        private MobileAdminDocument PlayTrack()
        {
            // A null from RetrieveObject passes through the cast and leads to the error popup.
            IITTrack track = (IITTrack)RetrieveObject(this.QueryString["track"]);

            if ( track != null )
            {
                track.Play();
                return RefreshHomePage("Playing track");
            }
            else
                return RefreshHomePage("Unable to open track");
        }

        private MobileAdminDocument DoCommand()
        {
            // A missing or unknown command falls out of the switch to the "Invalid command" popup.
            switch (this.Form["command"])
            {
                case "next" :
                    app.NextTrack();
                    return RefreshHomePage("Next track");
                case "prev" :
                    app.PreviousTrack();
                    return RefreshHomePage("Previous track");
                case "play" :
                    app.Play();
                    return RefreshHomePage("Playing");
                case "pause" :
                    app.Pause();
                    return RefreshHomePage("Pausing");
                case "volup" :
                    int vol = app.SoundVolume;
                    // Steps of 10 are clamped to the 0 to 100 range, e.g. 95 becomes 100 here and
                    // 5 becomes 0 in the voldown case.
                    app.SoundVolume = Math.Min(vol + 10, 100);
                    return RefreshHomePage("Volume Up");
                case "voldown" :
                    int vol2 = app.SoundVolume;
                    app.SoundVolume = Math.Max(vol2 - 10, 0);      
                    return RefreshHomePage("Volume Down");
                case "mute" :
                    app.Mute = ! app.Mute;
                    // Mute is read again after toggling so the message reports the new state.
                    return RefreshHomePage(app.Mute ? "Muted" : "Un-Muted");

            }

            return RefreshHomePage("Invalid command");
        }

        private MobileAdminDocument RefreshHomePage(string popupMessage)
        {
            // The popup part comes first, then the home page is rendered after the command has
            // run, so it shows the updated player state.
            MultipartDocument multipart = new MultipartDocument();
            multipart.AddDocument(new XmlPopup(popupMessage, this.ServiceHomePage), "text/xml", null);
            multipart.AddDocument(DisplayServiceHomePage(), "text/xml", ServiceHomePage);
            return multipart;
            
        }
    }
}
