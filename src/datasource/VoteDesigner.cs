/*
 * Supplies the designer preview by having the hosted Vote control rebuild its children before the
 * base designer renders them.
 */
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.Design;
using Microsoft;

namespace Microsoft
{
	public class VoteDesigner: ControlDesigner
	{
		public override string GetDesignTimeHtml()
		{
			Vote control = (Vote)Component;
			control.RenderAtDesignTime();

			return base.GetDesignTimeHtml();
		}
	}
}
