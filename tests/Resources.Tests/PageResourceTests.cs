using Quamelor.MobileAdmin;
using Xunit;

namespace Resources.Tests
{
	/// <summary>
	/// The pages read their texts from the resource Quamelor.MobileAdmin.Common in Quamelor.MobileAdmin.dll.
	/// </summary>
	public class PageResourceTests
	{
		[Fact]
		public void PageTextTakesItsArguments()
		{
			Assert.Equal("Added server mail.test.", new Servers().GetLocalString("Added Server", "mail.test"));
		}

		[Fact]
		public void PageClassKeyComesBeforeTheSharedKey()
		{
			Assert.Equal("Run Program on host.test", new RunProgram().GetLocalString("Title", "host.test"));
			Assert.Equal("Title", new NetSend().GetLocalString("Title"));
		}

		[Fact]
		public void PageTextIsASentenceNotItsKey()
		{
			foreach (string key in new[] { "Directions", "Send Success", "No Tasks", "Schedule Saved", "Created Exclusion", "Created Reservation",
				"Reservation Creation Failed", "Lease Duration Limited", "MX Mail Server Name", "Start task title", "Password Description" })
				Assert.NotEqual(key, new Servers().GetLocalString(key));
		}
	}
}
