 /*
  * Builds a two-step DNS lookup page. The GET handler renders a form with a host field and a
  * query-type list. The POST handler reads both fields back, checks them against character
  * patterns and runs nslookup.exe through runProgram. Its printed output is returned as text, or
  * failures are turned into error popups.
  */
 using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.MobileControls;
using System.Web.Configuration;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.DirectoryServices;
using Quamelor.CommonServices;

namespace Quamelor.MobileAdmin 
{
    public class NSLookup : WMIPage
    {
        public override void DoGet(Object oSender, EventArgs oEvent)
        {
            XmlForm myxmlForm = new XmlForm (String.Format (GetLocalString ("NSLookup from"), ServerName));
            // The localized label also serves as the form field name, so DoPost must read
            // Request.Form with the same GetLocalString key.
            myxmlForm.AddEmail (GetLocalString ("Hostname or IP"), "", true);
            string[] their;
            string[] my;

            // The two arrays are paired by index: choosing the label at index 1, "Mail Exchange",
            // submits the value at index 1, "MX".
            their = new string[4] {
                GetLocalString ("Address"),
                GetLocalString ("Mail Exchange"),
                GetLocalString ("Name Server"),
                GetLocalString ("Start of Authority")
            };
            my = new string[4] {
                "A",
                "MX",
                "NS",
                "SOA"
            };
            
            myxmlForm.AddSelect (GetLocalString ("Query Type"), their, my);
            myxmlForm.AddSubmit (GetLocalString ("Lookup"));
            myxmlForm.AddLink (GetLocalString ("Back"), ServerHomePage, "cancel");
            myxmlForm.WriteResponse (Response);
        }

        public override void DoPost(Object oSender, EventArgs oEvent) 
        {
            string myHost = Request.Form[GetLocalString ("Hostname or IP")].Trim ();
            string myType= Request.Form[GetLocalString ("Query Type")].Trim ();

            try 
            {
                // Only letters, digits and the characters . : _ - can reach the command line.
                // Empty strings match both patterns.
                if (!Regex.IsMatch (myHost, @"^[A-Za-z0-9.:_-]*$") || !Regex.IsMatch (myType, @"^(A|MX|NS|SOA)?$"))
                    throw new ArgumentException ("Invalid host name or query type.");

                XmlText myxmlText = new XmlText (String.Format (GetLocalString ("NSLookup from to"), ServerName, myHost), false);
                // For host "host1" and type "NS", this runs "nslookup.exe -querytype=NS host1".
                string strResult = runProgram ("nslookup.exe -querytype=" + myType + " " + myHost);
                                    
                myxmlText.AddText(strResult);
                myxmlText.AddLink (GetLocalString ("Back"), ServiceHomePage, "cancel");
                myxmlText.WriteResponse (Response);
            }
            catch (UnauthorizedAccessException) 
            {
                XmlPopup myxmlPopup = new XmlPopup (String.Format (GetLocalString ("CannotAccessAdminShare"), ServerName));
                myxmlPopup.WriteResponse (Response);
            }
            catch (WMIPageException) 
            {
                // This is rethrown here so the general catch below does not turn it into an
                // "Unknown Error" popup.
                throw;
            }
            catch (Exception oExcept) 
            {
                XmlPopup myxmlPopup = new XmlPopup (String.Format (GetLocalString ("Unknown Error"), oExcept.Message));
                myxmlPopup.WriteResponse (Response);            
            }        
        }
    }
}
