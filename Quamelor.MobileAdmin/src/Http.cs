using System.Web;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace Quamelor.MobileAdmin
{
    public class Http : IHttpHandler
    {
        public virtual void ProcessRequest(HttpContext context)
        {

            HttpResponse response = context.Response;

            // HTML write the request form...
            response.Write("<html>" +
               "<form method=post valign=top>"
               + "<table><tr><td>URL:</td>"
               + "<td><input type=text name=url value=\"" +
               HttpUtility.HtmlEncode(context.Request.Form["url"]) + "\" size=100></td></tr>"
               + "<tr><td>Method:</td><td><input type=text name=method value=\"" +
               HttpUtility.HtmlEncode(context.Request.Form["method"]) + "\"></td></tr>"
               + "<tr><td>Headers:</td><td><textarea name=headers rows=6 cols=50>" +
               HttpUtility.HtmlEncode(context.Request.Form["headers"]) + "</textarea></td></tr>"
               + "<tr><td>Body:</td><td><textarea name=body rows=6 cols=50>" +
               HttpUtility.HtmlEncode(context.Request.Form["body"]) + "</textarea></td></tr>"
               + "<tr><td></td><td><input type=submit></td></tr>"
               + "</table></form></html>");

            // If we're doing a POST...
            if (context.Request.HttpMethod == "POST")
            {
                // Create a new HttpWebRequest object
                HttpWebRequest myHttpWebRequest =
                   (HttpWebRequest)WebRequest.Create(context.Request.Form["url"]);

                // Set the method of the request
                myHttpWebRequest.Method = context.Request.Form["method"];

                // Each line "Name: value" of the headers field is a header; those that .NET keeps to
                // itself, but the content type, are left to it.
                foreach (string header in (context.Request.Form["headers"] ?? "").Split('\n'))
                {
                    string[] field = header.Split(new char[] { ':' }, 2);
                    if (field.Length < 2)
                        continue;
                    string name = field[0].Trim();
                    if (name.ToLower() == "content-type")
                        myHttpWebRequest.ContentType = field[1].Trim();
                    else if (!WebHeaderCollection.IsRestricted(name))
                        myHttpWebRequest.Headers.Add(name, field[1].Trim());
                }

                // The body is sent with a method that carries one.
                string body = context.Request.Form["body"];
                if (body != null && body.Length > 0 && myHttpWebRequest.Method != "GET" && myHttpWebRequest.Method != "HEAD")
                {
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                    using (Stream stream = myHttpWebRequest.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                }

                // Get the HttpWebResponse; an error status comes as the response of a WebException.
                HttpWebResponse myHttpWebResponse;
                try
                {
                    myHttpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse();
                }
                catch (WebException e) when (e.Response != null)
                {
                    myHttpWebResponse = (HttpWebResponse)e.Response;
                }

                context.Response.Write("<br/>");
                context.Response.Write(HttpUtility.HtmlEncode(myHttpWebResponse.StatusCode + " " + myHttpWebResponse.StatusDescription));

                // Clean up
                myHttpWebResponse.Close();
            }
        }

        public bool IsReusable
        {
            get
            {
                return true;
            }
        }
    }
}
