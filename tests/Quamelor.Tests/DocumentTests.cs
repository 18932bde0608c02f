using System.IO;
using System.Text;
using System.Xml;
using Quamelor;
using Xunit;

namespace Quamelor.Tests
{
	public class DocumentTests
	{
		static XmlNode Node(object document, string xpath)
		{
			XmlDocument xml = new XmlDocument();
			xml.LoadXml(document.ToString());
			return xml.SelectSingleNode(xpath);
		}

		[Fact]
		public void ShortCallFormsWriteTheirElements()
		{
			XmlList list = new XmlList("List", true, (HttpRequestWrapper)null);
			Assert.True(list.AddItem("plain"));
			list.AddPost("Go", "Page.cs", "command=go");
			Assert.Equal("plain", Node(list, "//item/@label").Value);
			Assert.Equal("command=go", Node(list, "//post[@label='Go' and @url='Page.cs']/@post").Value);

			XmlIconList icons = new XmlIconList("Icons", false, null);
			icons.AddItem("Services", "Services.cs", "big.png", "small.png");
			Assert.Equal("small.png", Node(icons, "//item/@imgs").Value);
			Assert.Null(Node(icons, "//item/@value"));
			Assert.Equal(icons.ToString(), icons.ToString());

			XmlText text = new XmlText("Text");
			Assert.Null(Node(text, "/text/@m"));
			text.AddSubmit("Save");
			text.AddText("more");
			Assert.NotNull(Node(text, "/text/submit"));

			XmlForm form = new XmlForm("Form");
			form.AddTextfield("Name", "x");
			form.AddSelect("As", "Normal", "SYSDBA");
			Assert.Equal("x", Node(form, "//textfield[@label='Name' and not(@m)]/@value").Value);
			Assert.Equal("SYSDBA", Node(form, "//select[@label='As']/item[2]/@label").Value);

			XmlTable table = new XmlTable("Table", 10, 2, "-1,-1", true, false, null, 40);
			table.AddRow(new string[] { "a", "b" });
			Assert.Equal("b", Node(table, "//tr[not(@url)]/td[2]").InnerText);
		}

		[Fact]
		public void MultipartPartWithoutUrlHasNoUrlHeader()
		{
			MultipartDocument multipart = new MultipartDocument();
			multipart.AddDocument(new XmlPopup("Saved"), "text/xml");
			multipart.AddDocument(new XmlPopup("Again"), "text/xml");
			HttpResponseWrapper response = new HttpResponseWrapper();
			multipart.WriteResponse(response);
			response.End();

			string body = Encoding.UTF8.GetString(((MemoryStream)response.OutputStream).ToArray());
			Assert.StartsWith("multipart/mixed", response.ContentType);
			Assert.DoesNotContain("url:", body);
			Assert.Contains("Content-type:text/xml\r\n\r\n<popup title=\"Again\"", body);
		}
	}
}
