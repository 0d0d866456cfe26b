// Stand-in for WMI's typed values and instance text: CIM types and their .NET values, and
// ManagementBaseObject.GetText as CIM-XML (the DMTF DTD form: INSTANCE, PROPERTY, VALUE),
// read back where methods take embedded instances as text.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace System.Management
{
    internal static class Cim
    {
        static readonly Dictionary<string, CimType> names = new Dictionary<string, CimType>(StringComparer.OrdinalIgnoreCase)
        {
            { "string", CimType.String }, { "boolean", CimType.Boolean }, { "bool", CimType.Boolean },
            { "uint8", CimType.UInt8 }, { "sint8", CimType.SInt8 }, { "uint16", CimType.UInt16 }, { "sint16", CimType.SInt16 },
            { "uint32", CimType.UInt32 }, { "sint32", CimType.SInt32 }, { "uint64", CimType.UInt64 }, { "sint64", CimType.SInt64 },
            { "real32", CimType.Real32 }, { "real64", CimType.Real64 }, { "datetime", CimType.DateTime }, { "char16", CimType.Char16 },
            { "ref", CimType.Reference }, { "reference", CimType.Reference }, { "object", CimType.Object }
        };

        public static CimType FromName(string name)
        {
            CimType t;
            if (!names.TryGetValue(name, out t)) throw new ManagementException("Type mismatch: " + name);
            return t;
        }

        public static string Name(CimType t)
        {
            return t == CimType.Object ? "string" : t == CimType.Reference ? "reference" : names.First(n => n.Value == t).Key;
        }

        public static Type Clr(CimType t)
        {
            switch (t)
            {
                case CimType.Boolean: return typeof(bool);
                case CimType.UInt8: return typeof(byte);
                case CimType.SInt8: return typeof(sbyte);
                case CimType.UInt16: return typeof(ushort);
                case CimType.SInt16: return typeof(short);
                case CimType.UInt32: return typeof(uint);
                case CimType.SInt32: return typeof(int);
                case CimType.UInt64: return typeof(ulong);
                case CimType.SInt64: return typeof(long);
                case CimType.Real32: return typeof(float);
                case CimType.Real64: return typeof(double);
                case CimType.Char16: return typeof(char);
                case CimType.Object: return typeof(ManagementBaseObject);
                default: return typeof(string);
            }
        }

        public static void Infer(object v, out CimType type, out bool isArray)
        {
            isArray = v is Array;
            object e = v;
            if (isArray)
            {
                Type et = v.GetType().GetElementType();
                e = et == typeof(object) ? ((Array)v).Cast<object>().FirstOrDefault(x => x != null) : null;
                if (et != typeof(object)) { type = Of(et); return; }
            }
            type = e == null ? CimType.String : Of(e.GetType());
        }

        static CimType Of(Type t)
        {
            if (typeof(ManagementBaseObject).IsAssignableFrom(t)) return CimType.Object;
            if (t == typeof(ManagementPath)) return CimType.Reference;
            if (t == typeof(DateTime) || t == typeof(TimeSpan)) return CimType.DateTime;
            if (t == typeof(decimal)) return CimType.Real64;
            foreach (CimType c in names.Values)
                if (Clr(c) == t && c != CimType.DateTime && c != CimType.Reference) return c;
            return CimType.String;
        }

        /// <summary>The value as the CIM type holds it (arrays element by element).</summary>
        public static object Convert(object v, CimType t, bool isArray)
        {
            if (v == null) return null;
            if (isArray)
            {
                IEnumerable items = v is string || !(v is IEnumerable) ? new[] { v } : (IEnumerable)v;
                object[] list = items.Cast<object>().Select(x => Convert(x, t, false)).ToArray();
                Array a = Array.CreateInstance(Clr(t), list.Length);
                Array.Copy(list, a, list.Length);
                return a;
            }
            if (v is Array) return v;
            switch (t)
            {
                case CimType.Object: return v;
                case CimType.String:
                case CimType.Reference:
                case CimType.DateTime:
                    if (v is ManagementBaseObject) return ((ManagementBaseObject)v).GetPropertyValue("__PATH");
                    if (v is ManagementPath) return ((ManagementPath)v).Path;
                    if (v is DateTime) return ManagementDateTimeConverter.ToDmtfDateTime((DateTime)v);
                    if (v is TimeSpan) return ManagementDateTimeConverter.ToDmtfTimeInterval((TimeSpan)v);
                    return Text(v);
                case CimType.Boolean:
                    return v is string ? Parse((string)v, t) : System.Convert.ToBoolean(v, CultureInfo.InvariantCulture);
                default:
                    return System.Convert.ChangeType(v, Clr(t), CultureInfo.InvariantCulture);
            }
        }

        public static object Parse(string text, CimType t)
        {
            if (t == CimType.Boolean) return text.Trim() == "1" || text.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
            return Convert(text, t, false);
        }

        /// <summary>Plain text of a value, as paths and comparisons use it.</summary>
        public static string Text(object v)
        {
            if (v is bool) return (bool)v ? "TRUE" : "FALSE";
            return System.Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static string Write(ManagementBaseObject o)
        {
            StringBuilder sb = new StringBuilder();
            using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                w.WriteStartElement("INSTANCE");
                w.WriteAttributeString("CLASSNAME", o.className);
                foreach (Prop p in o.props)
                {
                    bool reference = p.Type == CimType.Reference && !p.IsArray;
                    w.WriteStartElement(reference ? "PROPERTY.REFERENCE" : p.IsArray ? "PROPERTY.ARRAY" : "PROPERTY");
                    w.WriteAttributeString("NAME", p.Name);
                    if (!reference) w.WriteAttributeString("TYPE", Name(p.Type));
                    if (p.Type == CimType.Object) w.WriteAttributeString("EmbeddedObject", "object");
                    if (p.Value != null && p.IsArray)
                    {
                        w.WriteStartElement("VALUE.ARRAY");
                        foreach (object e in (Array)p.Value) w.WriteElementString("VALUE", ValueText(e));
                        w.WriteEndElement();
                    }
                    else if (p.Value != null) w.WriteElementString("VALUE", ValueText(p.Value));
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            return sb.ToString();
        }

        static string ValueText(object v)
        {
            return v is ManagementBaseObject ? Write((ManagementBaseObject)v) : Text(v);
        }

        public static ManagementBaseObject Read(string text)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(text);
            ManagementBaseObject o = new ManagementBaseObject(doc.DocumentElement.GetAttribute("CLASSNAME"));
            foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                Prop p = new Prop { Name = e.GetAttribute("NAME"), IsArray = e.Name == "PROPERTY.ARRAY" };
                p.Type = e.Name == "PROPERTY.REFERENCE" ? CimType.Reference
                    : e.HasAttribute("EmbeddedObject") ? CimType.Object : FromName(e.GetAttribute("TYPE"));
                Func<XmlNode, object> read = x => p.Type == CimType.Object ? Read(x.InnerText) : Parse(x.InnerText, p.Type);
                XmlNodeList values = e.SelectNodes(p.IsArray ? "VALUE.ARRAY/VALUE" : "VALUE");
                if (p.IsArray && e.SelectSingleNode("VALUE.ARRAY") != null)
                    p.Value = Convert(values.Cast<XmlNode>().Select(read).ToArray(), p.Type, true);
                else if (!p.IsArray && values.Count > 0) p.Value = read(values[0]);
                o.props.Add(p);
            }
            return o;
        }
    }
}
