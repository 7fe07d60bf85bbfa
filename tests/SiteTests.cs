/*
 * Drives the running example site over HTTP as separate visitors, each with its own cookies, and
 * checks the question page, voting, the language cookie and what returning visitors see. Browser
 * keeps the last page and its address so that Vote can post that page's form back, and PollCookie
 * reads the cookie the site set for that address. Because every test votes on the same poll, tests
 * run one at a time, and the vote totals are read relative to earlier ones rather than as fixed
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

// the tests vote on one poll: one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Microsoft.Tests
{
	// a visitor with cookies of its own, on the example site that the test command starts
	internal class Browser
	{
		/// <summary>
		/// Public so that a test can add a cookie before the first request; the handler shares this
		/// container, so cookies the site sets are sent back on later requests.
		/// </summary>
		public CookieContainer Cookies = new CookieContainer();
		public string Page;
		private HttpClient client;
		private string address;

		public Browser()
		{
			HttpClientHandler handler = new HttpClientHandler();
			handler.CookieContainer = Cookies;
			client = new HttpClient(handler);
		}

		public string Get(string page)
		{
			// SITE holds the site's base address; the full address is kept for Vote to post back
			// to and for PollCookie.
			address = Environment.GetEnvironmentVariable("SITE") + page;
			return Page = client.GetStringAsync(address).Result;
		}

		// posts the form back as a browser does: its hidden fields, the choice when there is one, the button
		public string Vote(string choice)
		{
			List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
			// The pattern expects the attribute order type, name, id, value; hidden fields written
			// in another order are not posted.
			foreach (Match hidden in Regex.Matches(Page, "type=\"hidden\" name=\"(\\w+)\" id=\"\\w+\" value=\"([^\"]*)\"")) {
				fields.Add(new KeyValuePair<string, string>(hidden.Groups[1].Value, hidden.Groups[2].Value));
			}
			if (choice != null)
				fields.Add(new KeyValuePair<string, string>(Regex.Match(Page, "type=\"radio\" name=\"([^\"]+)\"").Groups[1].Value, choice));
			Match button = Regex.Match(Page, "type=\"submit\" name=\"([^\"]+)\" value=\"([^\"]+)\"");
			fields.Add(new KeyValuePair<string, string>(button.Groups[1].Value, button.Groups[2].Value));
			// The reply replaces Page, so Vote can be called again on whatever the site answered.
			HttpResponseMessage response = client.PostAsync(address, new FormUrlEncodedContent(fields)).Result;
			return Page = response.Content.ReadAsStringAsync().Result;
		}

		public string PollCookie()
		{
			// Returns null when the site set no cookie for the last address, which is how a test
			// sees that no vote was recorded.
			Cookie cookie = Cookies.GetCookies(new Uri(address))["ASPNETPoll_Language"];
			return cookie == null ? null : cookie.Value;
		}
	}

	public class SiteTests
	{
		private static int TotalVotes(string page)
		{
			// Reads the total from a results page; the tests compare totals before and after a
			// vote because the poll keeps votes from earlier tests.
			return int.Parse(Regex.Match(page, "Total votes: <b>(\\d+)</b>").Groups[1].Value);
		}

		[Fact]
		public void FirstVisitShowsTheQuestion()
		{
			string page = new Browser().Get("Default.aspx");
			Assert.Contains("Which language do you write most?", page);
			Assert.Equal(3, Regex.Matches(page, "type=\"radio\"").Count);
			Assert.Matches("value=\"VisualBasic\" /><label [^>]+>Visual Basic .NET</label>", page);
			Assert.Contains("value=\"Cast your vote\" style=\"background-color:LightSteelBlue;\"", page);
			Assert.Contains("<tr style=\"font-weight:bold;\">", page);
			Assert.Contains("style=\"color:DarkSlateGray;\"", page);
			Assert.DoesNotContain("Total votes", page);
		}

		[Fact]
		public void VotingShowsTheResultsAndSetsTheCookie()
		{
			Browser browser = new Browser();
			browser.Get("Default.aspx");
			string page = browser.Vote("JScript");
			Assert.Contains("Your vote: <b>JScript .NET</b>", page);
			Assert.Contains("JScript .NET: </td>", page);
			Assert.Contains("background-color:SteelBlue;", page);
			Assert.Matches("\\(\\d+(\\.\\d)?%\\)", page);
			Assert.DoesNotContain("type=\"radio\"", page);
			// The cookie holds the choice key, while the page shows its label "JScript .NET".
			Assert.Equal("JScript", browser.PollCookie());

			// the vote reached the database
			Assert.Contains("Total votes: <b>" + TotalVotes(page) + "</b>", DesignTimeTests.RenderAtDesignTime(AppDomain.CurrentDomain.BaseDirectory, DesignMode.Results, DesignTimeTests.ConnectionString));

			// a page that gives the connection string itself records the vote through it
			browser.Get("Connection.aspx");
			Assert.Contains("Your vote: <b>Visual Studio</b>", browser.Vote("VisualStudio"));
		}

		[Fact]
		public void NoChoiceShowsTheQuestionAgain()
		{
			Browser browser = new Browser();
			browser.Get("Default.aspx");
			string page = browser.Vote(null);
			Assert.Equal(3, Regex.Matches(page, "type=\"radio\"").Count);
			Assert.DoesNotContain("Your vote", page);
			Assert.Null(browser.PollCookie());
		}

		[Fact]
		public void ReturningVisitorSeesTheResultsUnlessMultipleVotesAreAllowed()
		{
			Browser browser = new Browser();
			// The cookie is scoped to the site's host so that it goes with the first request, as
			// it would for a visitor who voted before.
			browser.Cookies.Add(new Cookie("ASPNETPoll_Language", "CSharp", "/", new Uri(Environment.GetEnvironmentVariable("SITE")).Host));
			string page = browser.Get("Default.aspx");
			Assert.Contains("Your vote: <b>C#</b>", page);
			Assert.DoesNotContain("type=\"radio\"", page);

			browser.Get("Multiple.aspx");
			// On Multiple.aspx the radios come back even after a vote, and a second vote raises
			// the total by exactly one.
			int total = TotalVotes(browser.Vote("VisualBasic"));
			browser.Get("Multiple.aspx");
			Assert.Equal(3, Regex.Matches(browser.Page, "type=\"radio\"").Count);
			page = browser.Vote("VisualBasic");
			Assert.Contains("Your vote: <b>Visual Basic .NET</b>", page);
			Assert.Equal(total + 1, TotalVotes(page));
		}
	}
}
