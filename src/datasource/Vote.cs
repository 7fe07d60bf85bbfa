/*
 * Shows a poll defined in an XML file, either as a radio-button form with a vote button or as a
 * results table with a bar, a percentage and a total for each choice. On init it loads the poll
 * definition (cached against the file), the vote counts (from a stored procedure, cached by poll
 * name) and the visitor's cookie, in that order, because the last two need the poll name. Child
 * controls are built lazily when Controls is first read. A missing cookie or AllowMultipleVote
 * selects the form; otherwise the results are shown. A vote click runs a second stored procedure,
 * bumps the cached count in place, sets a twelve-hour cookie holding the chosen key and swaps the
 * form for the results.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Configuration;
using System.Data.SqlClient;

namespace Microsoft
{
	// Poll object to store the results of reading a poll from XML
	internal class PollDetails
	{
		/// <summary>
		/// Keyed by the choice element name, so choices are listed and shown in sorted key order,
		/// not file order.
		/// </summary>
		private SortedList choices = new SortedList();
		private string name;
		private string connectionAppSettingKey;
		private string question;

		public string Name {
			get {
				return name;
			}
		}

		public string ConnectionAppSettingKey {
			get {
				return connectionAppSettingKey;
			}
		}

		public string Question {
			get {
				return question;
			}
		}

		public SortedList Choices {
			get {
				return choices;
			}
		}

		/// <summary>
		/// Expects a root Poll element with name and connectionAppSettingKey attributes, a Question
		/// element and a Choices element. Each child of Choices becomes a choice keyed by its
		/// element name, with its inner text as the label. A missing element or attribute ends in a
		/// null reference, and a repeated child name makes SortedList.Add throw.
		/// </summary>
		public PollDetails(XmlDocument dom)
		{
			XmlNode pollElement = dom.SelectSingleNode("Poll");
			name = pollElement.Attributes["name"].Value;
			connectionAppSettingKey = pollElement.Attributes["connectionAppSettingKey"].Value;
			question = pollElement.SelectSingleNode("Question").InnerText;

			XmlNodeList childNodes = pollElement.SelectSingleNode("Choices").ChildNodes;
			foreach(XmlNode childNode in childNodes) {
				choices.Add(childNode.Name, childNode.InnerText);
			}
		}
	}

	// Poll control builds voting UI for poll that is stored in XML
	[ToolboxData("<{0}:Vote runat=\"server\" />")]
	[Designer(typeof(Microsoft.VoteDesigner))]
	public class Vote: WebControl, INamingContainer
	{
		/// <summary>
		/// Created by HasNotVoted and read by VoteButtonClick to find the posted choice.
		/// </summary>
		private RadioButtonList radioButtonList;
		private PollDetails polldetails;
		/// <summary>
		/// Maps a choice key to an int count. This is the same object held in the cache, so
		/// increments made in VoteButtonClick also change what later requests read.
		/// </summary>
		private SortedList pollresults;
		/// <summary>
		/// Request cookie for this poll; its value is the choice key the visitor voted for.
		/// </summary>
		private HttpCookie cookie;
		private DesignMode designMode;

		private Style questionStyle;
		private Style itemStyle;
		private Style buttonStyle;

		private bool allowMultipleVotes;
		private string dbConnectionString;
		/// <summary>
		/// A relative default used as given; at run time the Path setter replaces it with a mapped
		/// physical path, which also serves as the details cache key.
		/// </summary>
		private string pathToXml = "poll.xml";
		/// <summary>
		/// Starts true and is cleared in the constructor when an HTTP context exists, which is how
		/// designer hosting is told apart from page requests.
		/// </summary>
		private bool isDesignTime = true;
		private Color barBackColor = Color.LightGray;
		private Color barForeColor = Color.Blue;
		private string buttonText = "Vote";

		public Vote()
		{
			if (Context != null)
				isDesignTime = false;
		}

		protected override void OnInit(EventArgs e)
		{
			// Loads the data early in the life cycle so CreateChildControls has the poll details,
			// counts and cookie to work from.
			InitializeControl();
		}

		private void InitializeControl()
		{
			// The order matters: GetPollResults and GetCookie both read polldetails.Name, so the
			// details must load first.
			this.polldetails = GetPollDetails();
			this.pollresults = GetPollResults();
			this.cookie = GetCookie();
		}

		// define designer properties

		[Category("Behavior")]
		[PersistenceMode(PersistenceMode.Attribute)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public bool AllowMultipleVote
		{
			get {
				return allowMultipleVotes;
			}

			set {
				allowMultipleVotes = value;
			}
		}

		[Category("Data")]
		[PersistenceMode(PersistenceMode.Attribute)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public string ConnectionString {
			get {
				return dbConnectionString;
			}

			set {
				dbConnectionString = value;
			}
		}

		[Category("Layout")]
		[PersistenceMode(PersistenceMode.Attribute)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public override Unit Width {
			get {
				return base.Width;
			}

			set {
				base.Width = value;
			}
		} // Width

		[Category("Layout")]
		[PersistenceMode(PersistenceMode.Attribute)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public override Unit Height {
			get {
				return base.Height;
			}

			set {
				base.Height = value;
			}
		} // Height

		[PersistenceMode(PersistenceMode.Attribute)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public string ButtonText {
			get {
				return buttonText;
			}

			set {
				buttonText = value;
			}
		}

		[Category("Style")]
		[DefaultValue(null)]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Style QuestionStyle {
			get {
				// Created on first read so the page parser or designer always gets an object to
				// fill in.
				if (questionStyle == null) {
					questionStyle = new Style();
				}

				return questionStyle;
			}
		} // QuestionStyle

		[Category("Style")]
		[DefaultValue(null)]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Style ItemStyle {
			get {
				if (itemStyle == null) {
					itemStyle = new Style();
				}

				return itemStyle;
			}
		} // ItemStyle

		[Category("Style")]
		[DefaultValue(null)]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Style ButtonStyle {
			get {
				if (buttonStyle == null) {
					buttonStyle = new Style();
				}

				return buttonStyle;
			}
		} // ButtonStyle

		[Category("Designer")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public DesignMode DesignMode {
			get {
				return designMode;
			}

			set {
				designMode = value;
			}
		}

		[Category("Data")]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public string Path {
			get {
				return pathToXml;
			}

			set {
				// At design time the assigned value is dropped and the default path stays; at run
				// time the value is mapped through Server.MapPath.
				if (!isDesignTime)
					pathToXml = Context.Server.MapPath(value);
			}
		}

		public override ControlCollection Controls {
			get {
				// Any read of Controls, including Clear and Add, first runs CreateChildControls
				// once through EnsureChildControls.
				EnsureChildControls();
				return base.Controls;
			}
		}

		[Category("Style")]
		[PersistenceMode(PersistenceMode.Attribute)]
		public Color BarBackColor {
			get {
				return barBackColor;
			}

			set {
				barBackColor = value;
			}
		}

		[Category("Style")]
		[PersistenceMode(PersistenceMode.Attribute)]
		public Color BarForeColor {
			get {
				return barForeColor;
			}

			set {
				barForeColor = value;
			}
		}

		// Make the poll display in design mode

		public void RenderAtDesignTime()
		{
			// Acts only in the designer. It reloads data so the current property values are used,
			// then rebuilds the view chosen by DesignMode.
			if (!isDesignTime)
				return;

			InitializeControl();

			// Reading Controls calls CreateChildControls, which returns early at design time, so
			// this only empties the tree before the preview is built.
			Controls.Clear();

			// The results view gets a null choice, which HasVoted shows as a bare "Your vote:"
			// label in the designer.
			if (DesignMode == DesignMode.Question)
				HasNotVoted();
			else
				HasVoted(null);
		}

		// Determine if the user has voted

		private HttpCookie GetCookie()
		{
			// The name joins a fixed prefix with the poll name, matching the cookie
			// VoteButtonClick writes.
			if (isDesignTime)
				return null;
			else
				return Context.Request.Cookies["ASPNETPoll_" + polldetails.Name];
		}

		// Build the question and choices from an XML document

		private PollDetails GetPollDetails()
		{
			// Load from cache if available
			if (!isDesignTime && Context.Cache[pathToXml] != null)
				return (PollDetails)Context.Cache[pathToXml];

			// Load from disk if not in cache
			XmlDocument xmldoc;
			// Design time always parses the file; at run time parsing happens only on a cache
			// miss.
			xmldoc = new XmlDocument();
			xmldoc.Load(pathToXml);
			PollDetails result = new PollDetails(xmldoc);

			// Save to the cache
			if (!isDesignTime) {
				// The file dependency evicts the entry when the XML changes, so edits show up on
				// the next request.
				CacheDependency cacheDependency = new CacheDependency(pathToXml);
				Context.Cache.Insert(pathToXml, result, cacheDependency);
			}

			return result;
		}

		// Determine the number of votes for each choice

		private SortedList GetPollResults()
		{
			// Returned empty at design time when no ConnectionString is set, so the preview shows
			// zero counts.
			SortedList choiceResults = new SortedList();

			// Load from cache if available
			if (!isDesignTime && Context.Cache[polldetails.Name] != null)
				return (SortedList)Context.Cache[polldetails.Name];

			// Construct the database connection
			SqlConnection dbConnection = null;
			// An explicit ConnectionString wins; otherwise, at run time, the app setting named by
			// the poll's connectionAppSettingKey supplies it.
			if (dbConnectionString != null)
				dbConnection = new SqlConnection(dbConnectionString);
			else if (!isDesignTime)
				dbConnection = new SqlConnection(ConfigurationSettings.AppSettings[polldetails.ConnectionAppSettingKey]);
			else
				return choiceResults;

			// Construct the command to retrieve the counts
			SqlCommand sqlCommand = new SqlCommand("GetVoteCount", dbConnection);
			sqlCommand.CommandType = CommandType.StoredProcedure;
			SqlParameter sqlParameter;
			sqlParameter = sqlCommand.Parameters.Add(new SqlParameter("@PollName", SqlDbType.NVarChar, 128));
			sqlParameter.Value = polldetails.Name;

			// Run the command
			dbConnection.Open();
			// CloseConnection ties the connection to the reader, so rs.Close also closes
			// dbConnection.
			SqlDataReader rs = sqlCommand.ExecuteReader(CommandBehavior.CloseConnection);

			// Store results in a SortedList object
			while(rs.Read()) {
				// Each row must carry a Vote string matching a choice key and an int VoteCount; a
				// repeated Vote value makes Add throw.
				choiceResults.Add((string)rs["Vote"], (int)rs["VoteCount"]);
			}
			rs.Close();

			// Save to the cache
			if (!isDesignTime)
				Context.Cache.Insert(polldetails.Name, choiceResults);

			// The cached list has no dependency or expiration, so later requests read it and its
			// in-place increments instead of the database.
			return choiceResults;
		}

		// Build UI depending on the state of the control

		protected override void CreateChildControls()
		{
			// The designer builds its view through RenderAtDesignTime instead.
			if (isDesignTime)
				return;

			// has the user NOT voted?
			if (this.cookie == null) {
				HasNotVoted();

				// or has the user voted but multiple votes are possible
			} else if (allowMultipleVotes) {
				HasNotVoted();

				// or has the user voted
			} else {
				// show results
				HasVoted(cookie.Value);
			}
		}

		/// <summary>
		/// Builds a three-row table: the question, a radio list with one item per choice (label as
		/// text, key as value) and a vote button wired to VoteButtonClick.
		/// </summary>
		protected void HasNotVoted()
		{
			Table table = new Table();

			TableRow questionTableRow = new TableRow();
			TableRow itemsTableRow = new TableRow();
			TableRow buttonTableRow = new TableRow();

			TableCell questionTableCell = new TableCell();
			TableCell itemsTableCell = new TableCell();
			TableCell buttonTableCell = new TableCell();

			Button voteButton = new Button();
			// Kept in a field so VoteButtonClick can read the selected item on postback.
			radioButtonList = new RadioButtonList();

			// wire up the event handler
			voteButton.Click += new EventHandler(VoteButtonClick);

			// build the question table cell
			questionTableCell.Text = polldetails.Question;
			questionTableRow.ControlStyle.CopyFrom(questionStyle);
			questionTableRow.Cells.Add(questionTableCell);
			table.Rows.Add(questionTableRow);

			// build the choices table cell
			radioButtonList.ControlStyle.CopyFrom(itemStyle);
			foreach(string key in polldetails.Choices.Keys) {
				radioButtonList.Items.Add(new ListItem((string)polldetails.Choices[key], key));
			}
			itemsTableCell.Controls.Add(radioButtonList);
			itemsTableRow.Cells.Add(itemsTableCell);
			table.Rows.Add(itemsTableRow);

			// build the button table cell
			voteButton.Text = buttonText;
			voteButton.ControlStyle.CopyFrom(buttonStyle);
			buttonTableCell.Controls.Add(voteButton);
			buttonTableRow.Cells.Add(buttonTableCell);
			table.Rows.Add(buttonTableRow);

			// group the elements together in a user interface
			Controls.Add(table);
		} // HasNotVoted

		/// <summary>
		/// Builds a three-column table: the question, one row per choice with its label, bar and
		/// percentage, then the voter's choice and the total.
		/// </summary>
		protected void HasVoted(string votedFor)
		{
			int subTotal = 0;

			Table table = new Table();

			TableRow questionTableRow = new TableRow();
			TableRow whoVotedTableRow = new TableRow();
			TableRow totalTableRow = new TableRow();

			TableCell questionTableCell = new TableCell();
			TableCell whoVotedTableCell = new TableCell();
			TableCell totalResultTableCell = new TableCell();

			// Hide table borders
			table.BorderWidth = 0;

			// build the question table cell
			questionTableCell.Text = polldetails.Question;
			questionTableCell.ColumnSpan = 3;
			questionTableCell.ControlStyle.CopyFrom(questionStyle);
			questionTableRow.Cells.Add(questionTableCell);
			table.Rows.Add(questionTableRow);

			// Sum up the votes for all options
			foreach(string voteName in pollresults.Keys) {
				// The total counts every row returned by the database, including Vote keys that
				// match no listed choice.
				subTotal += (int)pollresults[voteName];
			}

			// Build a control for each choice
			foreach(string key in polldetails.Choices.Keys) {
				double percentageVoted = 0;
				int numVotedFor = 0;
				TableRow choicesTableRow = new TableRow();
				TableCell progressTableCell = new TableCell();
				TableCell percentageTableCell = new TableCell();
				TableCell choicesTableCell = new TableCell();
				ProgressBar progressBar = new ProgressBar();

				// accommodate results without a value
				if (pollresults[key] != null)
					numVotedFor = (int)pollresults[key];
				// Example: 3 of 12 votes gives 25.0. With no votes at all, 0 divided by 0 gives
				// NaN, which is handled below.
				percentageVoted = ((double)numVotedFor / subTotal) * 100;

				// build the choices table cell
				choicesTableCell.Text = polldetails.Choices[key] + ": ";
				choicesTableCell.VerticalAlign = VerticalAlign.Top;
				choicesTableCell.ControlStyle.CopyFrom(itemStyle);
				choicesTableCell.Wrap = false;

				// build the progress bar table cell
				progressBar.PercentageOfProgress = (int)percentageVoted;
				progressBar.BackColor = BarBackColor;
				progressBar.ForeColor = BarForeColor;
				progressTableCell.Controls.Add(progressBar);
				progressTableCell.HorizontalAlign = HorizontalAlign.Right;
				progressTableCell.VerticalAlign = VerticalAlign.Top;
				progressTableCell.Width = 100;

				// build the percentage table cell
				if (Double.IsNaN(percentageVoted) || percentageVoted == 0) {
					percentageTableCell.Text = "(0%)";
				} else {
					percentageTableCell.Text = "(" + percentageVoted.ToString("##.#") + "%)";
				}
				percentageTableCell.HorizontalAlign = HorizontalAlign.Left;
				percentageTableCell.VerticalAlign = VerticalAlign.Top;
				percentageTableCell.ControlStyle.CopyFrom(itemStyle);

				// render the elements as a table row
				choicesTableRow.Cells.Add(choicesTableCell);
				choicesTableRow.Cells.Add(progressTableCell);
				choicesTableRow.Cells.Add(percentageTableCell);
				table.Rows.Add(choicesTableRow);
			}

			// build the who voted table cell
			whoVotedTableCell.ColumnSpan = 3;
			whoVotedTableCell.HorizontalAlign = HorizontalAlign.Right;
			whoVotedTableCell.ControlStyle.CopyFrom(itemStyle);
			// At run time votedFor indexes Choices; a key missing from the poll gives null, which
			// shows as an empty bold name.
			if (isDesignTime)
				whoVotedTableCell.Text = "Your vote:";
			else
				whoVotedTableCell.Text = "Your vote: <b>" + polldetails.Choices[votedFor] + "</b>";
			whoVotedTableRow.Cells.Add(whoVotedTableCell);
			table.Rows.Add(whoVotedTableRow);

			// build the total results table cell
			totalResultTableCell.Text = "Total votes: <b>" + subTotal + "</b>";
			totalResultTableCell.ControlStyle.CopyFrom(itemStyle);
			totalResultTableCell.ColumnSpan = 3;
			totalResultTableCell.HorizontalAlign = HorizontalAlign.Right;
			totalTableRow.Cells.Add(totalResultTableCell);
			table.Rows.Add(totalTableRow);

			// aggregate the controls together for rendering a user interface
			Controls.Add(table);
		} // HasVoted

		// event handlers

		private void VoteButtonClick(object sender, EventArgs e)
		{
			// With nothing selected, the click does nothing and the form stays as built.
			if (radioButtonList.SelectedItem == null)
				return;

			// Construct the command to update the count
			SqlConnection dbConnection = new SqlConnection(dbConnectionString != null ? dbConnectionString : ConfigurationSettings.AppSettings[polldetails.ConnectionAppSettingKey]);
			SqlCommand sqlCommand = new SqlCommand("IncrementPoll", dbConnection);
			sqlCommand.CommandType = CommandType.StoredProcedure;
			SqlParameter sqlParameter = sqlCommand.Parameters.Add(new SqlParameter("@PollName", SqlDbType.NVarChar, 128));
			sqlParameter.Value = polldetails.Name;
			sqlParameter = sqlCommand.Parameters.Add(new SqlParameter("@Vote", SqlDbType.Char));
			// The item value is the choice key, the same key the counts and the cookie use.
			sqlParameter.Value =  radioButtonList.SelectedItem.Value;

			// Run the command
			dbConnection.Open();
			sqlCommand.ExecuteNonQuery();
			dbConnection.Close();

			// Increment the count even without requerying the database
			if (pollresults[radioButtonList.SelectedItem.Value] == null)
				pollresults[radioButtonList.SelectedItem.Value] = 1;
			else
				pollresults[radioButtonList.SelectedItem.Value] = (int)pollresults[radioButtonList.SelectedItem.Value] + 1;

			// store in a cookie so that a revote can't occur (only if multiple votes not allowed)
			string cookieName = "ASPNETPoll_" + polldetails.Name;
			Context.Response.Clear();
			// The cookie lasts twelve hours and holds the choice key. It is written even when
			// multiple votes are allowed, in which case CreateChildControls ignores it.
			Context.Response.Cookies[cookieName].Expires = DateTime.Now.AddHours(12);
			Context.Response.Cookies[cookieName].Value = radioButtonList.SelectedItem.Value;

			// Clearing and rebuilding swaps the form for the results in the same response, using
			// counts that already include this vote.
			Controls.Clear();
			HasVoted(radioButtonList.SelectedItem.Value);
		} // VoteButtonClick
	} // Vote
}
