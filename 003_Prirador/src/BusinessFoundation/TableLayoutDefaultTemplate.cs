/*
 * Empty fallback template that adds no controls to an item.
 */
using System.Web.UI;
namespace Prirador.BusinessFoundation
{
    public class TableLayoutDefaultTemplate : ITemplate
	{
        public void InstantiateIn(Control container)
		{
		}
    }
}
