/*
 * Renders the Vote control the way the page designer does, in a temporary folder holding its own
 * poll.xml, after seeding vote counts through the stored procedure IncrementPoll over SqlClient.
 * The single test checks both design modes against those counts, then renders with no connection
 * string at all.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.UI;
using Xunit;

namespace Microsoft.Tests
{
	public class DesignTimeTests
	{
		// the stand-in's connection string, which the test command takes from example/web.config
		public static readonly string ConnectionString = Environment.GetEnvironmentVariable("DB");

		// what the page designer shows: a vote outside any request, reading poll.xml from the working folder
		public static string RenderAtDesignTime(string folder, DesignMode mode, string connectionString)
		{
			// Changing the working folder affects the whole process; the assembly turns off
			// parallel test runs, so no other test renders while this one runs.
			Environment.CurrentDirectory = folder;
			Vote vote = new Vote();
			vote.ConnectionString = connectionString;
			vote.DesignMode = mode;
			vote.RenderAtDesignTime();
			StringWriter html = new StringWriter();
			vote.RenderControl(new HtmlTextWriter(html));
			return html.ToString();
		}

		private static void IncrementPoll(string poll, string choice)
		{
			using (SqlConnection connection = new SqlConnection(ConnectionString)) {
				SqlCommand command = new SqlCommand("IncrementPoll", connection);
				command.CommandType = CommandType.StoredProcedure;
				command.Parameters.Add("@PollName", SqlDbType.NVarChar, 128).Value = poll;
				command.Parameters.Add("@Vote", SqlDbType.Char).Value = choice;
				connection.Open();
				command.ExecuteNonQuery();
			}
		}

		[Fact]
		public void RendersTheQuestionAndTheResultsOfTheDatabase()
		{
			string poll = "Colour" + Guid.NewGuid().ToString("N");
			string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), poll)).FullName;
			File.WriteAllText(Path.Combine(folder, "poll.xml"), "<Poll name=\"" + poll + "\" connectionAppSettingKey=\"Unused\">"
				+ "<Question>Which colour?</Question><Choices><Red>Warm red</Red><Blue>Cool blue</Blue><Green>Green</Green></Choices></Poll>");
			// Three votes: Red twice, Blue once, Green never.
			IncrementPoll(poll, "Red");
			IncrementPoll(poll, "Red");
			IncrementPoll(poll, "Blue");

			// With 3 votes, Red shows 2/3 = 66.7%, Blue 1/3 = 33.3% and Green 0%.
			string results = RenderAtDesignTime(folder, DesignMode.Results, ConnectionString);
			Assert.Contains("Which colour?", results);
			Assert.Contains("Warm red: </td>", results);
			Assert.Contains("(66.7%)", results);
			Assert.Contains("(33.3%)", results);
			Assert.Contains("(0%)", results);
			Assert.Contains("Your vote:</td>", results);
			Assert.Contains("Total votes: <b>3</b>", results);

			string question = RenderAtDesignTime(folder, DesignMode.Question, ConnectionString);
			Assert.Contains("Which colour?", question);
			// One radio button per choice in poll.xml, and no totals, since the question mode asks
			// rather than reports.
			Assert.Equal(3, Regex.Matches(question, "type=\"radio\"").Count);
			Assert.Contains("value=\"Blue\"", question);
			Assert.Contains("value=\"Vote\"", question);
			Assert.DoesNotContain("Total votes", question);

			// with no connection string there are no counts to show
			Assert.Contains("Total votes: <b>0</b>", RenderAtDesignTime(folder, DesignMode.Results, null));
		}
	}
}
