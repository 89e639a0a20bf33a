/*
 * Builds minimal .xlsx packages by hand as zip archives of Open XML parts, and reads parts of
 * saved packages back as XML for assertions. Create lays out the parts in a dictionary from part
 * name to content, adds the pivot tables in a loop, then writes every entry in one pass.
 * Relationships produces each .rels part. Read, Core and PivotRefreshed open the zip again on each
 * call. Test parallelization is turned off for the whole assembly because the tests share static
 * settings, console output and the process count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExcelRefresh.Tests
{
	/// <summary>
	/// Makes the workbooks the tests refresh, and reads them back. Connections: 1 the data model
	/// (none when model is null), 2 OLE DB "Sales", 3 ODBC "Orders", 4 web "Rates". On sheet
	/// "Data", the query tables Rates, SalesTable (OLE DB) and OldRates (refresh disabled), and
	/// the pivot tables Summary and Manual, last refreshed in 2000, and Totals, half a minute ago.
	/// </summary>
	static class TestWorkbook
	{
		/// <summary>
		/// The SpreadsheetML namespace, used as the default namespace of every workbook part
		/// written here.
		/// </summary>
		const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
		/// <summary>
		/// Ends in a slash so a relationship type name can be appended directly. The workbook's r:
		/// prefix trims the slash off.
		/// </summary>
		const string Related = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

		/// <summary>
		/// Summary and Manual are created with this date, so a later date proves a refresh and an
		/// equal one proves there was none.
		/// </summary>
		public static readonly DateTime LongAgo = new DateTime(2000, 1, 1);

		public static string NewFolder()
		{
			// Each call gets a new GUID-named folder under the temp path, so no two tests share
			// files.
			var folder = Path.Combine(Path.GetTempPath(), "ExcelRefresh.Tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// A null model leaves out connection 1, and odbc becomes the Orders connection string, so
		/// tests can make either refresh fail.
		/// </summary>
		public static string Create(string path, string model = "Data Source=$Embedded$;Initial Catalog=Sales Model", string odbc = "DSN=Orders")
		{
			var parts = new Dictionary<string, string>
			{
				{ "[Content_Types].xml", "<Types xmlns='http://schemas.openxmlformats.org/package/2006/content-types'><Default Extension='xml' ContentType='application/xml'/></Types>" },
				{ "_rels/.rels", Relationships("officeDocument", "xl/workbook.xml", "metadata/core-properties", "docProps/core.xml") },
				{ "docProps/core.xml", "<cp:coreProperties xmlns:cp='http://schemas.openxmlformats.org/package/2006/metadata/core-properties'><cp:contentStatus>Final</cp:contentStatus></cp:coreProperties>" },
				{ "xl/workbook.xml", "<workbook xmlns='" + Main + "' xmlns:r='" + Related.TrimEnd('/') + "'><sheets><sheet name='Data' sheetId='1' r:id='rId1'/></sheets></workbook>" },
				{ "xl/_rels/workbook.xml.rels", Relationships("worksheet", "worksheets/sheet1.xml", "connections", "connections.xml") },
				{ "xl/connections.xml", "<connections xmlns='" + Main + "'>"
					+ (model == null ? "" : "<connection id='1' name='ThisWorkbookDataModel' type='5'><dbPr connection='" + model + "'/></connection>")
					+ "<connection id='2' name='Sales' type='5'><dbPr connection='Provider=SQLOLEDB;Data Source=sales'/></connection>"
					+ "<connection id='3' name='Orders' type='1'><dbPr connection='" + odbc + "'/></connection>"
					+ "<connection id='4' name='Rates' type='4'><webPr url='http://localhost/rates'/></connection></connections>" },
				{ "xl/worksheets/sheet1.xml", "<worksheet xmlns='" + Main + "'/>" },
				{ "xl/worksheets/_rels/sheet1.xml.rels", Relationships(
					"queryTable", "../queryTables/queryTable1.xml", "queryTable", "../queryTables/queryTable2.xml", "queryTable", "../queryTables/queryTable3.xml",
					"pivotTable", "../pivotTables/pivotTable1.xml", "pivotTable", "../pivotTables/pivotTable2.xml", "pivotTable", "../pivotTables/pivotTable3.xml") },
				{ "xl/queryTables/queryTable1.xml", "<queryTable xmlns='" + Main + "' name='Rates' connectionId='4'/>" },
				{ "xl/queryTables/queryTable2.xml", "<queryTable xmlns='" + Main + "' name='SalesTable' connectionId='2'/>" },
				{ "xl/queryTables/queryTable3.xml", "<queryTable xmlns='" + Main + "' name='OldRates' connectionId='4' disableRefresh='1'/>" },
			};
			var pivots = new[] { "Summary", "Totals", "Manual" };
			// i starts at 1 so part names match what PivotRefreshed(path, i) reads: 1 is Summary,
			// 2 is Totals and 3 is Manual.
			for (var i = 1; i <= pivots.Length; i++)
			{
				// Only Totals is recent, 30 seconds old, so a refresh that skips anything
				// refreshed within the last minute leaves it alone.
				var refreshed = pivots[i - 1] == "Totals" ? DateTime.Now.AddSeconds(-30) : LongAgo;
				parts["xl/pivotTables/pivotTable" + i + ".xml"] = "<pivotTableDefinition xmlns='" + Main + "' name='" + pivots[i - 1] + "'/>";
				parts["xl/pivotTables/_rels/pivotTable" + i + ".xml.rels"] = Relationships("pivotCacheDefinition", "../pivotCache/pivotCacheDefinition" + i + ".xml");
				// refreshedDate is written as the OLE Automation double from ToOADate, and
				// PivotRefreshed reads it back with FromOADate.
				parts["xl/pivotCache/pivotCacheDefinition" + i + ".xml"] = "<pivotCacheDefinition xmlns='" + Main + "' refreshedDate='" + refreshed.ToOADate() + "'/>";
			}

			// ZipFile.Open in Create mode needs the folder to exist, and the path may include
			// subfolders such as Reports or sub.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (var package = ZipFile.Open(path, ZipArchiveMode.Create))
				foreach (var part in parts)
					using (var writer = new StreamWriter(package.CreateEntry(part.Key).Open(), Encoding.UTF8))
						writer.Write(part.Value);
			return path;
		}

		static string Relationships(params string[] typesAndTargets)
		{
			// Arguments pair up as type then target, and ids count up from rId1. Types starting
			// with metadata get the package relationships namespace, and the rest get Related. For
			// example, ("worksheet", "worksheets/sheet1.xml") becomes Id rId1 with Type Related +
			// "worksheet".
			var relationships = Enumerable.Range(0, typesAndTargets.Length / 2)
				.Select(i => string.Format("<Relationship Id='rId{0}' Type='{1}{2}' Target='{3}'/>", i + 1,
					typesAndTargets[2 * i].StartsWith("metadata") ? "http://schemas.openxmlformats.org/package/2006/relationships/" : Related,
					typesAndTargets[2 * i], typesAndTargets[2 * i + 1]));
			return "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'>" + string.Concat(relationships) + "</Relationships>";
		}

		public static XDocument Read(string path, string part)
		{
			// GetEntry returns null for a part the package lacks, so asking for one throws. The
			// XML is fully loaded before the using block closes the zip.
			using (var package = ZipFile.OpenRead(path))
				return XDocument.Load(package.GetEntry(part).Open());
		}

		/// <summary>
		/// A core property by its element's name, such as description (Comments).
		/// </summary>
		public static string Core(string path, string name)
		{
			// Matches on local name only, so namespace prefixes don't matter. A missing element
			// gives "", and a repeated one makes SingleOrDefault throw.
			return Read(path, "docProps/core.xml").Root.Elements().Where(e => e.Name.LocalName == name).Select(e => e.Value).SingleOrDefault() ?? "";
		}

		public static DateTime PivotRefreshed(string path, int pivot)
		{
			// If refreshedDate is missing, the explicit double cast on the null attribute throws.
			return DateTime.FromOADate((double)Read(path, "xl/pivotCache/pivotCacheDefinition" + pivot + ".xml").Root.Attribute("refreshedDate"));
		}

		/// <summary>
		/// The processes standing for EXCEL.EXE.
		/// </summary>
		public static int ExcelProcesses()
		{
			// Counted by process name. Tests compare the value before and after a refresh, so only
			// a change in the count matters.
			return Process.GetProcessesByName("sleep").Length;
		}
	}
}
