/*
 * Parses XML message text into a map from element and attribute paths to their line, column and
 * length, and answers lookups both ways: cursor position to path, and path to location. Parsing is
 * lazy: the text constructor and SetMessage only store text, and Load rebuilds Parts on the next
 * lookup, setting Invalid instead of throwing when the XML can't be read. The static members work
 * separately on XmlDocument. BuildSample turns a StructureField tree into sample XML text.
 * GetInterfaceStructure infers a StructureFieldUI tree from a sample document, then tags fields
 * with matching common fields through DeterminCommonFields.
 */
using DravaZo.BaseTypes;
using DravaZo.CommonFields;
using DravaZo.Integrations.MessageTypeOptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Text.RegularExpressions;
using MessageEditor;
using System.Xml.Schema;

namespace DravaZo.MessageParsers
{
    public class XMLParser : IMessageParser
    {
        XDocument doc;
        XNode root;
        string[] lines;
        /// <summary>
        /// True once Load has run for the current Text, whether or not parsing succeeded. Only
        /// SetMessage with different text clears it, so an unreadable message is not parsed again
        /// on every lookup.
        /// </summary>
        bool loaded;
        IMessageTypeOptions _messageTypeOptions;

        /// <summary>
        /// Filled in document order, each element followed by its attributes, and GetPathAtLocation
        /// depends on that order. Load assigns a new dictionary each time, so a reference taken
        /// earlier keeps the old parts.
        /// </summary>
        public Dictionary<string, XMLPart> Parts { get; private set; } = new Dictionary<string, XMLPart>();

        public XMLParser()
        {
        }

        public XMLParser(IMessageTypeOptions messageTypeOptions)
        {
            this._messageTypeOptions = messageTypeOptions;
        }

        public bool ContainsQuotes { get; set; }

        public IMessageTypeOptions MessageTypeOptions
        {
            get
            {
                return _messageTypeOptions;
            }
        }

        /// <summary>
        /// Indicates whether the message could not be parsed because it was invalid
        /// </summary>
        public bool Invalid { get; private set; }

        public XMLParser(string text)
        {
            Text = text;
        }

        /// <summary>
        /// The raw message text
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// The line is compared directly with the 1-based lines in Parts. The column is incremented
        /// first to match the 1-based columns stored there, so callers pass it zero-based. Returns
        /// the path of the last part on that line that starts at or before the cursor, or null when
        /// nothing parsed or no part on that line qualifies.
        /// </summary>
        public string GetPathAtLocation(int column, int line)
        {
            Load();
            if (this.Parts.Count == 0)
            {
                return null;
            }

            XMLPart foundItem = null;
            // Example: on the line <a><b x="1">t</b></a> the parts start at columns 1 (a), 4 (b)
            // and 7 (@x, length 5). Zero-based 6 becomes 7, matches all three and returns a/b/@x.
            // Zero-based 12 becomes 13, @x is skipped since 7 + 5 <= 13, and a/b is returned.
            column++;

            List<XMLPart> items = new List<XMLPart>();
            items.AddRange(this.Parts.Values);
            // Later matches overwrite earlier ones. The break assumes parts come out in the order
            // they were added, so the first part on a later line ends the search.
            foreach (XMLPart item in items)
            {
                if (item.Line == line)
                {
                    // Elements get no end check because their Length spans the whole element,
                    // often across lines. Attributes match only while the cursor is inside
                    // name="value".
                    if (item.Column > column || (item.IsAttribute && item.Column + item.Length <= column))
                    {
                        continue;
                    }

                    foundItem = item;
                }

                if (item.Line > line)
                {
                    break;
                }

            }

            if (foundItem == null)
            {
                return null;
            }

            return foundItem.Path;
        }

        /// <summary>
        /// The path must equal a key exactly, including any [n] index, which Load only adds from
        /// the second same-named sibling on. An unknown path gives null, and a null path throws
        /// from ContainsKey.
        /// </summary>
        public MessageLocation GetLocationByPath(string path)
        {
            Load();
            if (this.Parts.ContainsKey(path))
            {
                return new MessageLocation(this.Parts[path].Line, this.Parts[path].Column, this.Parts[path].Length);
            }

            return null;
        }

        /// <summary>
        /// Sets the message to the parser, and continues without parsing the message
        /// </summary>
        /// <param name="text"></param>
        public void SetMessage(string text)
        {
            if (this.Text != text)
            {
                this.Text = text;
                this.loaded = false;
            }
        }


        /// <summary>
        /// Parses the text into an object model with parts
        /// </summary>
        void Load()
        {
            lock (this)
            {
                if (!this.loaded)
                {
                    this.Invalid = false;
                    try
                    {
                        this.Parts = new Dictionary<string, XMLPart>();

                        this.doc = new XDocument();
                        if (!string.IsNullOrEmpty(this.Text))
                        {
                            try
                            {
                                // SetLineInfo supplies the line and column read below.
                                // PreserveWhitespace keeps whitespace text nodes, so each
                                // element's serialized length matches its span in the source.
                                this.doc = XDocument.Parse(this.Text, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
                            }
                            catch (XmlException ex)
                            {
                                // This is caught by the outer handler, which sets Invalid and
                                // leaves Parts as built so far, which here is still empty.
                                throw new XmlException("Couldn't load invalid XML message due to '" + ex.Message + ". This is often caused because a value has not been encoded for XML.  E.G. an & in XML should be converted to &amp;.  Consider right-clicking on the variable or binding and selecting to Encode for XML.  It's also possible that your XML isn't valid due to missing angle brackets or similar.  Consider checking your XML with an online XML validator.", ex);
                            }

                        }

                        // XML parsing turns CRLF into LF, so serialized element text is one
                        // character short for every line break. This flag decides whether to add
                        // those characters back.
                        bool windowsText = this.Text.Contains("\r\n");
                        List<XElement> elements = new List<XElement>(this.doc.Descendants());
                        int count = elements.Count;
                        foreach (XElement element in elements)
                        {
                            int lineNumber = -1;
                            int charNumber = 0;
                            if (((IXmlLineInfo)element).HasLineInfo())
                            {
                                lineNumber = ((IXmlLineInfo)element).LineNumber;
                                charNumber = ((IXmlLineInfo)element).LinePosition;
                            }

                            string text = element.ToString(SaveOptions.DisableFormatting);
                            if (windowsText)
                            {
                                //Take into account windows CRLF
                                if (text.Contains("\n"))
                                {
                                    // Example: the source <a>\r\n</a> is 9 characters but
                                    // serializes as <a>\n</a>, which is 8; the replace restores 9.
                                    text = text.Replace("\n", "\r\n");
                                }
                            }

                            int textLength = text.Length;
                            string path = GetPathAtLocation(element);
                            // LinePosition points at the element name, one past '<', so
                            // subtracting one stores the 1-based column of '<'. An element at the
                            // start of a line has LinePosition 2 and Column 1. Without line info
                            // the part gets line -1 and column -1.
                            XMLPart newXmlPart = new XMLPart(charNumber - 1, lineNumber, textLength, path, false);

                            // Paths use local names while ElementsBeforeSelf counts by full name.
                            // So two siblings with the same local name in different namespaces get
                            // the same path, and only the first is kept.
                            if (!this.Parts.ContainsKey(path))
                            {
                                this.Parts.Add(path, newXmlPart);
                            }

                            foreach (XAttribute attribute in element.Attributes())
                            {
                                if (((IXmlLineInfo)attribute).HasLineInfo())
                                {
                                    lineNumber = ((IXmlLineInfo)attribute).LineNumber;
                                    charNumber = ((IXmlLineInfo)attribute).LinePosition;
                                }
                                // The length is that of name="value" as serialized. The column is
                                // stored unadjusted and points at the first character of the name.
                                // An attribute without line info reuses the position last set for
                                // its element or a previous attribute.
                                textLength = attribute.ToString().Length;
                                path = GetPathAtLocation(attribute);
                                newXmlPart = new XMLPart(charNumber, lineNumber, textLength, path, true);
                                if (!this.Parts.ContainsKey(path))
                                {
                                    this.Parts.Add(path, newXmlPart);
                                }

                            }
                        }
                    }
                    catch (Exception)
                    {
                        this.Invalid = true;
                        this.loaded = true;
                    }
                }

                this.loaded = true;

            }
        }


        /// <summary>
        /// Clears the passed element's attributes and content with RemoveAll and adds an empty
        /// string, so the caller's element is changed. It then reads the element through an
        /// XmlReader and returns the line reported for the last end tag whose local name matches,
        /// ignoring case, or 0 when none is reported.
        /// </summary>
        public int GetXelementEndLineNo(XElement xElement)
        {
            int endLine = 0;

            xElement.RemoveAll();
            xElement.Add(string.Empty);

            // We pass this string to an XmlReader because LINQ to XML ignores whitespace by default.
            using (var stringReader = xElement.CreateReader())
            {
                IXmlLineInfo reader = (IXmlLineInfo)stringReader;
                while (stringReader.Read())
                {
                    // Check if we have the closing node
                    if (stringReader.NodeType == XmlNodeType.EndElement && stringReader.LocalName.ToUpper() == xElement.Name.LocalName.ToUpper())
                    {
                        // Capture the line number.
                        endLine = reader.LineNumber;
                    }
                }
            }              

            return endLine;
        }

        /// <summary>
        /// If the parent is null, just return the name without the index
        /// </summary>
        static string GetPathAtLocation(XElement element)
        {
            if (element.Parent == null)
            {
                return element.Name.LocalName;
            }

            // Counts earlier siblings with the same name, namespace included, so differently named
            // siblings don't affect the index.
            int count = element.ElementsBeforeSelf(element.Name).Count();
            // Example: <r><a/><b/><a/></r> gives r, r/a, r/b and r/a[2]. The first of a repeated
            // name carries no [1], so r/a[1] is never a key.
            if (count > 0)
            {
                return string.Format("{0}/{1}[{2}]", GetPathAtLocation(element.Parent), element.Name.LocalName, count + 1);
            }
            return GetPathAtLocation(element.Parent) + "/" + element.Name.LocalName;
        }


        static string GetPathAtLocation(XAttribute attribute)
        {
            return GetPathAtLocation(attribute.Parent) + "/@" + attribute.Name.LocalName;
        }

        #region SampleGeneration

        /// <summary>
        /// Returns an XML-typed message holding the sample document, empty text when fields is
        /// empty, or an exception's message when building fails. Paths set with MessageTypePathSet
        /// along the way stay on the fields.
        /// </summary>
        public static IMessage BuildSample(List<StructureField> fields, IMessageTypeOptions messageTypeOptions)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XMLMessageTypeOptions xmlOptions = null;

                if (messageTypeOptions != null)
                {
                    xmlOptions = messageTypeOptions as XMLMessageTypeOptions;
                    if (xmlOptions == null)
                    {
                        // Like every exception raised below, this is caught at the end and
                        // returned as the message text rather than thrown.
                        throw new InvalidCastException("Only XMLMessageTypeOptions are accepted as the message type option");
                    }

                    if (xmlOptions.CreateXmlDeclaration == true)
                    {
                        //add the XML declaration
                        XmlNode xmlDecNode;
                        // When all three declaration values are null, the default 1.0 / UTF-8
                        // declaration is written. Otherwise the values are passed as they are, and
                        // any value the XmlDocument rejects ends in the catch below.
                        if (xmlOptions.XmlDeclarationVerson == null && xmlOptions.XmlDeclarationEncoding == null && xmlOptions.XmlDeclarationStandalone == null)
                        {
                            xmlDecNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                        }
                        else
                        {
                            xmlDecNode = doc.CreateXmlDeclaration(xmlOptions.XmlDeclarationVerson, xmlOptions.XmlDeclarationEncoding, xmlOptions.XmlDeclarationStandalone);
                        }
                        doc.AppendChild(xmlDecNode);
                    }

                }

                

                XmlNode docNode = default;
                Dictionary<string, string> namespaces = new Dictionary<string, string>();
                // Several top-level fields need a single root, so they are wrapped in a Document
                // element and their paths start with Document/.
                if (fields.Count > 1)
                {
                    docNode = doc.CreateElement("Document");
                    doc.AppendChild(docNode);

                    BuildSampleGet(fields, docNode, doc, "Document/", namespaces, 0);
                }
                else if (fields.Count == 1)
                {
                    XMLFieldMessageTypeOptions option = (XMLFieldMessageTypeOptions) fields[0].MessageTypeOption(MessageTypes.XML);
                    // A single field becomes the root element itself, and its children are built
                    // with an empty root path.
                    docNode = CreateNode(fields[0], doc, option, namespaces);
                    doc.AppendChild(docNode);
                    if (fields[0].HasChildren)
                    {
                        BuildSampleGet(fields[0].Children, docNode, doc, "", namespaces, 0);
                    }
                }
                else
                {
                    return new MessageEditor.Message("", MessageTypes.XML);
                }


                // Header and footer are added only when options exist and the value is non-empty.
                // The XML is indented through FormatXML unless FormatXml is explicitly false, so
                // null options give an indented document with neither.
                return new MessageEditor.Message((xmlOptions != null && !string.IsNullOrEmpty(xmlOptions.Header) ? xmlOptions.Header : "") + (xmlOptions != null && xmlOptions.FormatXml == false ? doc.OuterXml : FormatXML(doc.OuterXml)) + (xmlOptions != null && !string.IsNullOrEmpty(xmlOptions.Footer) ? xmlOptions.Footer : ""), MessageTypes.XML);
            }
            catch (Exception ex)
            {
                return new MessageEditor.Message(ex.Message, MessageTypes.XML);
            }
        }

        /// <summary>
        /// Registers the field's namespace definitions in a map shared by the whole build, not
        /// scoped to a subtree, with a later definition of a prefix replacing the earlier URI. It
        /// then creates the element qualified by NamespacePrefix, or unqualified when that prefix
        /// is null or empty. A prefix with no registered URI throws.
        /// </summary>
        private static XmlNode CreateNode(StructureField field, XmlDocument doc, XMLFieldMessageTypeOptions fieldOptions, Dictionary<string, string> namespaces)
        {
            if (fieldOptions != null && fieldOptions.NameSpaceDefinitions != null && fieldOptions.NameSpaceDefinitions.Count > 0)
            {
              foreach (var namespaceDef in fieldOptions.NameSpaceDefinitions)
              {
                    namespaces[namespaceDef.Prefix] = namespaceDef.Uri;
              }
            }
            if (fieldOptions != null && !string.IsNullOrEmpty(fieldOptions.NamespacePrefix))
            {
                if (!namespaces.ContainsKey(fieldOptions.NamespacePrefix))
                {
                    throw new Exception("Could not find the definition of the namespace prefix '" + fieldOptions.NamespacePrefix + "' for the node '" + field.Name + "'.  Please add it to the list of Namespace Definitions");
                }
                return doc.CreateElement(fieldOptions.NamespacePrefix,field.Name, namespaces[fieldOptions.NamespacePrefix]);
            }

            return doc.CreateElement(field.Name);

        }

        /// <summary>
        /// Unlike CreateNode, this registers no definitions, so an attribute's prefix resolves only
        /// if an element built earlier registered it.
        /// </summary>
        private static XmlAttribute CreateAttribute(StructureField item, XmlDocument doc, XMLFieldMessageTypeOptions fieldOptions, Dictionary<string, string> namespaces)
        {
            
            if (fieldOptions != null && !string.IsNullOrEmpty(fieldOptions.NamespacePrefix))
            {
                if (!namespaces.ContainsKey(fieldOptions.NamespacePrefix))
                {
                    throw new Exception("Could not find the definition of the namespace prefix '" + fieldOptions.NamespacePrefix + "' for the attribute '" + item.Name + "'.  Please add it to the list of Namespace Definitions");
                }

                return doc.CreateAttribute(fieldOptions.NamespacePrefix, item.Name, namespaces[fieldOptions.NamespacePrefix]);
            }
            return doc.CreateAttribute(item.Name);
        }

        /// <summary>
        /// Walks fields depth first, appending attributes and child elements to parentNode. Each
        /// field's XML path is set to rootPath plus its StructurePath, and rootPath is passed
        /// unchanged to children. repeatCount carries the repeat index from the nearest repeating
        /// ancestor and is used to pick sample values.
        /// </summary>
        static void BuildSampleGet(System.Collections.Generic.List<StructureField> fields, XmlNode parentNode, XmlDocument doc, string rootPath, Dictionary<string, string> namespaces, int repeatCount)
        {
            foreach (StructureField item in fields)
            {
                // A repeatable field is emitted SampleRepeatCount times, so a count of 0 leaves it
                // out. Any other field is emitted once.
                for (int i = 0; i < (item.IsRepeatable ? item.SampleRepeatCount : 1); i++)
                {
                    XMLFieldMessageTypeOptions fieldOptions = (XMLFieldMessageTypeOptions)item.MessageTypeOption(MessageTypes.XML);

                    //Check if it's an attribute being set
                    if (fieldOptions != null && fieldOptions.IsAttribute != null && fieldOptions.IsAttribute == true)
                    {
                        // The path gets @ before its last segment; for example, StructurePath
                        // a/b/id under rootPath Document/ gives Document/a/b/@id.
                        string path = rootPath + AddAttributeCharacterToPath(item.StructurePath);
                        item.MessageTypePathSet(path, MessageTypes.XML);
                        XmlAttribute xmlAttribute = CreateAttribute(item, doc, fieldOptions, namespaces);
                        xmlAttribute.Value = item.SampleValueGet(i);

                        // Appending an attribute whose name is already present replaces the
                        // earlier one, so a repeatable attribute keeps only the last repeat's
                        // value.
                        parentNode.Attributes.Append(xmlAttribute);

                        if (item.HasChildren)
                        {
                            throw new Exception("The node " + item.Name + " is defined as an XML attribute, but also has children.  This is not supported by XML.  Please either remove the children, or unset the attribute option.");
                        }

                        //add attribute
                        continue;
                    }

                    item.MessageTypePathSet(rootPath + item.StructurePath, MessageTypes.XML);

                    //add node
                    XmlNode newNode = parentNode.AppendChild(CreateNode(item, doc, fieldOptions, namespaces));


                    if (item.HasChildren)
                    {
                        //add children
                        int newRepeatCount = i;
                        // The first nonzero index from above wins. Example: a parent repeated
                        // three times passes 2 on its third pass. A child leaf then reads sample
                        // 2, and a repeatable child with two repeats reads samples 2 and 3.
                        if (repeatCount > 0)
                        {
                            newRepeatCount = repeatCount;
                        }
                        BuildSampleGet(item.Children, newNode, doc, rootPath, namespaces, newRepeatCount);
                    }


                    //setValue
                    // The outer repeat index plus this field's own repeat index, so a repeated
                    // leaf gives each repeat its own sample.
                    string value = item.SampleValueGet(repeatCount + i);
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Setting InnerText replaces all child nodes but not attributes. So a
                        // field with both a non-empty sample and element children ends up with the
                        // text alone, and an empty sample leaves the element as built.
                        newNode.InnerText = value;
                    }
                }
            }
        }



        static string AddAttributeCharacterToPath(string path)
        {
            if (path != null)
            {
                int count = path.LastIndexOf('/');
                return path.Insert(count + 1, "@");
            }

            return path;
        }

        /// <summary>
        /// Re-serializes the XML with indentation through an in-memory UTF-8 writer and reads it
        /// back as a string. Text that fails to load, including an empty string, is returned
        /// unchanged.
        /// </summary>
        public static string FormatXML(string xml)
        {
            string result = "";

            MemoryStream mStream = new MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(mStream, Encoding.UTF8);
            XmlDocument document = new XmlDocument();

            try
            {
                // Load the XmlDocument with the XML.
                document.LoadXml(xml);

                writer.Formatting = System.Xml.Formatting.Indented;

                // Write the XML into a formatting XmlTextWriter
                document.WriteContentTo(writer);
                writer.Flush();
                mStream.Flush();

                // Have to rewind the MemoryStream in order to read
                // its contents.
                mStream.Position = 0;

                // Read MemoryStream contents into a StreamReader.
                StreamReader sReader = new StreamReader(mStream);

                // Extract the text from the StreamReader.
                result = sReader.ReadToEnd();
            }
            catch (XmlException)
            {
                return xml;
            }

            mStream.Close();
            writer.Close();

            return result;
        }

        #endregion

        #region TestInterfaceDetermine
        public static InterfaceStructure GetInterfaceStructure(XmlDocument message, XMLMessageTypeOptions options, CommonFieldsManager commonFields)
        {
            return GetInterfaceStructure(message, options, commonFields, false);
        }

        public static InterfaceStructure GetInterfaceStructure(XmlDocument message, XMLMessageTypeOptions options, CommonFieldsManager commonFields, bool forValidation)
        {
            return GetInterfaceStructure(message, options, commonFields, forValidation, null);
        }

        /// <summary>
        /// A declaration's version, encoding and standalone values are written into options, and
        /// CreateXmlDeclaration is turned on, so a sample built later from the same options
        /// reproduces the declaration. Every other top-level node goes to the recursive builder,
        /// which skips anything that is not an element.
        /// </summary>
        public static InterfaceStructure GetInterfaceStructure(XmlDocument message, XMLMessageTypeOptions options, CommonFieldsManager commonFields, bool forValidation, int? maxSampleValuesPerField)
        {
            List<StructureField> fields = new List<StructureField>();
            if (message.HasChildNodes)
            {
                foreach (XmlNode node in message.ChildNodes)
                {        
                    // If we have a declaration, set it
                    if (node.NodeType == XmlNodeType.XmlDeclaration)
                    {                       
                        options.CreateXmlDeclaration = true;
                        XmlDeclaration dec = node as XmlDeclaration;
                        if (!string.IsNullOrEmpty(dec.Version))
                        {
                            options.XmlDeclarationVerson = dec.Version;
                        }

                        if (!string.IsNullOrEmpty(dec.Encoding))
                        {
                            options.XmlDeclarationEncoding = dec.Encoding;
                        }

                        if (!string.IsNullOrEmpty(dec.Standalone))
                        {
                            options.XmlDeclarationStandalone = dec.Standalone;
                        }
                        continue;
                    }

                    GetInterfaceStructure(node, fields, "", options, commonFields, null, maxSampleValuesPerField);
                }
            }

            InterfaceStructure iface = new InterfaceStructure(fields, MessageTypes.XML, options);
            DeterminCommonFields(iface, commonFields);
            return iface;
        }

        /// <summary>
        /// Builds one StructureFieldUI per element position: attributes become children marked
        /// IsAttribute, and text becomes samples. Paths carry no [n] index because consecutive
        /// repeats share one field. repeatSiblingField is that shared field, and when it is set,
        /// the node's values and children are merged into it instead of a new field being added.
        /// </summary>
        static void GetInterfaceStructure(XmlNode message, List<StructureField> structureFields, string parentPath, XMLMessageTypeOptions options, CommonFieldsManager commonFields, StructureFieldUI repeatSiblingField, int? maxSampleValuesPerField)
        {
            XmlElement element = message as XmlElement;
            if (element != null)
            {
                string path;
                XMLFieldMessageTypeOptions fieldOptions = null;
                if (string.IsNullOrEmpty(parentPath))
                {
                    path = element.LocalName;
                }
                else
                {
                    path = parentPath + "/" + element.LocalName;
                }

                // XmlElement.Prefix is an empty string, not null, when there is no prefix, so
                // options are made for every element. CreateNode later treats an empty
                // NamespacePrefix as an unqualified name.
                if (element.Prefix != null)
                {
                    fieldOptions = new XMLFieldMessageTypeOptions();
                    fieldOptions.NamespacePrefix = element.Prefix;
                }

                StructureFieldUI newStructureField = null;
                if (repeatSiblingField == null)
                {
                    newStructureField = new StructureFieldUI(element.LocalName, "", null, "", MessageTypes.XML, path, fieldOptions);
                }
                else
                {
                    newStructureField = repeatSiblingField;
                }

                //Add Attributes
                if (element.HasAttributes && repeatSiblingField == null)
                {
                    foreach (XmlAttribute att in element.Attributes)
                    {
                        if (att.Name.StartsWith("xmlns:", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (fieldOptions == null)
                            {
                                fieldOptions = new XMLFieldMessageTypeOptions();
                            }
                            fieldOptions.NameSpaceDefinitions.Add(new NameSpaceDefinition(att.LocalName, att.Value));
                        }
                        else
                        {
                            // The path keeps the qualified name, such as a/@x:id, while the field
                            // is named by the local name, id.
                            string attPath = path + "/@" + att.Name;
                            StructureFieldUI add = new StructureFieldUI(att.LocalName, "", att.Value, "", MessageTypes.XML, attPath, new XMLFieldMessageTypeOptions() { IsAttribute = true, NamespacePrefix = att.Prefix });
                            add.RuntimeValueAdd(att.Value, attPath);
                            newStructureField.Children.Add(add);
                        }
                    }
                }

                string lastElementName = null;

                //Add Elements
                if (element.HasChildNodes)
                {
                    foreach (XmlNode node in message.ChildNodes)
                    {
                        XmlNodeType type = node.NodeType;
                        switch (type)
                        {
                            case XmlNodeType.Element:

                                // In repeat mode, each child is merged into the first existing
                                // child with the same local name, ignoring case. FirstOrDefault
                                // gives null for a name the first occurrence lacked, and then a
                                // new field is appended to the shared field's children. The casts
                                // hold because every child this builder adds is a
                                // StructureFieldUI.
                                if (repeatSiblingField == null)
                                {
                                    StructureFieldUI repeatSibling = null; ;
                                    // A child with the same qualified name as the element just
                                    // before it, with only whitespace or comments between them, is
                                    // a repeat. Example: children a, a, b, a give one repeatable a
                                    // whose count rises once, then b, then a separate a.
                                    if (lastElementName == node.Name)
                                    {
                                        //It's a repeating node add to previous
                                        repeatSibling = (StructureFieldUI)newStructureField.Children.Last();
                                        repeatSibling.IsRepeatable = true;
                                        repeatSibling.SampleRepeatCount++;

                                    }

                                    GetInterfaceStructure(node, newStructureField.Children, path, options, commonFields, repeatSibling, maxSampleValuesPerField);
                                    lastElementName = node.Name;
                                }
                                else
                                {
                                    //We're creating a structure field for a node that repeated earlier in the message, therefore lookup and add to the repeat field children
                                    GetInterfaceStructure(node, newStructureField.Children, path, options, commonFields, (StructureFieldUI)repeatSiblingField.Children.FirstOrDefault(p => p.Name.Equals(node.LocalName, StringComparison.OrdinalIgnoreCase)), maxSampleValuesPerField);
                                }

                                break;
                            case XmlNodeType.CDATA:
                            case XmlNodeType.Text:
                                // Each text or CDATA node adds a sample, up to
                                // maxSampleValuesPerField, and a runtime value under the
                                // index-free path. So all occurrences of a repeated element pool
                                // their values on one field.
                                newStructureField.SampleValueAdd(node.Value, maxSampleValuesPerField);
                                newStructureField.RuntimeValueAdd(node.Value, path);
                                // Text between two same-named elements breaks the repeat, so they
                                // become separate fields.
                                lastElementName = null;
                                break;
                            default:
                                break;
                        }
                    }
                }

                if (repeatSiblingField == null)
                {
                    structureFields.Add(newStructureField);
                }

            }
        }

        /// <summary>
        /// Folds the last child into the one before it by marking that child repeatable, raising
        /// its count and removing the last child. It needs at least two children, or the indexing
        /// throws.
        /// </summary>
        private static void MergeRepeatFieldsTogether(StructureFieldUI nodeField)
        {
            nodeField.Children[nodeField.Children.Count - 2].IsRepeatable = true;
            nodeField.Children[nodeField.Children.Count - 2].SampleRepeatCount++;
            nodeField.Children.RemoveAt(nodeField.Children.Count - 1);
        }

        /// <summary>
        /// Does nothing without a manager. Otherwise it walks the whole tree, matching by HL7 names
        /// when the structure looks like HL7 and falling back to XML or JSON paths.
        /// </summary>
        public static void DeterminCommonFields(InterfaceStructure interfaceStructure, CommonFieldsManager commonFields)
        {
            if (commonFields == null)
            {
                return;
            }

            //First check if the source data has HL7 names on the nodes
            bool usesHL7 = HasHL7NodeNames(interfaceStructure);

            DeterminCommonField(interfaceStructure.Fields, null, null, commonFields, usesHL7, interfaceStructure.MessageType);
        }

        /// <summary>
        /// Each field's match becomes the parent context for its own children. A field without a
        /// match passes null, so its children lose any context from higher up.
        /// </summary>
        private static void DeterminCommonField(List<StructureField> fields, CommonFields.CommonField parentCommonField, StructureField parent, CommonFieldsManager commonFields, bool usesHL7, MessageTypes messageType)
        {
            foreach (StructureField structureField in fields)
            {
                CommonFields.CommonField newParentCommonField = DeterminCommonField(structureField, parentCommonField, parent, commonFields, usesHL7, messageType);

                if (structureField.HasChildren)
                {
                    DeterminCommonField(structureField.Children, newParentCommonField, structureField, commonFields, usesHL7, messageType);
                }
            }
        }

        /// <summary>
        /// With HL7 naming, the field name is tried as an HL7 path. If that fails under a matched
        /// parent, the part from the first dot on is joined to the parent's name: parent PID.5 with
        /// child XPN.1 tries PID.5.1. If no match is found, the XML or JSON path lookup decides. A
        /// match is stored on the field as text and returned; no match returns null and leaves the
        /// field unchanged.
        /// </summary>
        public static CommonFields.CommonField DeterminCommonField(StructureField structureField, CommonFields.CommonField parentCommonField, StructureField parent, CommonFieldsManager commonFields, bool usesHL7, MessageTypes messageType)
        {
            CommonFields.CommonField commonField = null;
            if (usesHL7)
            {
                commonField = commonFields.GetByHL7Path(structureField.Name);
                if (commonField == null && parentCommonField != null)
                {
                    int dotPos = structureField.Name.IndexOf('.');
                    if (dotPos > -1)
                    {
                        string checkName = parent.Name + structureField.Name.Substring(dotPos);
                        commonField = commonFields.GetByHL7Path(checkName);
                    }

                }
            }

            //Then check for CommonField for XML Path Heirarchy
            if (commonField == null)
            {
                commonField = commonFields.GetByXMLOrJSONPath(structureField, parentCommonField, parent, messageType);
            }

            if (commonField != null)
            {
                structureField.CommonField = commonField.ToString();
                return commonField;
            }
            return null;
        }

        /// <summary>
        /// True only when a field named MSH, ignoring case, sits at the root or one level below it
        /// and has a child named MSH.1, as in &lt;HL7Message&gt;&lt;MSH&gt;&lt;MSH.1&gt;.
        /// </summary>
        private static bool HasHL7NodeNames(InterfaceStructure interfaceStructure)
        {
            //Check for an MSH segment at the root or directly under a root node
            StructureField msh = null;
            if (interfaceStructure.Fields.Count > 0)
            {
                foreach (StructureField field in interfaceStructure.Fields)
                {
                    if (field.Name.Equals("MSH", StringComparison.OrdinalIgnoreCase))
                    {
                        msh = field;
                        break;
                    }
                    if (field.HasChildren)
                    {
                        foreach (StructureField child in field.Children)
                        {
                            if (child.Name.Equals("MSH", StringComparison.OrdinalIgnoreCase))
                            {
                                msh = child;
                                break;
                            }
                        }
                    }
                }

                if (msh != null && msh.HasChildren)
                {
                    foreach (StructureField child in msh.Children)
                    {
                        if (child.Name.Equals("MSH.1", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;

        }

        
        #endregion
    }
}
