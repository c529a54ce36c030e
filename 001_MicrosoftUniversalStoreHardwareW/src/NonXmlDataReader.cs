using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Xml;

namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    /// <summary>
    /// This class provides an interface for constructing an XmlReader
    /// for a non-XML data source.
    /// </summary>
    public abstract class NonXmlDataReader : XmlReader, IDisposable
    {
        #region Protected constants
        /// <summary>
        /// Indicates the start state for the Read method.
        /// </summary>
        protected const string StartState = "NonXmlDataReaderStartState";
        #endregion // Protected constants

        #region Private constants
        /// <summary>
        /// Shared by both attribute indexers and MoveToAttribute(int), so every out-of-range
        /// attribute index reports the same message.
        /// </summary>
        private const string _attributeIndexOutOfRange = "The index of the attribute was out of range.";
        /// <summary>
        /// QuoteChar always reports a double quote, because attribute values come from plain text
        /// and never had quotes of their own.
        /// </summary>
        private const char _quoteChar = '"';
        #endregion // Private constants

        #region Private fields
        /// <summary>
        /// Non-null only after ReadAttributeValue; while set, Name, Value, NodeType, Depth and
        /// AttributeCount describe this synthetic text node instead of the element or attribute.
        /// </summary>
        private IsolatedXmlNode _attributeValueNode;
        /// <summary>
        /// -1 means the reader sits on the element itself; 0 or more selects an attribute of
        /// _currentNode.
        /// </summary>
        private int _currentAttributeIndex;
        private IsolatedXmlNode _currentNode;
        /// <summary>
        /// Passed to GetNextNode so the subclass knows where it is: StartState first, then the last
        /// node's name, or "/" plus the name after an end element.
        /// </summary>
        private string _currentState;
        private StreamReader _inputData;
        /// <summary>
        /// Lines that were peeked or pushed back wait here and are served before new lines are read
        /// from _inputData.
        /// </summary>
        private Queue _inputDataQueue;
        /// <summary>
        /// Counts lines handed out by DequeueInputLine, minus lines given back through
        /// EnqueueInputLine.
        /// </summary>
        private int _lineNumber;
        private NameTable _nameTable;
        /// <summary>
        /// Holds non-empty elements that are still open, so Read can close them with end elements
        /// once GetNextNode returns null.
        /// </summary>
        private Stack _openElements;
        private ReadState _readState;
        private string _url;
        private string _value;
        #endregion // Private fields

        /// <summary>
        /// Returns the next node.
        /// </summary>
        /// <param name="currentState">The current state.</param>
        /// <returns>The next node.</returns>
        /// <remarks>
        /// Returns null when there are no more nodes to return.
        /// </remarks>
        protected abstract IsolatedXmlNode GetNextNode(string currentState);

        #region Protected class IsolatedXmlNode
        /// <summary>
        /// Provides fields and methods for a node used to construct an XmlReader for a
        /// non-XML data source.
        /// </summary>
        protected class IsolatedXmlNode
        {
            #region Private fields
            private NameValueCollection _attributes;
            private bool _isEmpty;
            private string _name;
            private XmlNodeType _nodeType;
            private string _value;
            #endregion // Private fields

            #region Public constructors
            /// <summary>
            /// Initializes a new instance of the IsolatedXmlNode class.
            /// </summary>
            public IsolatedXmlNode()
                : this(string.Empty, XmlNodeType.None)
            { }

            /// <summary>
            /// Initializes a new instance of the IsolatedXmlNode class
            /// with the specified initial values.
            /// </summary>
            /// <param name="nodeType">
            /// The XmlNodeType of this XmlNode.
            /// </param>
            public IsolatedXmlNode(XmlNodeType nodeType)
                : this(string.Empty, nodeType)
            { }

            /// <summary>
            /// Initializes a new instance of the IsolatedXmlNode class
            /// with the specified initial values.
            /// </summary>
            /// <param name="name">The name of this XmlNode.</param>
            public IsolatedXmlNode(string name)
                : this(name, XmlNodeType.Element)
            { }

            /// <summary>
            /// Initializes a new instance of the IsolatedXmlNode class
            /// with the specified initial values.
            /// </summary>
            /// <param name="name">The name of this XmlNode.</param>
            /// <param name="nodeType">
            /// The XmlNodeType of this XmlNode.
            /// </param>
            public IsolatedXmlNode(string name, XmlNodeType nodeType)
                : this(name, nodeType, false)
            { }

            /// <summary>
            /// Initializes a new instance of the IsolatedXmlNode class
            /// with the specified initial values.
            /// </summary>
            /// <param name="name">The name of this XmlNode.</param>
            /// <param name="nodeType">
            /// The XmlNodeType of this XmlNode.
            /// </param>
            /// <param name="isEmpty">
            /// 'true' if this XmlNode represents an empty element,
            /// otherwise 'false'.
            /// </param>
            /// <exception cref="ArgumentNullException">
            /// If the specified name is null.
            /// </exception>
            public IsolatedXmlNode(string name, XmlNodeType nodeType, bool isEmpty)
            {
                // A null name is rejected because Name, LocalName and the end-element state string
                // all depend on it.
                if (name == null)
                    throw new ArgumentNullException("name", "The name cannot be null.");

                _attributes = new NameValueCollection();
                _isEmpty = isEmpty;
                _name = name;
                _nodeType = nodeType;
                _value = string.Empty;
            }
            #endregion // Public constructors

            #region Public properties
            /// <summary>
            /// Gets a value that indicates whether this is an empty element.
            /// </summary>
            public bool IsEmpty
            {
                get { return _isEmpty; }
            }

            /// <summary>
            /// Gets a NameValueCollection collection containing
            /// this XmlNode's attributes.
            /// </summary>
            public NameValueCollection Attributes
            {
                get { return _attributes; }
            }

            /// <summary>
            /// Gets/Sets the name of this XmlNode.
            /// </summary>
            /// <exception cref="ArgumentNullException">
            /// If the specified name is null.
            /// </exception>
            public string Name
            {
                get { return _name; }
                set
                {
                    if (value == null)
                        throw new ArgumentNullException("Name", "The Name cannot be null.");

                    _name = value;
                }
            }

            /// <summary>
            /// Gets/Sets the XmlNodeType of this XmlNode.
            /// </summary>
            public XmlNodeType NodeType
            {
                get { return _nodeType; }
                set { _nodeType = value; }
            }

            /// <summary>
            /// Gets/Sets the value of this XmlNode.
            /// </summary>
            public string Value
            {
                get { return _value; }
                set { _value = value; }
            }
            #endregion // Public properties

            #region Public indexers
            /// <summary>
            /// Indexer to retrieve the value of the attribute with
            /// the specified index from this instance.
            /// </summary>
            /// <exception cref="ArgumentOutOfRangeException">
            /// If the specified index is negative or greater than the number of
            /// attributes.
            /// </exception>
            public string this[int index]
            {
                get
                {
                    // The explicit check gives a clear ArgumentOutOfRangeException with the shared
                    // message.
                    if (0 > index || index >= _attributes.Count)
                        throw new ArgumentOutOfRangeException(
                            "index", index, _attributeIndexOutOfRange);

                    return _attributes[index];
                }
            }

            /// <summary>
            /// Indexer to retrieve the value of the attribute with
            /// the specified name from this instance.
            /// </summary>
            public string this[string name]
            {
                get { return _attributes[name]; }
            }
            #endregion // Public indexers
        }
        #endregion // Protected class IsolatedXmlNode

        #region Public extensions of abstract methods
        /// <summary>
        /// Gets the number of attributes on the current node.
        /// </summary>
        public override Int32 AttributeCount
        {
            get
            {
                // While an attribute value is being read, the synthetic text node has no
                // attributes, so the count drops to 0.
                return (_attributeValueNode == null)
                    ? _currentNode.Attributes.Count
                    : _attributeValueNode.Attributes.Count;
            }
        }

        /// <summary>
        /// Gets the base URI of this node.
        /// </summary>
        public override string BaseURI
        {
            get { return _url; }
        }

        /// <summary>
        /// Gets a value indicating whether the reader can handle external entities.
        /// </summary>
        /// <returns>
        /// true if the reader can handle external entities; otherwise false.
        /// </returns>
        public override Boolean CanResolveEntity
        {
            get { return false; }
        }

        /// <summary>
        /// When overridden in a derived class, gets the depth of the current node in
        /// the XML document.
        /// </summary>
        /// <returns>
        /// The depth of the current node in the XML document.
        /// </returns>
        public override Int32 Depth
        {
            get
            {
                // Depth is the open-element count, minus one when the current node is the
                // innermost open element, plus one for an attribute and one more for its value.
                // Example: a child element inside one open element has 2 open, minus 1, giving
                // depth 1; its attribute is at 2, and that attribute's value is at 3.
                int depth = _openElements.Count;
                if (_openElements.Count > 0 && _openElements.Peek() == _currentNode)
                    depth--;
                if (_currentAttributeIndex > -1)
                    depth++;
                if (_attributeValueNode != null)
                    depth++;
                return depth;
            }
        }

        /// <summary>
        /// Gets a value that indicates whether the reader is positioned at the end of
        /// the stream.
        /// </summary>
        public override Boolean EOF
        {
            get { return _readState == ReadState.EndOfFile; }
        }

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether the
        /// current node can have a System.Xml.XmlReader.Value.
        /// </summary>
        /// <returns>
        /// true if the node on which the reader is currently positioned can have a Value;
        /// otherwise, false.
        /// </returns>
        public override Boolean HasValue
        {
            get
            {
                switch (NodeType)
                {
                    case XmlNodeType.Attribute:
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.ProcessingInstruction:
                    case XmlNodeType.Comment:
                    case XmlNodeType.DocumentType:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                    case XmlNodeType.XmlDeclaration:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether the
        /// current node is an attribute that was generated from the default value
        /// defined in the DTD or schema.
        /// </summary>
        public override Boolean IsDefault
        {
            get { return false; }
        }

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether the
        /// current node is an empty element (for example, <MyElement/>).
        /// </summary>
        public override Boolean IsEmptyElement
        {
            get
            {
                // Only elements can be empty; an end element popped from the stack was pushed
                // because IsEmpty was false, so it reports false.
                return (_attributeValueNode == null)
                    ? _currentNode.NodeType == XmlNodeType.Element && _currentNode.IsEmpty
                    : _attributeValueNode.IsEmpty;
            }
        }

        /// <summary>
        /// When overridden in a derived class, gets the local name of the current node.
        /// </summary>
        /// <returns>
        /// The name of the current node with the prefix removed. For example,
        /// LocalName is 'book' for the element 'bk:book'. For node types
        /// that do not have a name (like Text, Comment, and so on), this
        /// property returns string.Empty.
        /// </returns>
        public override String LocalName
        {
            get { return Name; }
        }

        /// <summary>
        /// When overridden in a derived class, gets the qualified name of the current
        /// node.
        /// </summary>
        /// <returns>
        /// The qualified name of the current node. For example, Name is 'bk:book' for
        /// the element 'bk:book'. For node types that do not have a name
        /// (like Text, Comment, and so on), this property returns string.Empty.
        /// </returns>
        public override String Name
        {
            get
            {
                if (_attributeValueNode == null)
                {
                    // Attribute names come from the key order of the NameValueCollection, so the
                    // index matches the order in which the subclass added them.
                    if (_currentAttributeIndex < 0)
                        return _currentNode.Name;
                    else
                        return _currentNode.Attributes.Keys[_currentAttributeIndex];
                }
                else
                    return _attributeValueNode.Name;
            }
        }

        /// <summary>
        /// When overridden in a derived class, gets the namespace URI (as defined in
        /// the World Wide Web Consortium (W3C) Namespaces in XML specification 1.0)
        /// of the current node.
        /// </summary>
        /// <returns>
        /// The namespace URI of the current node; otherwise an empty string.
        /// </returns>
        public override String NamespaceURI
        {
            // Returns the same empty string as BaseURI; this reader does not use namespaces.
            get { return _url; }
        }

        /// <summary>
        /// When overridden in a derived class, gets the XmlNameTable associated with
        /// this implementation.
        /// </summary>
        /// <returns>
        /// The XmlNameTable enabling you to get the atomized version of a string within
        /// the node.
        /// </returns>
        public override XmlNameTable NameTable
        {
            get { return _nameTable; }
        }

        /// <summary>
        /// When overridden in a derived class, gets the type of the current node.
        /// </summary>
        /// <returns>
        /// One of the System.Xml.XmlNodeType values representing the type of the current
        /// node.
        /// </returns>
        public override XmlNodeType NodeType
        {
            get
            {
                return (_attributeValueNode == null)
                    ? (_currentAttributeIndex > -1)
                        ? XmlNodeType.Attribute
                        : _currentNode.NodeType
                    : _attributeValueNode.NodeType;
            }
        }

        /// <summary>
        /// When overridden in a derived class, gets the namespace prefix associated
        /// with the current node.
        /// </summary>
        /// <returns>
        /// The namespace prefix associated with the current node.
        /// </returns>
        public override String Prefix
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// When overridden in a derived class, gets the quotation mark character used
        /// to enclose the value of an attribute node.
        /// </summary>
        /// <returns>
        /// The quotation mark character (" or ') used to enclose the value of an attribute
        /// node.
        /// </returns>
        public override Char QuoteChar
        {
            get { return _quoteChar; }
        }

        /// <summary>
        /// Gets the state of the reader.
        /// </summary>
        public override ReadState ReadState
        {
            get { return _readState; }
        }

        /// <summary>
        /// When overridden in a derived class, gets the text value of the current node.
        /// </summary>
        public override String Value
        {
            get
            {
                return (_attributeValueNode == null)
                    ? (_currentAttributeIndex < 0)
                        ? _currentNode.Value
                        : _currentNode.Attributes[_currentAttributeIndex]
                    : _attributeValueNode.Value;
            }
        }

        /// <summary>
        /// When overridden in a derived class, gets the current xml:lang scope.
        /// </summary>
        /// <returns>
        /// The current xml:lang scope.
        /// </returns>
        public override string XmlLang
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// When overridden in a derived class, gets the current xml:space scope.
        /// </summary>
        /// <returns>
        /// One of the System.Xml.XmlSpace values. If no xml:space scope exists, this
        /// property defaults.
        /// </returns>
        public override XmlSpace XmlSpace
        {
            get { return XmlSpace.None; }
        }
        #endregion // Public extensions of abstract methods


        #region Public methods
        /// <summary>
        /// Gets the value, as a <c>String</c>, of the attribute with the specified index.
        /// </summary>
        /// <param name="i">
        /// The index of the attribute in the collection to retrieve.
        /// </param>
        /// <returns>
        /// A <c>String</c> containing the value of the attribute
        /// with the specified index, or null if there is no attribute
        /// with that index.
        /// </returns>
        /// <exception cref="ArgumentOutOfRangeException">
        /// If the specified index is negative or greater than the number of
        /// attributes.
        /// </exception>
        public override string GetAttribute(int i)
        {
            // Goes through the indexer, so a bad index throws instead of returning null, which
            // differs from the summary above.
            return this[i];
        }

        /// <summary>
        /// Gets the value, as a String, of the attribute with the specified name.
        /// </summary>
        /// <param name="name">
        /// The name of the attribute in the collection to retrieve.
        /// </param>
        /// <returns>
        /// A string containing the value of the attribute with the specified name, or
        /// null if there is no attribute with that name.
        /// </returns>
        public override string GetAttribute(string name)
        {
            return this[name];
        }

        /// <summary>
        /// Not supported by this reader.
        /// </summary>
        /// <param name="name">The local name of the attribute.</param>
        /// <param name="namespaceURI">
        /// The namespace URI of the attribute.
        /// </param>
        /// <returns>Never returns.</returns>
        public override string GetAttribute(string name, string namespaceURI)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported by this reader.
        /// </summary>
        /// <returns>Never returns.</returns>
        /// <param name="prefix">
        /// The prefix whose namespace URI you want to resolve.
        /// </param>
        public override string LookupNamespace(string prefix)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Moves to the attribute with the specified index.
        /// </summary>
        /// <param name="i">
        /// The index into the collection of attributes.
        /// </param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// If the specified index is negative or greater than the number
        /// of attributes.
        /// </exception>
        public override void MoveToAttribute(int i)
        {
            // Checks against the element's attributes rather than AttributeCount, so the check
            // still holds while an attribute value is being read.
            if (0 > i || i >= _currentNode.Attributes.Count)
                throw new ArgumentOutOfRangeException(
                    "i", i, _attributeIndexOutOfRange);

            _attributeValueNode = null;
            _currentAttributeIndex = i;
        }

        /// <summary>
        /// Moves to the attribute with the specified name.
        /// </summary>
        /// <param name="name">
        /// The qualified name of the attribute.
        /// </param>
        /// <returns>
        /// true if the attribute is found; otherwise, false.
        /// </returns>
        public override bool MoveToAttribute(string name)
        {
            bool returnValue = false;
            for (int i = 0; i < _currentNode.Attributes.Count; i++)
            {
                // Uses an ordinal, case-sensitive match; if a key appears twice, the first
                // occurrence wins.
                if (_currentNode.Attributes.Keys[i] == name)
                {
                    returnValue = true;
                    _attributeValueNode = null;
                    _currentAttributeIndex = i;
                    break;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Not supported by this reader.
        /// </summary>
        /// <returns>Never returns.</returns>
        /// <param name="name">
        /// The local name of the attribute.
        /// </param>
        /// <param name="ns">
        /// The namespace URI of the attribute.
        /// </param>
        public override bool MoveToAttribute(string name, string ns)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Moves to the element that contains the current attribute node.
        /// </summary>
        /// <returns>
        /// Always true.
        /// </returns>
        public override bool MoveToElement()
        {
            // Clearing both fields is enough to return to the element, because the element node
            // itself never changes while attributes are visited.
            _attributeValueNode = null;
            _currentAttributeIndex = -1;
            return true;
        }

        /// <summary>
        /// Moves to the first attribute.
        /// </summary>
        /// <returns>
        /// true if the attribute is moved successfully, false if there are no attributes.
        /// </returns>
        public override Boolean MoveToFirstAttribute()
        {
            if (_currentNode.Attributes.Count > 0)
            {
                _attributeValueNode = null;
                _currentAttributeIndex = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves to the next attribute.
        /// </summary>
        /// <returns>
        /// true if there is a next attribute; false if there are no more attributes.
        /// </returns>
        public override Boolean MoveToNextAttribute()
        {
            // From the element, where the index is -1, this moves to the first attribute. It
            // returns false when there are none.
            if (_currentAttributeIndex < _currentNode.Attributes.Count - 1)
            {
                _attributeValueNode = null;
                _currentAttributeIndex++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses the next non-XML data node.
        /// </summary>
        /// <returns>
        /// true if the next data node was read successfully; false if there are no more
        /// nodes to read.
        /// </returns>
        public override bool Read()
        {
            IsolatedXmlNode returnNode = null;
            // Error, EndOfFile and Closed are terminal states; once one is reached, Read returns
            // false and the subclass is never called again.
            switch (_readState)
            {
                case ReadState.Initial:
                    _readState = ReadState.Interactive;
                    break;
                case ReadState.Interactive:
                    break;
                case ReadState.Error:
                case ReadState.EndOfFile:
                case ReadState.Closed:
                    return false;
                default:
                    throw new InvalidOperationException(
                        "Read called with an unhandled ReadState: " + _readState.ToString());
            }

            // A subclass failure puts the reader in Error, so later Read calls return false
            // instead of parsing from a partial state.
            try
            {
                returnNode = GetNextNode(_currentState);
            }
            catch (Exception exception)
            {
                _readState = ReadState.Error;
                // Rethrowing with "throw exception" resets the stack trace to this line.
                throw exception;
            }

            // When the subclass runs out of nodes, open elements are closed one by one, innermost
            // first, before EndOfFile is reported.
            if (returnNode == null)
            {
                if (_openElements.Count > 0)
                {
                    returnNode = (IsolatedXmlNode)_openElements.Pop();
                    // The same node object that was pushed is reused as the end element, so its
                    // name and attributes stay with it.
                    returnNode.NodeType = XmlNodeType.EndElement;
                }
                else
                    _readState = ReadState.EndOfFile;
            }
            else if (returnNode.NodeType == XmlNodeType.Element && !returnNode.IsEmpty)
                _openElements.Push(returnNode);

            // Moving to any new node drops the attribute position and any attribute value.
            if (returnNode != null)
            {
                _attributeValueNode = null;
                _currentAttributeIndex = -1;
                _currentNode = returnNode;
                if (returnNode.NodeType == XmlNodeType.EndElement)
                    _currentState = "/" + returnNode.Name;
                else
                    _currentState = returnNode.Name;
            }
            return (returnNode != null);
        }

        /// <summary>
        /// Parses the attribute value into one or more Text, EntityReference, or EndEntity
        /// nodes.
        /// </summary>
        /// <returns>
        /// true if a value node was created; false if the reader is not positioned on an
        /// attribute or the value has already been read.
        /// </returns>
        public override bool ReadAttributeValue()
        {
            // Returns true only once per attribute; a second call returns false until the reader
            // moves to another attribute or node.
            if (_currentAttributeIndex < 0 || _attributeValueNode != null)
                return false;

            _attributeValueNode = new IsolatedXmlNode(string.Empty, XmlNodeType.Text);
            _attributeValueNode.Value = _currentNode[_currentAttributeIndex];
            return true;
        }

        /// <summary>
        /// Not supported by this reader.
        /// </summary>
        public override void ResolveEntity()
        {
            throw new NotSupportedException();
        }
        #endregion // Public methods

        #region Protected methods
        /// <summary>
        /// Initializes the NonXmlDataReader to the state necessary for this instance
        /// to return non-XML data nodes.
        /// </summary>
        /// <param name="input">
        /// A Stream containing the input data.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// If the specified input is null.
        /// </exception>
        protected void Initialize(Stream input)
        {
            if (input == null)
                throw new ArgumentNullException("input", "The stream cannot be null.");

            // An empty URL here tells the private overload to wrap the given stream rather than
            // open a file.
            Initialize(input, string.Empty);
        }

        /// <summary>
        /// Initializes the NonXmlDataReader to the state necessary for this instance
        /// to return non-XML data nodes.
        /// </summary>
        /// <param name="url">
        /// The url, file name, or other resource name of the input data.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// If the url is null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// If the url is an empty string.
        /// </exception>
        protected void Initialize(string url)
        {
            if (url == null)
                throw new ArgumentNullException("url", "The URL cannot be null.");

            if (url.Length == 0)
                throw new ArgumentException(
                    "The URL cannot be an empty string.", "url");

            // A null stream makes the private overload open the file at url.
            Initialize(null, url);
        }

        /// <summary>
        /// Resets every field, so calling Initialize again starts over from StartState with empty
        /// queues and stacks.
        /// </summary>
        private void Initialize(Stream input, string url)
        {
            _attributeValueNode = null;
            _currentAttributeIndex = -1;
            _currentNode = new IsolatedXmlNode();
            _currentState = StartState;
            _inputData = (input == null)
                ? new StreamReader(url)
                : new StreamReader(input);
            _inputDataQueue = new Queue();
            _lineNumber = 0;
            _nameTable = new NameTable();
            _openElements = new Stack();
            _readState = ReadState.Initial;
            // The URL argument is used only to open the file; BaseURI and NamespaceURI always stay
            // empty.
            _url = string.Empty;
            _value = string.Empty;
        }

        /// <summary>
        /// Returns the next line of non-XML input data, but does not
        /// remove it from the input data.
        /// </summary>
        /// <returns>
        /// The next line of non-XML input data, or null if there
        /// are no more lines.
        /// </returns>
        protected virtual string PeekInputLine()
        {
            if (_inputDataQueue.Count > 0)
                return (string)_inputDataQueue.Peek();

            // A line read only to peek is queued, so the next DequeueInputLine returns that same
            // line.
            string inputData = _inputData.ReadLine();
            if (inputData != null)
                _inputDataQueue.Enqueue(inputData);
            return inputData;
        }

        /// <summary>
        /// Removes and returns the next line of non-XML input data.
        /// </summary>
        /// <returns>
        /// The next line of non-XML input data, or null if there
        /// are no more lines.
        /// </returns>
        protected virtual string DequeueInputLine()
        {
            // The count goes up even when the result is null at the end of input.
            _lineNumber++;

            if (_inputDataQueue.Count > 0)
                return (string)_inputDataQueue.Dequeue();

            return _inputData.ReadLine();
        }

        /// <summary>
        /// Adds a line of non-XML input data to the tail of the
        /// queue of input data.
        /// </summary>
        /// <param name="inputLine">
        /// The non-XML input data to add to the queue.
        /// </param>
        protected virtual void EnqueueInputLine(string inputLine)
        {
            // Pushed-back lines join the tail of the queue. If lines were already peeked, the
            // pushed line comes after them, not first.
            _lineNumber--;

            _inputDataQueue.Enqueue(inputLine);
        }
        #endregion // Protected methods

        #region IDisposable implementation
        /// <summary>
        /// Changes the ReadState of this NonXmlDataReader to Closed.
        /// </summary>
        public override void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Changes the ReadState of this XmlReader to Closed.
        /// </summary>
        public void Dispose()
        {
            // Safe to call more than once; the stream is closed only on the first call.
            if (_readState != ReadState.Closed)
            {
                // Throws NullReferenceException if Initialize was never called.
                _inputData.Close();
                _readState = ReadState.Closed;
            }
        }
        #endregion // IDisposable implementation

        #region Protected properties
        /// <summary>
        /// Gets the current line number of non-XML data being parsed
        /// </summary>
        protected virtual int LineNumber
        {
            get { return _lineNumber; }
        }
        #endregion // Protected properties

        #region Public indexers
        /// <summary>
        /// Gets the value of the attribute with the specified index. 
        /// </summary>
        /// <param name="i">The index of the attribute.</param>
        public override string this[int i]
        {
            get
            {
                if (0 > i || i >= _currentNode.Attributes.Count)
                    throw new ArgumentOutOfRangeException(
                        "i", i, _attributeIndexOutOfRange);

                return _currentNode[i];
            }
        }

        /// <summary>
        /// Gets the value of the attribute with the specified System.Xml.XmlReader.Name. 
        /// </summary>
        /// <param name="name">
        /// The qualified name of the attribute. 
        /// </param>
        public override string this[string name]
        {
            get
            {
                return _currentNode[name];
            }
        }
        #endregion // Public indexers
    }
}
