// Stand-in for the maker's Dorvara.Modeling library, which no registry serves: only the members
// that Dorvara.Gui calls.
using System;
using System.Xml.XPath;

namespace Dorvara.Modeling.Attributes
{
	/// <summary>Marks a control that a host may plug in.</summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class PluggableAttribute : Attribute
	{
	}
}

namespace Dorvara.Modeling.XPath
{
	public static class Extensions
	{
		/// <summary>True when the text compiles as an XPath expression.</summary>
		public static bool IsXPathValid(this string xpath)
		{
			try
			{
				XPathExpression.Compile(xpath);
				return true;
			}
			catch (XPathException)
			{
				return false;
			}
			catch (ArgumentException)
			{
				return false;
			}
		}
	}
}
