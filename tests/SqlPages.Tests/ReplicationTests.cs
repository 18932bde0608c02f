using Xunit;

namespace SqlPages.Tests
{
	public class ReplicationTests : SqlPageTest
	{
		const string Pull = "&publisher=HQSRV&publisher_database=Sales&publication=SalesPub&database=Sales";
		const string Agent = "HQSRV-Sales-SalesPub-SAMPLESRV-1";

		public ReplicationTests()
		{
			Login();
		}

		[Fact]
		public void ShowsSynchronizesAndDeletesASubscription()
		{
			Assert.Contains("label=\"HQSRV:Sales:SalesPub\"", Sql("Subscriptions"));
			string subscription = Sql("Subscription" + Pull);
			Assert.Contains("title=\"HQSRV:Sales:SalesPub\"", subscription);
			Assert.Contains("distributionagent=" + Agent, subscription);
			Sql("StartSync" + Pull + "&distributionagent=" + Agent, "command", "start");
			Assert.Equal(new[] { "1" }, Rows("msdb", "select current_execution_status from sysjobs where name = '" + Agent + "'"));
			Sql("StopSync" + Pull + "&distributionagent=" + Agent, "command", "stop");
			Assert.Contains(L("JobRunStatus3"), Sql("SubscriptionHistory" + Pull + "&distributionagent=" + Agent));
			Sql("SubscriptionClearHistory" + Pull + "&distributionagent=" + Agent, "command", "clear");
			Assert.DoesNotContain(L("JobRunStatus3"), Sql("SubscriptionHistory" + Pull + "&distributionagent=" + Agent));
			Sql("DeleteSubscription" + Pull, "command", "delete");
			Assert.DoesNotContain("HQSRV:Sales:SalesPub", Sql("Subscriptions"));
		}

		[Fact]
		public void MonitorsAgentsTheirHistoryAndProfiles()
		{
			Assert.Contains("agent=" + Agent, Sql("ReplicationAgentList&category=distribution"));
			string agent = Sql("ReplicationAgent&category=distribution&agent=" + Agent);
			Assert.Contains("value=\"No replicated transactions are available.\"", agent);
			Assert.Contains("method=StartReplicationAgent", agent);
			string history = Sql("ReplicationAgentHistory&category=distribution&agent=" + Agent);
			Assert.Contains(" - 4 transaction(s)", history);
			string time = System.Text.RegularExpressions.Regex.Match(history, "time=([^\"]+)\"").Groups[1].Value;
			Assert.Contains("value=\"Initializing\"", Sql("ReplicationAgentHistoryDetails&category=distribution&agent=" + Agent + "&time=" + time));
			Sql("StartReplicationAgent&category=distribution&agent=" + Agent, "command", "start");
			Assert.Contains("method=StopReplicationAgent", Sql("ReplicationAgent&category=distribution&agent=" + Agent));
			Sql("StopReplicationAgent&category=distribution&agent=" + Agent, "command", "start");
			Assert.Contains("<item label=\"Default agent profile\" value=\"1\" selected=\"true\"",
				Sql("ReplicationAgentProfiles&category=distribution&agent=" + Agent));
			Sql("SaveReplicationAgentProfile&category=distribution&agent=" + Agent + "&agentID=1&agentType=3", L("Select agent profile"), "2");
			Assert.Equal(new[] { "2" }, Rows("distribution", "select profile_id from MSagents where agent_id = 1"));
		}

		[Fact]
		public void ListsMiscellaneousAgentsAndStartsOne()
		{
			Assert.Contains("label=\"Replication agents checkup - " + L("JobRunStatus1") + "\"", Sql("ReplicationAgentsMisc"));
			string history = Sql("ReplicationAgentMiscHistory&jobid=1C2D3E4F-5061-4728-B9CA-DBECFD0E1F20");
			Assert.Contains("method=StartJob", history);
			Assert.Contains("method=JobHistoryInstance", history);
		}
	}
}
