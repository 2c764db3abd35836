// Stand-in for the CASTaglist.dll wrapper: the CAS calls UpgradeOldFAXability makes (StartUp,
// ShutDown, OldBufferToTaglist, DumpTagListToXMLString, Delete), compiled into 004. It reads an
// old taglist buffer in its own simple format, below, and dumps it as XML.
//
// Old buffer format (the stand-in's own): UTF-8 text, one item a line ("\r\n" or "\n").
//   line 1              CAS20
//   BEGIN_SECTION       opens a nested section (dumped as a <BEGIN_SECTION> element)
//   END_SECTION         closes it
//   TAG<tab>TYPE<tab>VALUE
//                       a tag; TYPE is a CAS_DATA_TYPE number (TalriVia/ConstsEnums.cs): 1 STRING,
//                       2 INT, 6 TAGID (VALUE is a tag name), 8193 DWORD. VALUE runs to the end
//                       of the line.
//   Empty lines are skipped. Any other line, another type, a value that does not parse or an
//   unbalanced section makes OldBufferToTaglist return null.
//
// Dump: <ROOT> holds the tags in order as <TAG>VALUE</TAG>, sections as nested <BEGIN_SECTION>;
// unless no_debug, the root starts with <DEBUG> entries (tag and section counts). No XML header.
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace TalriVia
{
    class CASTAGLIST
    {
        public List<KeyValuePair<string, object>> items = new List<KeyValuePair<string, object>>(); // value: string, int, uint or a CASTAGLIST section
    }

    static class CAS
    {
        public struct DUMP_OPTIONS
        {
            public bool no_debug;
        }

        public static bool StartUp(string dll_name) { return true; }

        public static void ShutDown() { }

        public static void Delete(CASTAGLIST tl) { if (tl != null) tl.items.Clear(); }

        public static CASTAGLIST OldBufferToTaglist(byte[] buffer)
        {
            string[] lines = Encoding.UTF8.GetString(buffer).Replace("\r\n", "\n").Split('\n');
            if (lines[0].TrimStart('\uFEFF') != "CAS20")
                return null;
            var stack = new Stack<CASTAGLIST>();
            stack.Push(new CASTAGLIST());
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0)
                    continue;
                if (line == "BEGIN_SECTION")
                {
                    var section = new CASTAGLIST();
                    stack.Peek().items.Add(new KeyValuePair<string, object>(line, section));
                    stack.Push(section);
                    continue;
                }
                if (line == "END_SECTION")
                {
                    if (stack.Count == 1)
                        return null;
                    stack.Pop();
                    continue;
                }
                string[] f = line.Split(new[] { '\t' }, 3);
                int type, n;
                uint u;
                object value;
                if (f.Length != 3 || f[0].Length == 0 || !int.TryParse(f[1], out type))
                    return null;
                switch (type)
                {
                    case CAS_DATA_TYPE.STRING: value = f[2]; break;
                    case CAS_DATA_TYPE.TAGID: value = f[2]; if (f[2].Length == 0) return null; break;
                    case CAS_DATA_TYPE.INT: if (!int.TryParse(f[2], out n)) return null; value = n; break;
                    case CAS_DATA_TYPE.DWORD: if (!uint.TryParse(f[2], out u)) return null; value = u; break;
                    default: return null;
                }
                stack.Peek().items.Add(new KeyValuePair<string, object>(f[0], value));
            }
            return stack.Count == 1 ? stack.Pop() : null;
        }

        public static string DumpTagListToXMLString(CASTAGLIST tl, string root_name, ref DUMP_OPTIONS options)
        {
            var sb = new StringBuilder();
            using (var w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                w.WriteStartElement(root_name);
                if (!options.no_debug)
                {
                    int tags = 0, sections = 0;
                    count(tl, ref tags, ref sections);
                    w.WriteElementString("DEBUG", "Tags: " + tags);
                    w.WriteElementString("DEBUG", "Sections: " + sections);
                }
                write(w, tl);
                w.WriteEndElement();
            }
            return sb.ToString();
        }

        static void count(CASTAGLIST tl, ref int tags, ref int sections)
        {
            foreach (var item in tl.items)
            {
                var section = item.Value as CASTAGLIST;
                if (section == null) tags++;
                else { sections++; count(section, ref tags, ref sections); }
            }
        }

        static void write(XmlWriter w, CASTAGLIST tl)
        {
            foreach (var item in tl.items)
            {
                w.WriteStartElement(item.Key);
                var section = item.Value as CASTAGLIST;
                if (section != null) write(w, section);
                else w.WriteString(item.Value.ToString());
                w.WriteEndElement();
            }
        }
    }
}
