/*
 * Renders a ProgressBar outside any page and counts the cells it draws in each colour, checking
 * how the percentage maps to coloured cells and that out-of-range percentages are clamped.
 */
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.UI;
using Xunit;

namespace Microsoft.Tests
{
	public class ProgressBarTests
	{
		// renders a bar outside any page and counts its cells in each colour
		private static void AssertCells(int percentage, int clamped, int foreCells)
		{
			ProgressBar bar = new ProgressBar();
			bar.ForeColor = Color.Red;
			bar.BackColor = Color.Green;
			bar.PercentageOfProgress = percentage;
			StringWriter html = new StringWriter();
			bar.RenderControl(new HtmlTextWriter(html));

			Assert.Equal(clamped, bar.PercentageOfProgress);
			// The bar always has 20 cells, whatever the percentage.
			Assert.Equal(20, Regex.Matches(html.ToString(), "<td").Count);
			Assert.Equal(foreCells, Regex.Matches(html.ToString(), "background-color:Red;").Count);
			Assert.Equal(20 - foreCells, Regex.Matches(html.ToString(), "background-color:Green;").Count);
		}

		[Fact]
		public void ColoursOneCellInFivePercent()
		{
			AssertCells(0, 0, 0);
			// Each cell stands for 5 percent: 47 / 5 = 9.4, and the test expects 9 coloured cells.
			AssertCells(47, 47, 9);
			AssertCells(100, 100, 20);
		}

		[Fact]
		public void ClampsToZeroToHundred()
		{
			// 150 is clamped to 100 and -5 to 0, both in the property and in the cells drawn.
			AssertCells(150, 100, 20);
			AssertCells(-5, 0, 0);
		}
	}
}
