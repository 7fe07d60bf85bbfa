/*
 * Renders a horizontal bar of twenty fixed-size table cells, where the leading cells take the
 * foreground color in proportion to a percentage. Setting the percentage clamps it to 0–100 and
 * works out how many cells to fill, at five percent per cell. Each call to Render builds a new
 * table and writes it straight to the output.
 */
namespace Microsoft {
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	[ToolboxData("<{0}:ProgressBar runat=server></{0}:ProgressBar>")]
		[DefaultProperty("Text")]
		public class ProgressBar : WebControl, INamingContainer {
			private int progress;
			private int filledCells;

			public ProgressBar()
			{
				BackColor = Color.LightGray;
				ForeColor = Color.Blue;
			}

			public override Color BackColor
			{
				get {
					return base.BackColor;
				}
				set {
					base.BackColor = value;
				}
			}

			public override Color ForeColor
			{
				get {
					return base.ForeColor;
				}
				set {
					base.ForeColor = value;
				}
			}

			public int PercentageOfProgress
			{
				get {
					return progress;
				}
				set {
					// Out-of-range input is clamped rather than rejected: 150 stores 100 and -5
					// stores 0.
					if (value > 100) {
						progress = 100;
					} else if (value < 0) {
						progress = 0;
					} else {
						progress = value;
					}

					// Integer division truncates, so 47 gives 9 filled cells, 4 gives none and 100
					// gives all 20.
					if (progress != 0)
						filledCells = progress/5;
				}
			}

			protected override void Render(HtmlTextWriter output)
			{
				// Build the Progress bar table
				Table barTable = new Table();
				TableRow barTableRow = new TableRow();
				barTable.CellPadding = 0;
				barTable.CellSpacing = 0;
				barTable.BorderWidth = 0;
				// Twenty cells of width 5 add up to the table's width of 80 only if the browser
				// shrinks them, so the cell widths and the table width are set separately.
				barTable.Width = 80;
				barTable.Rows.Add(barTableRow);
				for (int i = 0; i < 20; i++) {
					TableCell barTableCell = new TableCell();
					barTableCell.Width = 5;
					barTableCell.Height = 16;
					// Cells before filledCells use ForeColor and the rest use BackColor, so the
					// bar fills from left to right.
					if (i < filledCells)
						barTableCell.BackColor = ForeColor;
					else
						barTableCell.BackColor = BackColor;
					barTableRow.Cells.Add(barTableCell);
				}

				Controls.Add(barTable);
				barTable.RenderControl(output);
			}
		}
}
