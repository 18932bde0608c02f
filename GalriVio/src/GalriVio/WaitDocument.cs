/*
 * Blocks inside its constructor, pumping messages every 100 ms, until a timer fires after "time"
 * seconds or the loading form is cancelled. It then navigates to cancelurl or nexturl. Both URLs
 * default to prevUrl and are resolved against url.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Xml;

namespace GalriVio
{
	public class  WaitDocument : Document
	{
		const int defaultDelay = 60;
        
		int timeDelay;
		string nextUrl;
		string cancelUrl;
		
		System.Windows.Forms.Timer timer;
		bool timeUp = false;
		
		public WaitDocument( XmlNode node, Uri prevUrl, Uri url ) : base( prevUrl, url ) 
		{
			try
			{
				// A non-numeric time falls back to 60 seconds.
				timeDelay = Int32.Parse( XmlUtil.Attribute(node, "time", defaultDelay.ToString()));
			}
			catch
			{
				timeDelay = defaultDelay;
			}

			nextUrl =  XmlUtil.Attribute( node, "nexturl", "");
			cancelUrl = XmlUtil.Attribute( node, "cancelurl", "");
			if( cancelUrl == "" )
			{
				cancelUrl = prevUrl.ToString();
			}
			
			if( nextUrl == "" )
			{
				nextUrl = prevUrl.ToString();
			}
			
			String title = XmlUtil.Attribute( node, "label", "" );
			
			DocumentFactory.loadingForm.Start( title, true ); 
            
			timer = new System.Windows.Forms.Timer();
			// The delay is given in seconds, so 60 becomes 60000 ms.
			timer.Interval = timeDelay * 1000;
			timer.Tick += new EventHandler(timer_Tick);
			timer.Enabled = true;

			while( !DocumentFactory.loadingForm.cancelled && !timeUp )
			{
				Thread.Sleep(100);
				Application.DoEvents();
			}
			timer.Stop();
			timer.Dispose();

			if( DocumentFactory.loadingForm.cancelled )
			{
				DocumentFactory.Get(
					HttpUtility.GetUri( url, cancelUrl ),
					HttpUtility.GetUri( url, cancelUrl ),
					title,
					true,
					this
				);
				return;
			}

			// The normal path passes cancelUrl as the previous URL, so the next document's back
			// target is the cancel destination.
			DocumentFactory.Get(
				HttpUtility.GetUri( url, cancelUrl ),
				HttpUtility.GetUri( url, nextUrl ),
				title,
				true,
				this
			);

		}

		void timer_Tick(object sender, EventArgs e)
		{
			timeUp = true;
		}
	}
}
