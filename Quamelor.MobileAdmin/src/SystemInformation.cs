/*
 * Renders the server's system summary and its hardware-resource sub-pages as XML documents, chosen
 * by the "pagename" query value. DoGet routes each request to one builder; every builder queries
 * WMI through the inherited GetManagementObject and GetManagementObjectSet helpers and writes
 * labels and links into an XmlForm or XmlList. The summary page links to the hardware-resources
 * menu, that menu links to the memory, IRQ, IO and DMA pages, and each of those links back to the
 * menu. The DMA, IRQ, IO and memory pages list only resources that a WMI "associators of" query
 * ties to a Win32_PnPEntity device. The IO page is paged, showing IO_SCREENCOUNT port entries per
 * request.
 */
using System;
using System.Management;

namespace Quamelor.MobileAdmin {
	public class SystemInformation : WMIPage {
		
		/// <summary>
		/// Page size for the IO page; "displaynum" moves forward and back in steps of this value.
		/// </summary>
		public const int IO_SCREENCOUNT = 5;
		
		/// <summary>
		/// Writes exactly one XML response chosen by "pagename": one of five resource sub-pages, or
		/// the system summary for any other value.
		/// </summary>
		public override void DoGet(object oSender, EventArgs oEvent) {
			string strPage = Request.QueryString["pagename"];
			// A missing "pagename" becomes empty, so the Equals calls below cannot fail on null
			// and the request falls through to the summary.
			if (strPage == null) strPage = "";
			try {
				// All four objects are fetched before the branch, even for sub-pages that never
				// read them.
				ManagementObject osObj = GetManagementObject("Win32_OperatingSystem");
				ManagementObject sysObj = GetManagementObject("Win32_ComputerSystem");
				ManagementObject biosObj = GetManagementObject("Win32_BIOS");
				ManagementObject cpuObj = GetManagementObject("Win32_Processor");
				if (strPage.Equals("hardwareresources")) {
					Response.ContentType = "text/xml";
					Response.Write(displayHardwareResources().ToString());
				} else if (strPage.Equals("dma")) {
					Response.ContentType = "text/xml";
					Response.Write(displayDMA().ToString());
				} else if (strPage.Equals("io")) {
					Response.ContentType = "text/xml";
					Response.Write(displayIO().ToString());
				} else if (strPage.Equals("irqs")) {
					Response.ContentType = "text/xml";
					Response.Write(displayIRQs().ToString());
				} else if (strPage.Equals("memory")) {
					Response.ContentType = "text/xml";
					Response.Write(displayMemory().ToString());
				} else {
					// The summary is built only when all four WMI objects exist; otherwise the
					// response is a 400 status with an error popup.
					if (osObj != null && sysObj != null && biosObj != null && cpuObj != null) {
						Response.ContentType = "text/xml";
						XmlForm document = new XmlForm(String.Format(GetLocalString("Title"), ServerName));
						// A ManagementException here stops adding labels, but the links and the
						// partly filled form are still written.
						try {
							document.AddLabel(GetLocalString("OS Name"), getValue(osObj, "Caption"));
							document.AddLabel(GetLocalString("Version"), getValue(osObj, "Version"));
							document.AddLabel(GetLocalString("OS Manufacturer"), getValue(osObj, "Manufacturer"));
							document.AddLabel(GetLocalString("System Manufacturer"), getValue(sysObj, "Manufacturer"));
							document.AddLabel(GetLocalString("System Model"), getValue(sysObj, "Model"));
							document.AddLabel(GetLocalString("System Type"), getValue(sysObj, "SystemType"));
							document.AddLabel(GetLocalString("Processor"), getValue(cpuObj, "Caption"));
							document.AddLabel(GetLocalString("BIOS Version"), getValue(biosObj, "Version"));
							// TotalPhysicalMemory is in bytes, while FreePhysicalMemory and
							// FreeVirtualMemory are in kilobytes, so those two are multiplied by
							// 1024 to reach the same unit; for example 524288 KB free becomes
							// 536870912.
							if (sysObj["TotalPhysicalMemory"] != null) 
								document.AddLabel(GetLocalString("Total Physical Memory"), 	formatKBytes((ulong)sysObj["TotalPhysicalMemory"]));
							if (osObj["FreePhysicalMemory"] != null)
								document.AddLabel(GetLocalString("Free Physical Memory"), 	formatKBytes((ulong)osObj["FreePhysicalMemory"] * 1024));
							if (osObj["FreeVirtualMemory"] != null)
								document.AddLabel(GetLocalString("Free Virtual Memory"), formatKBytes((ulong)osObj["FreeVirtualMemory"] * 1024));
							// Adds one free-space label per logical disk that reports both
							// DeviceID and FreeSpace; FreeSpace is in bytes.
							ManagementObjectCollection diskSet = GetManagementObjectSet("select * from Win32_LogicalDisk");
							foreach (ManagementObject diskObj in diskSet) 
								if (diskObj != null && diskObj["DeviceID"] != null && diskObj["FreeSpace"] != null)
									document.AddLabel(GetLocalString("Free disk space", diskObj["DeviceID"].ToString()), FileBrowser.formatSize((ulong)diskObj["FreeSpace"]));
						} catch(ManagementException) {}
						
						// This link opens the hardware-resources menu built by
						// displayHardwareResources.
						document.AddLink(GetLocalString("Hardware Resources Title", ServerName), ServiceHomePage + "&pagename=hardwareresources");
						document.AddLink(GetLocalString("Back"), ServerHomePage, "cancel");
						Response.Write(document.ToString());
						
					} else {
						Response.StatusCode = 400;
						XmlPopup document = new XmlPopup(String.Format(GetLocalString("General Error"), ServerName));
						Response.Write(document.ToString());
					}
				}
			} catch (WMIPageException) { }
		}
		
		/// <summary>
		/// Builds the hardware-resources menu: a Back link to the service home page and one item
		/// for each sub-page DoGet recognises.
		/// </summary>
		private XmlList displayHardwareResources() {
			XmlList document = new XmlList(String.Format(GetLocalString("Hardware Resources Title"), ServerName));
			document.AddLink(GetLocalString("Back"), ServiceHomePage, "cancel");
			document.AddItem(GetLocalString("Memory"), ServiceHomePage + "&pagename=memory");
			document.AddItem(GetLocalString("IRQs"), ServiceHomePage + "&pagename=irqs");
			document.AddItem(GetLocalString("IO"), ServiceHomePage + "&pagename=io");
			document.AddItem(GetLocalString("DMA"), ServiceHomePage + "&pagename=dma");
			return document;
		}
		
		/// <summary>
		/// Lists each DMA channel once for every PnP device associated with it, as channel, device
		/// name and channel status.
		/// </summary>
		private XmlForm displayDMA() {
			XmlForm document = new XmlForm(String.Format(GetLocalString("DMA Title"), ServerName));
			document.AddLink(GetLocalString("Back"), ServiceHomePage + "&pagename=hardwareresources", "cancel");
			
			ManagementObjectCollection dmaSet = GetManagementObjectSet("select DMAChannel, Status from Win32_DMAChannel");
			bool bFound = false;
			foreach (ManagementObject dmaObj in dmaSet) {
				string channel = getValue(dmaObj, "DMAChannel");
				
				// The channel number read from WMI is placed straight into the association key.
				RelatedObjectQuery dmaQuery = new RelatedObjectQuery("associators of {Win32_DMAChannel.DMAChannel=" + channel + "} where ResultClass = Win32_PnPEntity");
				ManagementObjectSearcher dmaSearcher = new ManagementObjectSearcher(GetServerScope(), dmaQuery);
				
				foreach(ManagementObject obj in dmaSearcher.Get()) {
					// bFound becomes true only when some channel has an associated device, so
					// channels without one produce no output at all.
					if (!bFound) bFound = true;
					document.AddLabel(GetLocalString("Channel"), channel);
					document.AddLabel(GetLocalString("Device"), getValue(obj, "Name"));
					document.AddLabel(GetLocalString("Status"), getValue(dmaObj, "Status"));
				}
			} // end for dmaSet
			
			// display none found if didn't find any
			if (!bFound)
				document.AddLabel(GetLocalString("No DMA"));
			
			return document;
		}
		
		/// <summary>
		/// Lists a window of Win32_PortResource entries, starting at index "displaynum" and at most
		/// IO_SCREENCOUNT long, and adds Previous and Next links based on where the window sits.
		/// </summary>
		private XmlForm displayIO() {
			XmlForm document = new XmlForm(String.Format(GetLocalString("IO Title"), ServerName));
			document.AddLink(GetLocalString("Back"), ServiceHomePage + "&pagename=hardwareresources", "cancel");
			
			ManagementObjectCollection  ioSet = GetManagementObjectSet("select Caption, StartingAddress, Status from Win32_PortResource");
			bool bFound = false;
			// A non-numeric "displaynum" makes Convert.ToInt32 throw FormatException, which is not
			// caught in this method.
			string strNumString = Request.QueryString["displaynum"];
			int num = 0;
			if (strNumString != null && !strNumString.Equals("")) 
				num	= System.Convert.ToInt32(strNumString);
			
			// origStart keeps the requested start index; num advances once for each entry inside
			// the window.
			int origStart = num;
			int count = 0;
			foreach (ManagementObject ioObj in ioSet) {
				// Only entries whose position "count" falls in [origStart, origStart+5) are
				// queried. For example, displaynum=10 selects positions 10 to 14.
				if (count >= origStart && count < origStart + IO_SCREENCOUNT) {
					string caption = getValue(ioObj, "Caption");
					string startingaddress = getValue(ioObj, "StartingAddress");
				
					RelatedObjectQuery ioQuery = new RelatedObjectQuery("associators of {Win32_PortResource.StartingAddress=" + startingaddress + "} where ResultClass = Win32_PnPEntity");
					ManagementObjectSearcher ioSearcher = new ManagementObjectSearcher(GetServerScope(), ioQuery);
				
					foreach(ManagementObject obj in ioSearcher.Get()) {
						if (!bFound) bFound = true;
						string name = getValue(obj, "Name");
						string status = getValue(ioObj, "Status");
						document.AddLabel(GetLocalString("Address Range"), caption);
						document.AddLabel(GetLocalString("Device"), name);
						document.AddLabel(GetLocalString("Status"), status);
					}
				
					// num ends as origStart plus the number of window entries seen. With 12 ports
					// and displaynum=10 it ends at 12; with 20 ports it ends at 15.
					num++;
				} // end if count is current
				if (num > origStart + IO_SCREENCOUNT)
					break;
				
				count++;
			} // end for ioSet
			
			// display none found if didn't find any
			if (!bFound) {
				if (origStart == 0) {
					document.AddLabel(GetLocalString("No IO"));
				} else {
					document.AddLabel(GetLocalString("No IO Current Set"));
					// A step back that would reach 0 or below links to the first page without
					// "displaynum". From origStart=3 the link has no displaynum; from origStart=10
					// it uses displaynum=5.
					if(origStart - IO_SCREENCOUNT <= 0) { 
						document.AddLink(string.Format(GetLocalString("IO Previous"), IO_SCREENCOUNT), ServiceHomePage + "&pagename=io");
					} else { 
						document.AddLink(string.Format(GetLocalString("IO Previous"), IO_SCREENCOUNT), ServiceHomePage + "&pagename=io&displaynum=" + (origStart - IO_SCREENCOUNT));
					}
				} // end if origStart == 0
			} else {
				// IO found
				if (origStart == 0) {
					// The first page always offers Next, pointing at num, even when fewer than
					// five entries exist.
					document.AddLink(string.Format(GetLocalString("IO Next"), IO_SCREENCOUNT), ServiceHomePage + "&pagename=io&displaynum=" + num);
				} else {
					if(origStart - IO_SCREENCOUNT <= 0) { 
						document.AddLink(string.Format(GetLocalString("IO Previous"), IO_SCREENCOUNT), ServiceHomePage + "&pagename=io");
					} else { 
						document.AddLink(string.Format(GetLocalString("IO Previous"), IO_SCREENCOUNT), ServiceHomePage + "&pagename=io&displaynum=" + (origStart - IO_SCREENCOUNT));
					}
					// Next appears on later pages only when the window was full. For example,
					// origStart=10 and num=15 gives Next to displaynum=15, while num=12 gives
					// none.
					if (origStart + IO_SCREENCOUNT == num)
						document.AddLink(string.Format(GetLocalString("IO Next"), IO_SCREENCOUNT), ServiceHomePage + "&pagename=io&displaynum=" + num);
				}
			}
			return document;
		}
		
		private XmlForm displayIRQs() {
			XmlForm document = new XmlForm(String.Format(GetLocalString("IRQs Title"), ServerName));
			document.AddLink(GetLocalString("Back"), ServiceHomePage + "&pagename=hardwareresources", "cancel");
			
			// Only IRQ resources with Hardware='True' are listed; each is then matched to its PnP
			// devices as on the DMA page.
			ManagementObjectCollection  irqSet = GetManagementObjectSet("select IRQNumber from Win32_IRQResource where Hardware='True'");
			bool bFound = false;
			
			foreach (ManagementObject irqObj in irqSet) {
				string irqnumber = getValue(irqObj, "IRQNumber");
				
				RelatedObjectQuery irqQuery = new RelatedObjectQuery("associators of {Win32_IRQResource.IRQNumber=" + irqnumber + "} where ResultClass = Win32_PnPEntity");
				ManagementObjectSearcher irqSearcher = new ManagementObjectSearcher(GetServerScope(), irqQuery);
				
				foreach(ManagementObject obj in irqSearcher.Get()) {
					if (!bFound) bFound = true;
					document.AddLabel(GetLocalString("IRQ Number"), irqnumber);
					document.AddLabel(GetLocalString("Device"), getValue(obj, "Name"));
				}
			} // end for irqSet
			
			// display none found if didn't find any
			if (!bFound) 
				document.AddLabel(GetLocalString("No IRQs"));
			
			return document;
		}
		
		/// <summary>
		/// Lists device memory ranges with their owning PnP device and status, using the same
		/// association pattern as the DMA page.
		/// </summary>
		private XmlForm displayMemory() {
			XmlForm document = new XmlForm(String.Format(GetLocalString("Memory Title"), ServerName));
			document.AddLink(GetLocalString("Back"), ServiceHomePage + "&pagename=hardwareresources", "cancel");
			
			ManagementObjectCollection  DMASet = GetManagementObjectSet("select * from Win32_DeviceMemoryAddress");
			bool bFound = false;
		
			foreach (ManagementObject dmaObj in DMASet) {
				string caption = getValue(dmaObj, "Caption");
				string startingaddress = getValue(dmaObj, "StartingAddress");
				string endingaddress = getValue(dmaObj, "EndingAddress");
				string pnpName = getValue(dmaObj, "Name");
				string pnpDesc = getValue(dmaObj, "Description");
				string pnpClass = getValue(dmaObj, "CreationClassName");
				
				RelatedObjectQuery dmaQuery = new RelatedObjectQuery("associators of {Win32_DeviceMemoryAddress.StartingAddress=" + startingaddress + "} where ResultClass = Win32_PnPEntity");
				ManagementObjectSearcher dmaSearcher = new ManagementObjectSearcher(GetServerScope(), dmaQuery);
				
				// When the association query fails for a range, the range and its status are still
				// shown without a device, but bFound is not set.
				try {
					foreach(ManagementObject obj in dmaSearcher.Get()) {
						if (!bFound) bFound = true;
						document.AddLabel(GetLocalString("Range"), caption);
						document.AddLabel(GetLocalString("Device"), getValue(obj, "Name"));
						document.AddLabel(GetLocalString("Status"), getValue(dmaObj, "Status"));
					}
				} catch(ManagementException) {
					document.AddLabel(GetLocalString("Range"), caption);
					document.AddLabel(GetLocalString("Status"), getValue(dmaObj, "Status"));
				}
			} // end for DMASet
			
			// display none found if didn't find any
			if (!bFound)
				document.AddLabel(GetLocalString("No Memory"));
			
			return document;
		}
		
		/// <summary>
		/// Returns the property as a string, or an empty string when the object or the property
		/// value is null; it is called for ManagementObject arguments.
		/// </summary>
		private string getValue(ManagementObject obj, string key) {
			if (obj == null)
				return "";
			object val = obj[key];
			if (val != null)
				return val.ToString();
			return "";
		}
		
		/// <summary>
		/// Same null-to-empty conversion for ManagementBaseObject arguments that are not typed as
		/// ManagementObject.
		/// </summary>
		private string getValue(ManagementBaseObject obj, string key) {
			if (obj == null)
				return "";
			object val = obj[key];
			if (val != null)
				return val.ToString();
			return "";
		}
	}
}
