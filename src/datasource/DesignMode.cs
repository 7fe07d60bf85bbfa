/*
 * Selects whether the design-time poll preview shows the voting form or the results.
 */
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft
{
	public enum DesignMode
	{
		Question,
		Results
	};
}
