using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Quamelor;
using Xunit;

namespace GalriVio.Tests
{
	public class DocumentTests : ClientTest
	{
		[Fact]
		public void ListShowsItemsAndOpensTheOneSelected()
		{
			XmlList list = new XmlList("Servers", "quamelor.png");
			list.AddItem("älpha", "Menu.cs?s=alpha");
			list.AddItem("beta", "Menu.cs?s=beta");
			list.AddLink("About", "About.cs");
			list.AddSubmit("Add");
			Serve("Servers.cs", list);
			XmlText menu = new XmlText("Menu", "beta's menu", false);
			Serve("Menu.cs", menu);

			Form form = Open("Servers.cs");
			ListView view = Find<ListView>(form);
			Assert.Equal(new[] { "älpha", "beta" }, view.Items.Cast<ListViewItem>().Select(i => i.Text));
			Assert.Contains(form.Menu.MenuItems[0].MenuItems.Cast<MenuItem>(), m => m.Text == "About");
			Assert.StartsWith("Quamelor/2.1", LastUserAgent);

			Activate(view, 1);
			Assert.Equal("Menu.cs?s=beta", Requests.Last());
			Assert.Equal("beta's menu", Find<TextBox>(Shown()).Text);

			// The submit posts the item selected under the list's title.
			form = Open("Servers.cs");
			Find<ListView>(form).Items[0].Selected = true;
			Click(form, "Add");
			Assert.Equal("application/x-www-form-urlencoded Servers=älpha", Posts.Single());
		}

		[Fact]
		public void AnswerWithoutTheServerHeaderIsRefused()
		{
			Serve("Servers.cs", new XmlText("Other", "x", false), "IdoServer", null);
			Open("Servers.cs");
			Assert.Contains(Boxes, b => b.Contains("does not appear to be running the Mobile Admin server software"));
			Assert.Null(Shown());
			Assert.True(ServerForm.Visible);
		}

		[Fact]
		public void TableShowsHeaderAndRowsPagesAndPostsForTheRowSelected()
		{
			HttpRequestWrapper request = new HttpRequestWrapper("GET", Base + "Disks.cs", null, new NameValueCollection(), new byte[0], null);
			XmlTable table = new XmlTable("Disks", 2, 2, "60,60", true, true, request, 2, null);
			table.AddRow(new[] { "Drive", "Free" }, null, true);
			table.AddRow(new[] { "C:", "10 GB" }, "Disk.cs?d=C", false);
			table.AddRow(new[] { "D:", "1 GB" }, "Disk.cs?d=D", false);
			table.AddPost("Remove", null, "command=remove", "Remove %0?");
			Serve("Disks.cs", table);

			Click(Open("Disks.cs"), "More Results");
			Assert.Equal("Disks.cs?start=2", Requests.Last());
			Form form = Shown();
			ListView view = Find<ListView>(form);
			Assert.Equal(new[] { "Drive", "C:" }, view.Items.Cast<ListViewItem>().Select(i => i.Text));
			Assert.Equal("10 GB", view.Items[1].SubItems[1].Text);

			view.Items[0].Selected = false;
			view.Items[1].Selected = true;
			Click(form, "Remove");
			Assert.Equal("Confirm: Remove C:?", Boxes.Single());
			Assert.Equal("Disk.cs?d=C", Requests.Last());
			Assert.Equal("application/x-www-form-urlencoded command=remove", Posts.Single());
		}

		[Fact]
		public void ListViewShowsColumnsAndOpensTheRowWithItsCells()
		{
			XmlListView files = new XmlListView("Files");
			files.Header.AddColumn("Name");
			files.Header.AddColumn("Size");
			files.Rows.Add("a.txt", "2");
			files.Rows.Add("b & c.txt", "1");
			files.MenuItems.AddSelect("Open", "File.cs?name={c0}&size={c1}", null);
			Serve("Files.cs", files);
			Serve("File.cs", new XmlText("File", "content", false));

			DocumentFactory.Get(Url("Servers.cs"), Url("Files.cs"), null, true, null);
			ListView view = Find<ListView>(Shown());
			Assert.Equal(new[] { "Name", "Size" }, view.Columns.Cast<ColumnHeader>().Select(c => c.Text));
			Assert.Equal(new[] { "a.txt", "b & c.txt" }, view.Items.Cast<ListViewItem>().Select(i => i.Text));
			Activate(view, 1);
			Assert.Equal("File.cs?name=b+%26+c.txt&size=1", Requests.Last());
		}

		[Fact]
		public void ListViewSortsByTheColumnThatAsksAndKeepsTheWidthsGiven()
		{
			XmlListView files = new XmlListView("Files");
			files.Header.AddColumn("Name", XmlListViewColumn.Sort.None, false, XmlListViewColumn.Format.Text, XmlListViewColumn.Align.Left, XmlListViewColumn.WidthSpecifier.Pixels, 120);
			files.Header.AddColumn("Size", XmlListViewColumn.Sort.Forward, false, XmlListViewColumn.Format.Numeric, XmlListViewColumn.Align.Left, XmlListViewColumn.WidthSpecifier.Pixels, 50);
			files.Rows.Add("a.txt", "2");
			files.Rows.Add("b.txt", "1");
			Serve("Files.cs", files);

			DocumentFactory.Get(Url("Servers.cs"), Url("Files.cs"), null, true, null);
			ListView view = Find<ListView>(Shown());
			Assert.Equal(new[] { "b.txt", "a.txt" }, view.Items.Cast<ListViewItem>().Select(i => i.Text));
			Assert.Equal(120, view.Columns[0].Width);
		}

		[Fact]
		public void MoreResultsKeepsTheCommonCommands()
		{
			HttpRequestWrapper request = new HttpRequestWrapper("GET", Base + "Users.cs", null, new NameValueCollection(), new byte[0], null);
			XmlList list = new XmlList("Users", false, request, 1, true, null);
			list.AddItem("ann", "User.cs?u=ann");
			list.AddItem("bob", "User.cs?u=bob");
			Serve("Users.cs", list);
			Form form = Open("Users.cs");
			Click(form, "More Results");
			Assert.Equal(new[] { "Users.cs", "Users.cs?lists=1" }, Requests);
			Assert.Contains("Exit", form.Menu.MenuItems[0].MenuItems.Cast<MenuItem>().Select(m => m.Text));
		}

		[Fact]
		public void IconListItemWithoutASmallIconShowsItsLargeOneSmall()
		{
			XmlIconList tools = new XmlIconList("Tools", false, null);
			tools.AddItem("Logo", "Logo.cs", "logo1.png", null);
			Serve("Tools.cs", tools);
			ListView view = Find<ListView>(Open("Tools.cs"));
			Assert.Equal(0, view.Items[0].ImageIndex);
			Assert.Equal(1, view.SmallImageList.Images.Count);
		}

		static XmlForm UserForm()
		{
			XmlForm form = new XmlForm("New user");
			form.AddLabel("User name:");
			form.AddTextfield("User name:", "", true);
			form.AddCheckbox("Disabled", true);
			form.AddSelect("Group:", new object[] { "Users", "Admins" }, new object[] { "u", "a" }, 1);
			form.AddLabel("Account expires");
			form.AddDate("Account expires", "0", true);
			form.AddSubmit("Create");
			return form;
		}

		[Fact]
		public void FormPostsItsFieldsByLabel()
		{
			Serve("User.cs", UserForm());
			Form form = Open("User.cs");
			Find<TextBox>(form).Text = "ann smith";
			Assert.True(((DateTimePickerControl.DateTimePicker)All(form).First(c => c is DateTimePicker)).Blank);

			Click(form, "Create");
			Assert.Equal("application/x-www-form-urlencoded User+name%3A=ann+smith&Disabled=true&Group%3A=a&Account+expires=0", Posts.Single());
		}

		[Fact]
		public void FormWithAMandatoryFieldBlankIsNotPosted()
		{
			Serve("User.cs", UserForm());
			Form form = Open("User.cs");
			Click(form, "Create");
			Assert.Contains("GalriVio: Error: Mandatory field 'User name' must be set.", Boxes);
			Assert.Empty(Posts);
		}

		[Fact]
		public void FormShowsTheImageItFetchesFromTheServer()
		{
			BinaryDocument png = new BinaryDocument();
			using (System.Drawing.Bitmap chart = new System.Drawing.Bitmap(5, 3))
				chart.Save(png.OutputStream, System.Drawing.Imaging.ImageFormat.Png);
			Serve("chart.png", png);
			XmlForm form = new XmlForm("Chart");
			form.AddImage(null, "chart.png");
			Serve("Chart.cs", form);

			Assert.Equal(new System.Drawing.Size(5, 3), Find<PictureBox>(Open("Chart.cs")).Image.Size);
			Assert.Equal(new[] { "Chart.cs", "chart.png" }, Requests);
			Assert.NotNull(Cache.Get(Url("chart.png")));
		}

		[Fact]
		public void TextIsShownAndItsEditPosted()
		{
			XmlText text = new XmlText("Notes", "line one\nline two", false);
			text.AddSubmit("Save");
			Serve("Notes.cs", text);
			Form form = Open("Notes.cs");
			Assert.Equal("line one\r\nline two", Find<TextBox>(form).Text);

			Find<TextBox>(form).Text += "\r\nline three";
			Click(form, "Save");
			Assert.Equal("application/x-www-form-urlencoded line one\nline two\nline three", Posts.Single());
		}

		[Fact]
		public void PopupShowsThenOpensTheNextDocumentAndDropsCachedOnes()
		{
			Serve("Servers.cs", new XmlText("Servers", "list", false));
			Open("Servers.cs");
			XmlPopup popup = new XmlPopup("Server added", "Done", "Servers.cs");
			popup.AddClearCache("Servers.cs");
			Serve("Add.cs", popup);

			Form form = Open("Add.cs");
			Assert.Equal(new[] { "Done: Server added" }, Boxes);
			Assert.Equal(new[] { "Servers.cs", "Add.cs", "Servers.cs" }, Requests);
			Assert.Equal("list", Find<TextBox>(form).Text);
		}

		[Fact]
		public void WaitOpensTheNextDocumentWhenItsTimeIsUp()
		{
			Serve("Wait.cs", new XmlWait("Restarting...", "Done.cs", "Servers.cs", 1));
			Serve("Done.cs", new XmlText("Done", "restarted", false));
			Assert.Equal("restarted", Find<TextBox>(Open("Wait.cs")).Text);
			Assert.Equal(new[] { "Wait.cs", "Done.cs" }, Requests);
		}

		[Fact]
		public void ConsolePostsEachCommandAndAppendsTheAnswer()
		{
			XmlConsole console = new XmlConsole("SQL Query", "Enter query", null, "question.png");
			console.AddLink("Back", "Database.cs", "cancel");
			Serve("Query.cs", console);
			Form form = Open("Query.cs");
			TextBox[] boxes = All(form).OfType<TextBox>().ToArray();
			Assert.Equal("Enter query", boxes[0].Text);

			PlainTextDocument answer = new PlainTextDocument();
			answer.Write("\n\nselect 1\n\n1");
			Serve("Query.cs", answer);
			boxes[1].Text = "select 1";
			Click(form, "Send");
			Assert.Equal("text/plain select 1", Posts.Single());
			Assert.Equal("Enter query\r\n\r\nselect 1\r\n\r\n1", boxes[0].Text);
			Assert.Equal("", boxes[1].Text);
		}

		[Fact]
		public void AnswerThatIsNotXmlShowsTheError()
		{
			Form form = Open("Missing.cs");
			Assert.EndsWith("404 Not Found", Find<TextBox>(form).Text);
		}
	}
}
