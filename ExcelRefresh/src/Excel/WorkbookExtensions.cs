/*
 * Adds and reads a workbook's custom document properties through late binding.
 */
using Microsoft.Office.Interop.Excel;

namespace ExcelRefresh.Excel
{
	public static class WorkbookExtensions
	{
		public static void SetDocumentProperty(this Workbook book, string propertyName, string propertyValue)
		{
			dynamic properties = book.CustomDocumentProperties;
			// Not linked to content; 4 is msoPropertyTypeString.
			properties.Add(propertyName, false, 4, propertyValue);
		}

		static object GetDocumentProperty(this Workbook book, string propertyName)
		{
			dynamic properties = book.CustomDocumentProperties;
			// Looks the property up by name and returns its Value, or null when the lookup gives
			// null.
			var customProperty = properties[propertyName];
			if (customProperty != null) return customProperty.Value;
			return null;
		}
	}
}
