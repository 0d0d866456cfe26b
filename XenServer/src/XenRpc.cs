/*
 * Sends one XML-RPC request per invoke call to a fixed URL and turns the reply into plain .NET
 * values. invoke writes a methodCall in which every argument is a string value, posts it, and
 * loads the whole reply into an XmlDocument. It then checks for a fault before reading the single
 * return value. read walks a value element recursively, so nested arrays and structs come back as
 * nested object[] and Dictionary values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace XenServer
{
    /// <summary>
    /// A call of the XenServer management API over XML-RPC (POST to the host's root): string
    /// arguments out; strings, numbers, booleans, arrays (object[]) and structs
    /// (Dictionary&lt;string, object&gt;) back. An XML-RPC fault throws with its fault string.
    /// </summary>
    public class XenRpc
    {
        /// <summary>
        /// Set once in the constructor and used as the target of every request; each call creates a
        /// new HTTP request.
        /// </summary>
        private string m_url;

        public XenRpc(string url)
        {
            m_url = url;
        }

        public object invoke(string method, params string[] args)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_url);
            request.Method = "POST";
            request.ContentType = "text/xml";
            // UTF8Encoding(false) keeps a byte order mark out of the body. The writer is disposed
            // before the stream, and both before GetResponse, so the body is complete when the
            // request is sent.
            using (Stream body = request.GetRequestStream())
            using (XmlWriter w = XmlWriter.Create(body, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                w.WriteStartElement("methodCall");
                w.WriteElementString("methodName", method);
                w.WriteStartElement("params");
                // Each argument becomes param/value/string, so it is typed as a string whatever it
                // holds; the two WriteEndElement calls close value, then param.
                foreach (string a in args)
                {
                    w.WriteStartElement("param");
                    w.WriteStartElement("value");
                    w.WriteElementString("string", a);
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                // Closes params, then methodCall.
                w.WriteEndElement();
                w.WriteEndElement();
            }
            XmlDocument answer = new XmlDocument();
            using (WebResponse response = request.GetResponse())
            using (Stream s = response.GetResponseStream())
            {
                answer.Load(s);
            }
            // A fault reply carries a struct in place of params, and it is read with the same read
            // method.
            XmlNode fault = answer.SelectSingleNode("/methodResponse/fault/value");
            if (fault != null)
            {
                // The cast throws InvalidCastException if the fault value is not a struct, and the
                // index throws KeyNotFoundException if faultString is absent.
                Dictionary<string, object> f = (Dictionary<string, object>)read(fault);
                throw new Exception(Convert.ToString(f["faultString"]));
            }
            // Only the first param is read.
            return read(answer.SelectSingleNode("/methodResponse/params/param/value"));
        }

        private static object read(XmlNode value)
        {
            // "*" matches only child elements, so whitespace around a type tag is ignored; a value
            // with no type tag is a string, for example <value>abc</value> gives "abc".
            XmlElement typed = value.SelectSingleNode("*") as XmlElement;
            if (typed == null)
            {
                return value.InnerText;
            }
            switch (typed.Name)
            {
                case "int":
                case "i4":
                    // The text is trimmed and parsed with the invariant culture; a number outside
                    // the int range throws OverflowException.
                    return int.Parse(typed.InnerText.Trim(), CultureInfo.InvariantCulture);
                case "boolean":
                    // Only "1" is true; "0" and any other text give false.
                    return typed.InnerText.Trim() == "1";
                case "double":
                    return double.Parse(typed.InnerText.Trim(), CultureInfo.InvariantCulture);
                case "array":
                    List<object> items = new List<object>();
                    // Each data/value is read recursively in order, so an array of arrays yields
                    // an object[] of object[].
                    foreach (XmlNode v in typed.SelectNodes("data/value"))
                    {
                        items.Add(read(v));
                    }
                    return items.ToArray();
                case "struct":
                    Dictionary<string, object> members = new Dictionary<string, object>();
                    foreach (XmlNode m in typed.SelectNodes("member"))
                    {
                        // A repeated member name overwrites the earlier one, so the last value
                        // wins.
                        members[m.SelectSingleNode("name").InnerText] = read(m.SelectSingleNode("value"));
                    }
                    return members;
                default:
                    // Other types, such as string or dateTime.iso8601, come back as their raw
                    // text.
                    return typed.InnerText;
            }
        }
    }
}
