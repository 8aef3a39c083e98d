// Stand-in for GH_IO (Grasshopper file I/O): an archive of chunks that round-trips through XML.
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace GH_IO.Serialization
{
    public class GH_Archive
    {
        private GH_Chunk _root = new GH_Chunk("Root");

        public GH_Chunk GetRootNode => _root;

        public GH_IWriter CreateTopLevelNode(string name) => _root.CreateChunk(name);

        public bool WriteObject(string name, GH_ISerializable obj) => obj.Write(CreateTopLevelNode(name));

        public bool ReadObject(string name, GH_ISerializable obj)
        {
            var chunk = _root.FindChunk(name);
            return chunk != null && obj.Read(chunk);
        }

        public string Serialize_Xml()
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", "yes"));
            doc.AppendChild(ToXml(doc, _root, "Archive"));
            var builder = new StringBuilder();
            using (var writer = XmlWriter.Create(builder, new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize }))
                doc.Save(writer);
            return builder.ToString();
        }

        public bool Deserialize_Xml(string xml)
        {
            try
            {
                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(xml);
                _root = FromXml(doc.DocumentElement);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool WriteToFile(string path, bool overwrite, bool createBackup)
        {
            if (File.Exists(path) && !overwrite) return false;
            if (File.Exists(path) && createBackup) File.Copy(path, path + ".bak", true);
            // This stub always writes XML text, whatever the extension, while the GH_IO archive
            // picks binary or XML from the file extension.
            File.WriteAllText(path, Serialize_Xml());
            return true;
        }

        public bool ReadFromFile(string path) => File.Exists(path) && Deserialize_Xml(File.ReadAllText(path));

        private static XmlElement ToXml(XmlDocument doc, GH_Chunk chunk, string tag)
        {
            var element = doc.CreateElement(tag);
            element.SetAttribute("name", chunk.Name);
            if (chunk.Index >= 0) element.SetAttribute("index", chunk.Index.ToString());
            var items = doc.CreateElement("items");
            items.SetAttribute("count", chunk.ItemCount.ToString());
            foreach (var item in chunk.Items)
            {
                var node = doc.CreateElement("item");
                node.SetAttribute("name", item.Name);
                if (item.HasIndex) node.SetAttribute("index", item.Index.ToString());
                node.SetAttribute("type_name", item.Type.ToString());
                node.SetAttribute("type_code", ((int) item.Type).ToString());
                node.InnerText = item.ToText();
                items.AppendChild(node);
            }
            element.AppendChild(items);
            var chunks = doc.CreateElement("chunks");
            chunks.SetAttribute("count", chunk.ChunkCount.ToString());
            foreach (var child in chunk.ChildChunks)
                chunks.AppendChild(ToXml(doc, child, "chunk"));
            element.AppendChild(chunks);
            return element;
        }

        private static GH_Chunk FromXml(XmlElement element)
        {
            var chunk = new GH_Chunk(element.GetAttribute("name"), Index(element));
            foreach (XmlNode node in element.ChildNodes)
            {
                if (!(node is XmlElement group)) continue;
                foreach (XmlNode child in group.ChildNodes)
                {
                    if (!(child is XmlElement childElement)) continue;
                    if (childElement.Name == "item")
                    {
                        var type = (GH_Types) int.Parse(childElement.GetAttribute("type_code"));
                        chunk.Set(childElement.GetAttribute("name"), Index(childElement), type, GH_Item.FromText(type, childElement.InnerText));
                    }
                    else if (childElement.Name == "chunk")
                    {
                        chunk.AddChunk(FromXml(childElement));
                    }
                }
            }
            return chunk;
        }

        private static int Index(XmlElement element)
            => element.HasAttribute("index") ? int.Parse(element.GetAttribute("index")) : -1;
    }
}
