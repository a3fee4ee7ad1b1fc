/*
 * Wraps an XML node as a settings section and reads and writes values addressed by slash-separated
 * paths, which are evaluated as XPath relative to that node. GetSections does the lookup: it trims
 * the slashes, selects the matching nodes and wraps each one in a new section. GetSection takes
 * the first match, the string GetSetting reads its inner text, and the typed getters parse that
 * text with invariant culture, turning parse failures into result codes. SetSetting finds the
 * target node, or first creates the missing elements along the path through InsertNodeByPath, and
 * then replaces its inner text. Sections built from a node keep a reference to that same node, so
 * writes through a child section change the tree seen by its parent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Globalization;

namespace VELRORA.DEVICE_FRAMEWORK
{
    /// <summary>
    /// Settings for a single section
    /// </summary>
    public class CXMLSettingsSection : ISettingsSection
    {
        /// <summary>
        /// root node of the section
        /// </summary>
        protected XmlNode m_RootNode;
        /// <summary>
        /// xml document this section is created from
        /// </summary>
        protected System.Xml.XmlDocument m_XmlDocument = new XmlDocument();

        /// <summary>
        /// default constructor
        /// </summary>
        public CXMLSettingsSection()
        {
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="p_RootNode">the root node of the section</param>
        public CXMLSettingsSection(XmlNode p_RootNode)
        {
            // A section built this way works only through p_RootNode and its owner document; its
            // own m_XmlDocument stays the empty document from the field initializer.
            this.m_RootNode = p_RootNode;
        }


        /* ---- interface methods ... ---- */
        /// <see cref="ISettingsSection.GetSection"/>
        public SETTINGS_RESULT GetSection(string p_Path, out ISettingsSection p_Section)
        {
            p_Section = null;
            ISettingsSection[] sections = null;
            // The lookup is delegated to GetSections; when the path matches several nodes, only
            // the first in document order is returned.
            SETTINGS_RESULT result = GetSections(p_Path, out sections);
            if (result == SETTINGS_RESULT.OK)
            {
                // Index 0 is safe because GetSections returns OK only with a non-empty array.
                p_Section = sections[0];
                return SETTINGS_RESULT.OK;
            }
            return result;
        }

        /// <see cref="ISettingsSection.SetSection"/>
        public SETTINGS_RESULT SetSection(string p_Path, ISettingsSection p_Section)
        {
            // Whole sections cannot be written; callers get an exception here rather than a result
            // code.
            throw new NotSupportedException();
        }

        /// <see cref="ISettingsSection.GetSections"/>
        public SETTINGS_RESULT GetSections(string p_Path, out ISettingsSection[] p_Sections)
        {
            p_Sections = null;
            try
            {
                // The leading slash is stripped so the path is evaluated relative to m_RootNode
                // and not as an absolute XPath from the document root; for example "/A/B/" becomes
                // "A/B", which selects B children of A children of this node.
                p_Path = p_Path.TrimStart('/');
                p_Path = p_Path.TrimEnd('/');
                // The path is XPath, so a wildcard or predicate can select several nodes at once.
                XmlNodeList nodeList = GetNodeListByPath(p_Path);
                List<ISettingsSection> sections = new List<ISettingsSection>();
                foreach (XmlNode node in nodeList)
                {
                    // Each match becomes a new section around the same node, so values written
                    // through it appear in this tree.
                    sections.Add(new CXMLSettingsSection(node));
                }

                // With no matches p_Sections stays null and the result is ERR_SECTION_NOT_FOUND,
                // as it is below for any exception, such as a null path or invalid XPath syntax.
                if (sections.Count > 0)
                {
                    p_Sections = sections.ToArray();
                    return SETTINGS_RESULT.OK;
                }
                else
                {
                    return SETTINGS_RESULT.ERR_SECTION_NOT_FOUND;
                }
            }
            catch
            {
                return SETTINGS_RESULT.ERR_SECTION_NOT_FOUND;
            }
        }

        /// <see cref="ISettingsSection.SetSections"/>
        public SETTINGS_RESULT SetSections(string p_Path, ISettingsSection[] p_Sections)
        {
            throw new NotSupportedException();
        }

        /// <see cref="ISettingsSection.GetValue"/>
        public string GetValue()
        {
            // Value is the node's InnerText, which joins the text of all descendants; for
            // <A><B>1</B><C>2</C></A> the result is "12".
            return Value;
        }

        /// <see cref="ISettingsSection.GetSetting"/>
        public SETTINGS_RESULT GetSetting(string p_Path, out List<string> p_Value)
        {
            // The list is created before the lookup, so on failure the caller gets an empty list
            // and not null; on OK it holds one entry per matching node in document order.
            p_Value = new List<string>();
            ISettingsSection[] sections = null;
            SETTINGS_RESULT result = GetSections(p_Path, out sections);
            if (result == SETTINGS_RESULT.OK)
            {
                foreach (ISettingsSection sec in sections)
                {
                    p_Value.Add(sec.GetValue());
                }
                return SETTINGS_RESULT.OK;
            }
            return result;
        }
        
        /// <see cref="ISettingsSection.GetSetting"/>
        public SETTINGS_RESULT GetSetting(string p_Path, out string p_Value)
        {
            // On failure the caller receives an empty string together with the lookup's error
            // code.
            p_Value = "";
            ISettingsSection section = null;
            SETTINGS_RESULT result = GetSection(p_Path, out section);
            if (result == SETTINGS_RESULT.OK &&
                section != null)
            {
                // The cast holds because GetSections wraps every match in a CXMLSettingsSection.
                p_Value = (section as CXMLSettingsSection).Value;
            }
            return result;
        }

        /// <see cref="ISettingsSection.GetSetting"/>
        public SETTINGS_RESULT GetSetting(string p_Path, out int p_Value)
        {
            p_Value = 0;
            string value = "";
            SETTINGS_RESULT result = GetSetting(p_Path, out value);
            if (result == SETTINGS_RESULT.OK)
            {
                try
                {
                    // Invariant culture makes parsing independent of the machine locale.
                    // Non-numeric or empty text, for example from an element with no content,
                    // gives ERR_INVALID_SETTINGS_FORMAT, while an overflow such as "3000000000"
                    // ends in the general catch as ERR_GENERAL.
                    p_Value = Convert.ToInt32(value, NumberFormatInfo.InvariantInfo);
                    return SETTINGS_RESULT.OK;
                }
                catch (System.FormatException)
                {
                    return SETTINGS_RESULT.ERR_INVALID_SETTINGS_FORMAT;
                }
                catch (Exception)
                {
                    return SETTINGS_RESULT.ERR_GENERAL;
                }
            }
            return result;
        }

        /// <see cref="ISettingsSection.GetSetting"/>
        public SETTINGS_RESULT GetSetting(string p_Path, out uint p_Value)
        {
            p_Value = 0;
            string value = "";
            SETTINGS_RESULT result = GetSetting(p_Path, out value);
            if (result == SETTINGS_RESULT.OK)
            {
                try
                {
                    // Negative text such as "-1" is out of range for uint and gives ERR_GENERAL
                    // rather than a format error.
                    p_Value = Convert.ToUInt32(value, NumberFormatInfo.InvariantInfo);
                    return SETTINGS_RESULT.OK;
                }
                catch (System.FormatException)
                {
                    return SETTINGS_RESULT.ERR_INVALID_SETTINGS_FORMAT;
                }
                catch (Exception)
                {
                    return SETTINGS_RESULT.ERR_GENERAL;
                }
            }
            return result;
        }

        /// <see cref="ISettingsSection.GetSetting"/>
        public SETTINGS_RESULT GetSetting(string p_Path, out short p_Value)
        {
            p_Value = 0;
            string value = "";
            SETTINGS_RESULT result = GetSetting(p_Path, out value);
            if (result == SETTINGS_RESULT.OK)
            {
                try
                {
                    // The short range is -32768 to 32767; text like "40000" overflows and gives
                    // ERR_GENERAL.
                    p_Value = Convert.ToInt16(value, NumberFormatInfo.InvariantInfo);
                    return SETTINGS_RESULT.OK;
                }
                catch (System.FormatException)
                {
                    return SETTINGS_RESULT.ERR_INVALID_SETTINGS_FORMAT;
                }
                catch (Exception)
                {
                    return SETTINGS_RESULT.ERR_GENERAL;
                }
            }
            return result;
        }

        /// <see cref="ISettingsSection.GetSetting"/>
        public SETTINGS_RESULT GetSetting(string p_Path, out ushort p_Value)
        {
            p_Value = 0;
            string value = "";
            SETTINGS_RESULT result = GetSetting(p_Path, out value);
            if (result == SETTINGS_RESULT.OK)
            {
                try
                {
                    // The ushort range is 0 to 65535; the byte overload relies on this parse
                    // before it checks its own narrower range.
                    p_Value = Convert.ToUInt16(value, NumberFormatInfo.InvariantInfo);
                    return SETTINGS_RESULT.OK;
                }
                catch (System.FormatException)
                {
                    return SETTINGS_RESULT.ERR_INVALID_SETTINGS_FORMAT;
                }
                catch (Exception)
                {
                    return SETTINGS_RESULT.ERR_GENERAL;
                }
            }
            return result;
        }

        /// <see cref="ISettingsSection.GetSetting"/>
        public SETTINGS_RESULT GetSetting(string p_Path, out float p_Value)
        {
            p_Value = 0;
            string value = "";
            SETTINGS_RESULT result = GetSetting(p_Path, out value);
            if (result == SETTINGS_RESULT.OK)
            {
                try
                {
                    // The text is parsed as a double and then narrowed, so a value beyond the
                    // float range becomes infinity and is not reported as an error. The invariant
                    // decimal point is '.', so "1.5" parses as 1.5 whatever the locale.
                    p_Value = (float)Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
                    return SETTINGS_RESULT.OK;
                }
                catch (System.FormatException)
                {
                    return SETTINGS_RESULT.ERR_INVALID_SETTINGS_FORMAT;
                }
                catch (Exception)
                {
                    return SETTINGS_RESULT.ERR_GENERAL;
                }
            }
            return result;
        }

        /// <see cref="ISettingsSection.GetSetting"/>
        public SETTINGS_RESULT GetSetting(string p_Path, out double p_Value)
        {
            p_Value = 0;
            string value = "";
            SETTINGS_RESULT result = GetSetting(p_Path, out value);
            if (result == SETTINGS_RESULT.OK)
            {
                try
                {
                    // Uses the same invariant parsing and error mapping as the integer overloads.
                    p_Value = Convert.ToDouble(value, NumberFormatInfo.InvariantInfo);
                    return SETTINGS_RESULT.OK;
                }
                catch (System.FormatException)
                {
                    return SETTINGS_RESULT.ERR_INVALID_SETTINGS_FORMAT;
                }
                catch (Exception)
                {
                    return SETTINGS_RESULT.ERR_GENERAL;
                }
            }
            return result;
        }

        /// <see cref="ISettingsSection.GetSetting"/>
        public SETTINGS_RESULT GetSetting(string p_Path, out CMeanValue p_Value)
        {
            p_Value = null;

            // Only trailing slashes are removed here; GetSections strips a leading slash later.
            // For "NOISE/" the reads go to "NOISE/VALUE" and "NOISE/VARIANCE".
            string path = p_Path.TrimEnd('/');

            double dVal;
            double dVar;
            SETTINGS_RESULT result = GetSetting(path + "/VALUE", out dVal);
           
            if(result != SETTINGS_RESULT.OK) 
            { 
                // If VALUE is missing or unparsable, the method stops with that result and p_Value
                // remains null.
                return result;
            }

            result = GetSetting(path + "/VARIANCE", out dVar);

            if (result != SETTINGS_RESULT.OK)
            {
                return result;
            }
            // The object is built only after both child values have parsed.
            p_Value = new CMeanValue(dVal, dVar);
            return SETTINGS_RESULT.OK;
        }
        
        /// <see cref="ISettingsSection.SetSetting"/>
        public SETTINGS_RESULT SetSetting(string p_Path, string p_Value)
        {
            ISettingsSection section = null;
            SETTINGS_RESULT result;
            // If the path matches several nodes, only the first one is updated.
            result = GetSection(p_Path, out section);

            if (result != SETTINGS_RESULT.OK)
            {
                // InsertNodeByPath always appends a new leaf for the last segment, so it is
                // reached only after the lookup has failed; the path is passed untrimmed because
                // that method trims it itself.
                result = InsertNodeByPath(m_RootNode, p_Path);
                if (result != SETTINGS_RESULT.OK)
                {
                    return result;
                }
                // A second lookup is needed to wrap the freshly created leaf in a section; since
                // the new leaf is appended last among its siblings, this finds it when no earlier
                // node with that name exists.
                result = GetSection(p_Path, out section);
                if (result != SETTINGS_RESULT.OK)
                {
                    return result;
                }
            }

            (section as CXMLSettingsSection).Value = p_Value;
            return SETTINGS_RESULT.OK;
        }

        /// <see cref="ISettingsSection.SetSetting"/>
        public SETTINGS_RESULT SetSetting(string p_Path, int p_Value)
        {
            // Invariant formatting keeps the stored text readable by the invariant parsing in
            // GetSetting, whatever the locale.
            return SetSetting(p_Path, p_Value.ToString(NumberFormatInfo.InvariantInfo));
        }

        /// <see cref="ISettingsSection.SetSetting"/>
        public SETTINGS_RESULT SetSetting(string p_Path, uint p_Value)
        {
            return SetSetting(p_Path, p_Value.ToString(NumberFormatInfo.InvariantInfo));
        }

        /// <see cref="ISettingsSection.SetSetting"/>
        public SETTINGS_RESULT SetSetting(string p_Path, short p_Value)
        {
            return SetSetting(p_Path, p_Value.ToString(NumberFormatInfo.InvariantInfo));
        }

        /// <see cref="ISettingsSection.SetSetting"/>
        public SETTINGS_RESULT SetSetting(string p_Path, ushort p_Value)
        {
            return SetSetting(p_Path, p_Value.ToString(NumberFormatInfo.InvariantInfo));
        }

        /// <see cref="ISettingsSection.SetSetting"/>
        public SETTINGS_RESULT SetSetting(string p_Path, float p_Value)
        {
            // The invariant format writes '.' as the decimal separator, matching the float getter.
            return SetSetting(p_Path, p_Value.ToString(NumberFormatInfo.InvariantInfo));
        }

        /// <see cref="ISettingsSection.SetSetting"/>
        public SETTINGS_RESULT SetSetting(string p_Path, double p_Value)
        {
            return SetSetting(p_Path, p_Value.ToString(NumberFormatInfo.InvariantInfo));
        }

        /// <see cref="ISettingsSection.SetSetting"/>
        public SETTINGS_RESULT SetSetting(string p_Path, CMeanValue p_Value)
        {
            string path = p_Path.TrimEnd('/');

            // VALUE and VARIANCE are written under the trimmed path, the same layout that the
            // CMeanValue getter reads.
            SetSetting(path + "/VALUE", p_Value.Value);
            SetSetting(path + "/VARIANCE", p_Value.Variance);
            return SETTINGS_RESULT.OK;
        }

        /// <summary>
        /// Selects a single node below the root node
        /// </summary>
        /// <param name="p_XmlPath">Path to the node you want to get</param>
        /// <returns>The first matching node, or null if none matches</returns>
        protected XmlNode GetNodeByPath(string p_XmlPath)
        {
            // The path is used as given, as XPath relative to m_RootNode, without the slash
            // trimming that GetSections applies.
            return this.m_RootNode.SelectSingleNode(p_XmlPath);
        }

        /// <summary>
        /// Selects all nodes below the root node that match the path
        /// </summary>
        /// <param name="p_XmlPath">Path to the nodes you want to get</param>
        /// <returns>The list of matching nodes</returns>
        protected XmlNodeList GetNodeListByPath(string p_XmlPath)
        {
            // SelectNodes returns an empty list when nothing matches.
            return this.m_RootNode.SelectNodes(p_XmlPath);
        }

        /// <summary>
        /// Internal method that inserts a new node into the settings xml tree
        /// </summary>
        /// <param name="p_RootNode">Insert the new node here</param>
        /// <param name="p_Path">Node to insert</param>
        /// <returns> <see cref="SETTINGS_RESULT"/>Operation result</returns>
        protected SETTINGS_RESULT InsertNodeByPath(XmlNode p_RootNode, string p_Path)
        {
            // An empty path is rejected before any splitting happens.
            if (p_Path.Length == 0)
            {
                return SETTINGS_RESULT.ERR_INVALID_PARAM;
            }
            p_Path = p_Path.TrimStart('/');
            p_Path = p_Path.TrimEnd('/');
            // The trimmed path is split into element names; "A/B/C" becomes ["A","B","C"].
            List<string> nodesToAdd = new List<string>( p_Path.Split('/'));
            
            if (nodesToAdd.Count > 0)
            {
                return InsertNodeByPath(p_RootNode, nodesToAdd);
            }
            return SETTINGS_RESULT.ERR_INVALID_PARAM;
        }

        /// <summary>
        /// Internal method that inserts a new node into the settings xml tree
        /// </summary>
        /// <param name="p_RootNode">Insert the new node here</param>
        /// <param name="p_Path">Node to insert</param>
        /// <returns> <see cref="SETTINGS_RESULT"/>Operation result</returns>
        protected SETTINGS_RESULT InsertNodeByPath(XmlNode p_RootNode, List<string> p_Path)
        {
            if (p_Path.Count > 0)
            {
                string currentNodeName = p_Path[0];
                // The last segment always gets a new element with empty text, even when a sibling
                // with that name already exists.
                if (p_Path.Count == 1)
                {
                    XmlNode newNode = p_RootNode.OwnerDocument.CreateNode(XmlNodeType.Element, currentNodeName, "");
                    newNode.InnerText = "";
                    p_RootNode.AppendChild(newNode);
                }
                else
                {
                    // Intermediate segments reuse the first existing child with that name; for
                    // example, inserting "A/B/C" under a root that already has <A/> reuses A,
                    // creates B under it and appends C to B.
                    XmlNode currentNode = p_RootNode.SelectSingleNode(currentNodeName);
                    if (currentNode == null)
                    {
                        currentNode = p_RootNode.OwnerDocument.CreateNode(XmlNodeType.Element, currentNodeName, "");
                        // AppendChild returns the appended node, so the recursion continues from
                        // the element that is now in the tree.
                        currentNode = p_RootNode.AppendChild(currentNode);
                    }
                    // The list is consumed in place, one segment per level, so the caller's list
                    // is emptied as the recursion proceeds.
                    p_Path.RemoveAt(0);
                    if (p_Path.Count > 0)
                    {
                        InsertNodeByPath(currentNode, p_Path);
                    }
                }
                return SETTINGS_RESULT.OK;
            }
            return SETTINGS_RESULT.ERR_INVALID_PARAM;
        }

        /// <summary>
        /// get/set the value of the xml node
        /// </summary>
        protected string Value
        {
            get
            {
                // Reading returns the concatenated text of the node and all its descendants.
                return m_RootNode.InnerText;
            }
            set
            {
                // Setting InnerText replaces all child nodes with a single text node, so writing a
                // value to a section that has child elements removes those children.
                m_RootNode.InnerText = value;
            }
        }

        /// <summary>
        /// get the xml string of this settings section including its child nodes
        /// </summary>
        /// <returns>the xml string</returns>
        public override string ToString()
        {
            // Writes the root node and its descendants as indented XML into an in-memory string.
            StringWriter writer = new StringWriter();
            XmlTextWriter xmlWriter = new XmlTextWriter(writer);
            xmlWriter.Formatting = Formatting.Indented;
            m_RootNode.WriteTo(xmlWriter);

            return writer.ToString();
        }

        /// <summary>
        /// Initializes a new instance of the CXMLSettingsSection class.
        /// If the string is no valid XML, an empty root node is created.
        /// </summary>
        /// <param name="p_XmlSettings">String to create the XML data document.</param>
        public CXMLSettingsSection(string p_XmlSettings)
        {
            // The string is encoded as UTF-8 bytes so that XmlDocument.Load can read it from a
            // stream; a null string throws here, before the try block.
            UTF8Encoding utf8 = new UTF8Encoding();
            MemoryStream memoryStream = new MemoryStream(utf8.GetBytes(p_XmlSettings));
            memoryStream.Seek(0, SeekOrigin.Begin);
            
            m_XmlDocument = new XmlDocument();
            // With no resolver, external resources referenced by the XML, such as DTDs or external
            // entities, are not fetched.
            m_XmlDocument.XmlResolver = null;
            try
            {
                m_XmlDocument.Load(memoryStream);
                // The document's top element becomes the section root, so paths are resolved
                // relative to it.
                this.m_RootNode = m_XmlDocument.DocumentElement;
            }
            catch (System.Xml.XmlException)
            {
                // Parsing failed, so an empty element named ROOT_NODE in the namespace "ROOT_NODE"
                // becomes the root; lookups on it find nothing until settings are written.
                XmlElement rootNode = m_XmlDocument.CreateElement("ROOT_NODE", "ROOT_NODE");
                m_XmlDocument.AppendChild(rootNode);
                this.m_RootNode = rootNode;
            }
        }

        /// <summary>
        /// Returns a byte value from the XML file located at p_Path.
        /// </summary>
        /// <param name="p_Path">The path to the XML tag with the value.</param>
        /// <param name="p_Value">Value of the setting.</param>
        /// <returns>Result of operation (e.g. <see cref="SETTINGS_RESULT.OK"/>).</returns>
        public SETTINGS_RESULT GetSetting(string p_Path, out byte p_Value)
        {
            // Text such as "-1" or "70000" already fails in the ushort overload; text such as
            // "300" passes there and is rejected below.
            ushort value = 0;
            SETTINGS_RESULT result = GetSetting(p_Path, out value);
            // The value is parsed as ushort; text above 255 is out of range and gives ERR_GENERAL,
            // as an overflow does in the other overloads. On failure p_Value is 0.
            if (result == SETTINGS_RESULT.OK && value > byte.MaxValue)
            {
                value = 0;
                result = SETTINGS_RESULT.ERR_GENERAL;
            }
            p_Value = (byte)value;
            return result;
        }

        /// <summary>
        /// Returns value of the setting for the given path.
        /// </summary>
        /// <param name="p_Path">Path identifying xml node in contained in the xml file.</param>
        /// <param name="p_Value">Value of the setting.</param>
        /// <returns>Result of the operation.</returns>
        public SETTINGS_RESULT GetSetting(string p_Path, out CVersionNumber p_Value)
        {
            string value = "";
            SETTINGS_RESULT result = GetSetting(p_Path, out value);
            if (result == SETTINGS_RESULT.OK)
            {
                // A version object is built from the node text only when the lookup succeeded;
                // otherwise p_Value is null and the lookup's result is returned.
                p_Value = new CVersionNumber();
                p_Value.Create(value);
                return result;
            }

            p_Value = null;
            return result;
        }
    }
}
