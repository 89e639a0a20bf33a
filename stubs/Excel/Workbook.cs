// Stand-in for Excel's Workbook (see Application.cs): the .xlsx package is read when the
// workbook opens; Save writes the parts back, those it changed and the rest as they were.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Excel
{
	public class Workbook
	{
		internal static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
		static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
		static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
		static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
		static readonly XNamespace Core = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
		static readonly XNamespace DC = "http://purl.org/dc/elements/1.1/";
		static readonly XNamespace Custom = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
		static readonly XNamespace VT = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";

		readonly Dictionary<string, byte[]> _parts = new Dictionary<string, byte[]>();
		readonly Dictionary<string, XDocument> _documents = new Dictionary<string, XDocument>();
		readonly List<WorkbookConnection> _connections;
		readonly List<Worksheet> _worksheets;
		FileStream _file;

		internal Workbook(string filename)
		{
			FullName = Path.GetFullPath(filename);
			ReadOnly = (File.GetAttributes(FullName) & FileAttributes.ReadOnly) != 0;
			try
			{
				// Held open for writing until the workbook closes, so a second open is read-only.
				_file = ReadOnly ? null : new FileStream(FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
			}
			catch (IOException)
			{
				ReadOnly = true;
			}
			_file = _file ?? new FileStream(FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			using (var package = new ZipArchive(_file, ZipArchiveMode.Read, true))
				foreach (var entry in package.Entries)
					using (var content = new MemoryStream())
					{
						entry.Open().CopyTo(content);
						_parts[entry.FullName] = content.ToArray();
					}

			var workbookPart = Related("", "officeDocument").Single().Value;
			_connections = Related(workbookPart, "connections")
				.SelectMany(part => Part(part.Value).Root.Elements(Main + "connection"))
				.Select(element => new WorkbookConnection(element))
				.ToList();
			var sheetParts = Related(workbookPart, "worksheet").ToDictionary(part => part.Key, part => part.Value);
			_worksheets = Part(workbookPart).Root.Element(Main + "sheets").Elements(Main + "sheet")
				.Select(sheet => new Worksheet(this, (string)sheet.Attribute("name"), sheetParts[(string)sheet.Attribute(R + "id")]))
				.ToList();
		}

		public string FullName { get; private set; }

		public string Name { get { return Path.GetFileName(FullName); } }

		public bool ReadOnly { get; private set; }

		public string Comments
		{
			get { return (string)BuiltinDocumentProperties["Comments"].Value; }
			set { BuiltinDocumentProperties["Comments"].Value = value; }
		}

		public DocumentProperties BuiltinDocumentProperties
		{
			get { return new DocumentProperties(Part(Related("", "core-properties").Single().Value).Root); }
		}

		/// <summary>
		/// The custom properties part, made when the workbook has none yet.
		/// </summary>
		public object CustomDocumentProperties
		{
			get
			{
				var part = Related("", "custom-properties").Select(related => related.Value).SingleOrDefault();
				if (part == null)
				{
					part = "docProps/custom.xml";
					_parts[part] = null;
					_documents[part] = new XDocument(new XElement(Custom + "Properties", new XAttribute(XNamespace.Xmlns + "vt", VT)));
					Part("[Content_Types].xml").Root.Add(new XElement(ContentTypes + "Override",
						new XAttribute("PartName", "/" + part),
						new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.custom-properties+xml")));
					Part("_rels/.rels").Root.Add(new XElement(PackageRelationships + "Relationship",
						new XAttribute("Id", "rIdCustomProperties"),
						new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/custom-properties"),
						new XAttribute("Target", part)));
				}
				return new CustomProperties(Part(part).Root);
			}
		}

		/// <summary>
		/// A plain list here, without the Count, Item and Add that Excel's Connections collection
		/// offers.
		/// </summary>
		public IEnumerable Connections { get { return _connections; } }

		public IEnumerable Worksheets { get { return _worksheets; } }

		public void Save()
		{
			if (ReadOnly)
				throw new COMException("'" + Name + "' is read-only; it can only be saved under another name");
			_file.SetLength(0);
			Write(_file);
		}

		/// <summary>
		/// Writes the workbook to the file, which it then is.
		/// </summary>
		public void SaveAs(object Filename, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange)
		{
			var path = Path.GetFullPath((string)Filename);
			var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
			Write(file);
			_file.Dispose();
			_file = file;
			FullName = path;
			ReadOnly = false;
		}

		public void SaveCopyAs(object Filename)
		{
			using (var file = new FileStream((string)Filename, FileMode.Create))
				Write(file);
		}

		public void Close(object SaveChanges = null)
		{
			if (true.Equals(SaveChanges))
				Save();
			_file.Dispose();
		}

		internal WorkbookConnection Connection(string id)
		{
			return _connections.SingleOrDefault(connection => connection.Id == id);
		}

		/// <summary>
		/// The parsed part, or null when the package has no such part.
		/// </summary>
		internal XDocument Part(string name)
		{
			XDocument document;
			if (!_documents.TryGetValue(name, out document) && _parts.ContainsKey(name))
				_documents[name] = document = XDocument.Load(new MemoryStream(_parts[name]));
			return document;
		}

		/// <summary>
		/// The id and part name of each relationship of the given type that the part has.
		/// </summary>
		internal IEnumerable<KeyValuePair<string, string>> Related(string part, string type)
		{
			var folder = part.Substring(0, part.LastIndexOf('/') + 1);
			var relationships = Part(folder + "_rels/" + part.Substring(folder.Length) + ".rels");
			if (relationships == null)
				return Enumerable.Empty<KeyValuePair<string, string>>();
			return from relationship in relationships.Root.Elements(PackageRelationships + "Relationship")
				   where ((string)relationship.Attribute("Type")).EndsWith("/" + type)
				   let target = new Uri(new Uri("http://package/" + folder), (string)relationship.Attribute("Target"))
				   select new KeyValuePair<string, string>((string)relationship.Attribute("Id"), Uri.UnescapeDataString(target.AbsolutePath).Substring(1));
		}

		void Write(Stream file)
		{
			using (var package = new ZipArchive(file, ZipArchiveMode.Create, true))
				foreach (var part in _parts)
					using (var content = package.CreateEntry(part.Key).Open())
					{
						XDocument document;
						if (_documents.TryGetValue(part.Key, out document))
							document.Save(content);
						else
							content.Write(part.Value, 0, part.Value.Length);
					}
			file.Flush();
		}

		/// <summary>
		/// The core properties the suite uses, by their names in Excel.
		/// </summary>
		public class DocumentProperties
		{
			static readonly Dictionary<string, XName> Names = new Dictionary<string, XName>
			{
				{ "Comments", DC + "description" },
				{ "Content Status", Core + "contentStatus" }
			};

			readonly XElement _properties;

			internal DocumentProperties(XElement properties)
			{
				_properties = properties;
			}

			/// <summary>
			/// Only "Comments" and "Content Status" are known here, and any other name throws
			/// KeyNotFoundException, where Excel offers all of its built-in properties by name.
			/// </summary>
			public DocumentProperty this[object Index] { get { return new DocumentProperty(_properties, Names[(string)Index]); } }
		}

		public class DocumentProperty
		{
			readonly XElement _properties;
			readonly XName _name;

			internal DocumentProperty(XElement properties, XName name)
			{
				_properties = properties;
				_name = name;
			}

			public object Value
			{
				get { return (string)_properties.Element(_name) ?? string.Empty; }
				set
				{
					var element = _properties.Element(_name);
					if (element == null)
						_properties.Add(element = new XElement(_name));
					element.Value = Convert.ToString(value);
				}
			}
		}

		/// <summary>
		/// The custom document properties; text ones only.
		/// </summary>
		public class CustomProperties
		{
			readonly XElement _properties;

			internal CustomProperties(XElement properties)
			{
				_properties = properties;
			}

			/// <summary>
			/// Office also adds number, date, boolean and float properties and ones linked to
			/// content; here only unlinked text properties are taken, and any other is refused with
			/// ArgumentException.
			/// </summary>
			public CustomProperty Add(string Name, bool LinkToContent, object Type, object Value)
			{
				if (LinkToContent || Convert.ToInt32(Type) != 4)
					throw new ArgumentException("Only text properties (msoPropertyTypeString, 4) not linked to content are stood in for");
				var existing = Find(Name);
				if (existing != null)
					existing.Remove();
				var pid = _properties.Elements().Select(property => (int)property.Attribute("pid")).DefaultIfEmpty(1).Max() + 1;
				var element = new XElement(Custom + "property",
					new XAttribute("fmtid", "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}"),
					new XAttribute("pid", pid),
					new XAttribute("name", Name),
					new XElement(VT + "lpwstr", Value));
				_properties.Add(element);
				return new CustomProperty(element);
			}

			/// <summary>
			/// A name that is not defined gives null here, where Office raises an error for a
			/// custom property it does not have.
			/// </summary>
			public CustomProperty this[object Index]
			{
				get
				{
					var element = Find((string)Index);
					return element == null ? null : new CustomProperty(element);
				}
			}

			XElement Find(string name)
			{
				return _properties.Elements().FirstOrDefault(property => (string)property.Attribute("name") == name);
			}
		}
	}

	public class CustomProperty
	{
		readonly XElement _property;

		internal CustomProperty(XElement property)
		{
			_property = property;
		}

		/// <summary>
		/// Read-only here, while Office also lets the value of a custom property be set.
		/// </summary>
		public object Value { get { return _property.Elements().Single().Value; } }
	}
}
