// Stand-in for a document open in Office: its path and its custom document properties, which an
// Office Open XML file (.pptx, .docx, .xlsx: a zip package) keeps in its docProps/custom.xml part.
// Save writes the properties back into that part; a file that is not such a package opens with no
// properties and cannot be saved.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Core
{
    public class OfficeDocument
    {
        private const string CustomPart = "docProps/custom.xml";
        private static readonly XNamespace Properties = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
        private static readonly XNamespace VariantTypes = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";

        public OfficeDocument(string fullName)
        {
            this.FullName = Path.GetFullPath(fullName);
            try
            {
                using (var package = ZipFile.OpenRead(this.FullName))
                using (var part = package.GetEntry(CustomPart)?.Open())
                {
                    foreach (var property in part == null ? Enumerable.Empty<XElement>() : XDocument.Load(part).Root.Elements(Properties + "property"))
                    {
                        this.CustomProperties[(string)property.Attribute("name")] = property.Elements().First().Value;
                    }
                }
            }
            catch (InvalidDataException)
            {
                // Not a package: a document without custom properties.
            }
        }

        /// <summary>
        /// Raised after Save has written the document.
        /// </summary>
        public event Action Saved;

        public string FullName { get; }

        public string Name => Path.GetFileName(this.FullName);

        public string FolderPath => Path.GetDirectoryName(this.FullName);

        /// <summary>
        /// The custom document properties, by name; changes are kept in the file on Save.
        /// </summary>
        public Dictionary<string, string> CustomProperties { get; } = new Dictionary<string, string>();

        public void Save()
        {
            var xml = new XElement(Properties + "Properties", new XAttribute(XNamespace.Xmlns + "vt", VariantTypes),
                this.CustomProperties.Select((property, i) => new XElement(Properties + "property",
                    new XAttribute("fmtid", "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}"), new XAttribute("pid", i + 2), new XAttribute("name", property.Key),
                    new XElement(VariantTypes + "lpwstr", property.Value))));
            using (var package = ZipFile.Open(this.FullName, ZipArchiveMode.Update))
            {
                package.GetEntry(CustomPart)?.Delete();
                using (var part = package.CreateEntry(CustomPart).Open())
                {
                    new XDocument(xml).Save(part);
                }
            }

            this.Saved?.Invoke();
        }
    }
}
