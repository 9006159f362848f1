/*
 * Adds and removes CSS class names on server controls, through WebControl.CssClass or an
 * HtmlControl's class attribute, using shared string helpers that treat the class list as
 * space-separated tokens. Hiding is done by adding the CssHide class. The tree helpers walk
 * TreeView node collections recursively to collect checked nodes, either as path strings or as
 * Guids parsed from node values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace Prirador.SharePoint.FileCopyMove
{
	///Add helper methods to all standard controls
	public static class WebControlExtensions
	{
		public const string CssHide = "vsHide";
		private static readonly char[] separator = new[] {' '};

		private static string AddClassToString(string classString, string cssClass)
		{
			// Appends only when the token is absent and otherwise leaves the string unchanged: "a
			// b" plus "c" gives "a b c", while "a b" plus "b" stays "a b".
			if (string.IsNullOrEmpty(classString))
				classString = cssClass;
			else if (!classString.Split(separator, StringSplitOptions.RemoveEmptyEntries).Contains(cssClass))
				classString += (" " + cssClass);
			return classString;
		}

		private static string RemoveClassFromString(string classString, string cssClass)
		{
			// Removes only the first matching token and rejoins the rest with single spaces, so "a
			// b c" minus "b" gives "a c". If the token is missing, the original string is returned
			// untouched.
			if (!string.IsNullOrEmpty(classString))
			{
				var classes = classString.Split(separator, StringSplitOptions.RemoveEmptyEntries).ToList();
				int index = classes.IndexOf(cssClass);
				if(index > -1)
				{
					classes.RemoveAt(index);
					classString = string.Join(" ", classes);
				}
			}
			return classString;
		}

		public static void AddClass(this WebControl control, string cssClass)
		{
			control.CssClass = AddClassToString(control.CssClass, cssClass);
		}

		public static void RemoveClass(this WebControl control, string cssClass)
		{
			control.CssClass = RemoveClassFromString(control.CssClass, cssClass);
		}

		public static void Hide(this WebControl control)
		{
			// Hiding adds a class instead of setting Visible, so the control is still rendered to
			// the page.
			control.AddClass(CssHide);
		}


		public static void AddClass(this HtmlControl control, string cssClass)
		{
			var cssClassAttr = control.Attributes["class"];
			control.Attributes["class"] = AddClassToString(cssClassAttr, cssClass);
		}

		public static void RemoveClass(this HtmlControl control, string cssClass)
		{
			var cssClassAttr = control.Attributes["class"];
			control.Attributes["class"] = RemoveClassFromString(cssClassAttr, cssClass);
		}

		public static void Hide(this HtmlControl control)
		{
			control.AddClass(CssHide);
		}

		public static List<string> GetPaths(this TreeNodeCollection nodes)
		{
			var pathStrings = new List<string>();

			foreach (TreeNode node in nodes)
			{
				pathStrings.AddRange(node.GetPathItems());
			}

			return pathStrings;
		}

		public static List<string> GetPathItems(this TreeNode node, string parentPath = "")
		{
			var pathsItems = new List<string>();

			// Children receive this node's path only when it is checked and get an empty parent
			// path otherwise, so a path restarts below an unchecked node. Child results come
			// before the node's own entry: with checked top-level "A" and checked child "B", the
			// result is "/A/B" then "/A". With "A" unchecked, "B" yields plain "B".
			string path = parentPath + "/" + node.Text;

			if (node.ChildNodes.Count > 0)
			{
				foreach (TreeNode childNode in node.ChildNodes)
				{
					pathsItems.AddRange(childNode.GetPathItems(node.Checked ? path : ""));
				}
			}

			if (node.Checked && !string.IsNullOrWhiteSpace(node.Text))
				pathsItems.Add(node.Parent == null || node.Parent.Checked ? path : node.Text);

			return pathsItems;
		}

		public static List<Guid> Flatten(this TreeNodeCollection nodes)
		{
			var guids = new List<Guid>();

			foreach (TreeNode node in nodes)
			{
				guids.AddRange(node.FlattenItems());
			}

			return guids;
		}

		public static List<Guid> FlattenItems(this TreeNode node)
		{
			var result = new List<Guid>();

			// node.Value must parse as a Guid or the constructor throws. A checked node with a
			// non-empty id is taken and its children are skipped; otherwise the children are
			// searched, so a checked parent returns only the parent's id.
			Guid uid = new Guid(node.Value);

			if (node.Checked && !uid.Equals(Guid.Empty))
			{
				result.Add(uid);
			}
			else if (node.ChildNodes.Count > 0)
			{
				foreach (TreeNode childNode in node.ChildNodes)
				{
					result.AddRange(childNode.FlattenItems());
				}
			}

			return result;
		}
	}
}
