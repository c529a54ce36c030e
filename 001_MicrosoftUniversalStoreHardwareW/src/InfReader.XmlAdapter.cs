using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    /// <summary>
    /// This class reads a non-XML data source and presents it as XML by
    /// implementing the <see cref="GetNextNode"/> method.
    /// </summary>
    public class InfReader : NonXmlDataReader
    {
        /// <summary>
        /// Starting capacity only; the builder grows past it for longer fields.
        /// </summary>
        private const int _initialFieldBufferSize = 512;
        private const string _attributeSectionName = "name";
        private const string _attributeItemKey = "key";
        private const string _elementInf = "inf";
        private const string _endElementInf = "/inf";
        private const string _elementSection = "section";
        private const string _endElementSection = "/section";
        private const string _elementItem = "item";
        private const string _endElementItem = "/item";
        private const string _elementField = "field";
        private const string _endElementField = "/field";
        private const string _textField = "textField";
        private const char _carriageReturn = '\r';
        private const char _comment = ';';
        private const char _fieldSeparator = ',';
        private const char _keyAssignment = '=';
        private const char _lineContinuation = '\\';
        private const char _quotation = '\"';
        private const char _sectionNameEnd = ']';
        private const char _sectionNameStart = '[';
        private const char _endOfFile = '\x001a';

        private StringBuilder _fieldBuffer;
        private System.Collections.Specialized.StringCollection _fields;
        private bool _foundFirstSection;

        /// <summary>
        /// Gets or sets the URL of the file being read. Used for error reporting.
        /// </summary>
        private string Url { get; set; }

        /// <summary>
        /// Uses a stream to initialize a new, forward-only, read-only, non-validating instance of the <see cref="InfReader"/> class.
        /// </summary>
        /// <param name="input">The stream that contains the data to be read.
        /// The base <see cref="Stream.Position"/> should be at the start of the data.</param>
        public InfReader(Stream input) : this(input, false) { }

        /// <summary>
        /// Lines are scanned for this string and each occurrence becomes a space, so stray NUL
        /// characters never break tokens apart.
        /// </summary>
        private readonly string _nullCharacter = '\0'.ToString();
        private readonly byte[] Utf8Bom = { 0xEF, 0xBB, 0xBF };
        private readonly byte[] UnicodeLEBom = { 0xFF, 0xFE };
        private readonly byte[] UnicodeBEBom = { 0xFE, 0xFF };

        /// <summary>
        /// Uses a stream to initialize a new, forward-only, read-only, non-validating instance of the <see cref="InfReader"/> class.
        /// </summary>
        /// <param name="input">The stream that contains the data to be read.
        /// The base <see cref="Stream.Position"/> should be at the start of the data.</param>
        /// <param name="forceMissingByteOrderMarkToUnicode">if set to <c>true</c> the inf file will be forced to be read as Unicode if a byte order mark is missing.</param>
        public InfReader(Stream input, bool forceMissingByteOrderMarkToUnicode)
        {
            // The whole stream is read from its current position into memory, so the stream must
            // report Length and hold only the INF data.
            if (forceMissingByteOrderMarkToUnicode)
            {
                if (input == null) throw new ArgumentNullException("input", "The stream cannot be null.");
                var bytes = new byte[input.Length];
                input.Read(bytes, 0, bytes.Length);
                // The stream passed in is replaced by an in-memory copy; the caller's stream is
                // not read again after this.
                input = ForceMissingBOMToUnicode(bytes);
            }
            Initialize(input);
            Initialize();
        }

        /// <summary>
        /// Initializes a new, forward-only, read-only, non-validating instance of the <see cref="InfReader"/> class using the specified URL.
        /// </summary>
        /// <param name="url">The URL to be read.</param>
        public InfReader(string url) : this(url, false)
        {
            // Url is used only in ParsingException messages; the other constructors leave it null.
            Url = url;
        }

        /// <summary>
        /// Initializes a new, forward-only, read-only, non-validating instance of the <see cref="InfReader"/> class using the specified URL.
        /// </summary>
        /// <param name="url">The URL to be read.</param>
        /// <param name="forceMissingByteOrderMarkToUnicode">if set to <c>true</c> the inf file will be forced to be read as Unicode if a byte order mark is missing.</param>
        public InfReader(string url, bool forceMissingByteOrderMarkToUnicode)
        {
            if (forceMissingByteOrderMarkToUnicode)
            {
                if (url == null) throw new ArgumentNullException("url", "The URL cannot be null.");
                if (url.Length == 0) throw new ArgumentException("The URL cannot be an empty string.", "url");
                byte[] bytes;
                using (var file = File.OpenRead(url))
                {
                    bytes = new byte[file.Length];
                    file.Read(bytes, 0, bytes.Length);
                }
                Initialize(ForceMissingBOMToUnicode(bytes));
            }
            else Initialize(url);
            // Runs after the source is set so the buffers and name table entries exist before the
            // first GetNextNode call.
            Initialize();
        }

        private void Initialize()
        {
            _fieldBuffer = new StringBuilder(_initialFieldBufferSize);
            _fields = new System.Collections.Specialized.StringCollection();
            // Anything before the first "[" line is skipped once; this flag makes the skip happen
            // only for the first section.
            _foundFirstSection = false;
            // Adding the element and attribute names to the name table lets later lookups compare
            // by reference.
            NameTable.Add(_elementInf);
            NameTable.Add(_elementSection);
            NameTable.Add(_elementItem);
            NameTable.Add(_elementField);
            NameTable.Add(_attributeSectionName);
            NameTable.Add(_attributeItemKey);
        }

        /// <summary>
        /// Returns a stream that always starts with a byte-order mark. Input that already has a
        /// UTF-8, UTF-16 LE or UTF-16 BE mark is copied unchanged. Other input is treated as the
        /// system ANSI code page and re-encoded as UTF-16 LE.
        /// </summary>
        private MemoryStream ForceMissingBOMToUnicode(byte[] bytes)
        {
            Debug.Assert(bytes != null, "The bytes array cannot be null.");

            var needsToAddBOM = true;

            // The length checks keep short files from indexing past the end; a one-byte file gets
            // a mark added.
            if (bytes.Length > 2 && (bytes[0] == Utf8Bom[0] && bytes[1] == Utf8Bom[1] && bytes[2] == Utf8Bom[2]))
            {
                needsToAddBOM = false;
            }
            else if (bytes.Length > 1 && ((bytes[0] == UnicodeLEBom[0] && bytes[1] == UnicodeLEBom[1]) ||
                (bytes[0] == UnicodeBEBom[0] && bytes[1] == UnicodeBEBom[1])))
            {
                needsToAddBOM = false;
            }

            MemoryStream memoryStream;
            if (needsToAddBOM)
            {
                // Encoding.Default is the machine's ANSI code page, so the result depends on the
                // host locale.
                bytes = Encoding.Convert(Encoding.Default, Encoding.Unicode, bytes);
                // Two extra bytes make room for the FF FE mark written ahead of the converted
                // text.
                memoryStream = new MemoryStream(bytes.Length + 2);
                memoryStream.WriteByte(UnicodeLEBom[0]);
                memoryStream.WriteByte(UnicodeLEBom[1]);
            }
            else
            {
                memoryStream = new MemoryStream(bytes.Length);
            }


            memoryStream.Write(bytes, 0, bytes.Length);
            // Rewinds so the reader starts at the byte-order mark rather than at the end of the
            // stream.
            memoryStream.Position = 0;

            return memoryStream;
        }

        /// <summary>
        /// Gets the next node.
        /// </summary>
        /// <param name="currentState">The name of the node that is currently set as the current
        /// node of the <see cref="XmlTextReader"/> since the last call to Read().</param>
        /// <returns>
        /// An <see cref="IsolatedXmlNode"/> with the node's data or null if there are no more nodes.
        /// </returns>
        protected override IsolatedXmlNode GetNextNode(string currentState)
        {
            // Each call returns one node, chosen by the previous node. The order is inf, then
            // section, item, field and text nodes, in document order. A null return closes the
            // current element.
            string line;
            IsolatedXmlNode currentNode = null;
            switch (currentState)
            {
                case StartState:
                    currentNode = new IsolatedXmlNode(_elementInf, XmlNodeType.Element, false);
                    break;
                case _elementInf:
                case _endElementSection:
                    // The first section line found by the skip loop is used directly; after that,
                    // every call to this state must land on a "[" line. The item states push that
                    // line back for this purpose.
                    if (_foundFirstSection)
                    {
                        line = ReadLineWithContent();
                    }
                    else
                    {
                        while ((line = ReadLineWithContent()) != null)
                        {
                            if (line[0] == _sectionNameStart)
                            {
                                _foundFirstSection = true;
                                break;
                            }
                        }
                    }
                    // A null line means end of input, so a null node closes the inf element.
                    if (line != null)
                    {
                        currentNode = new IsolatedXmlNode(_elementSection, XmlNodeType.Element);
                        currentNode.Attributes.Add(_attributeSectionName, ParseSectionName(line));
                    }
                    break;
                case _elementSection:
                case _endElementItem:
                    line = ReadLineWithContent();
                    if (line != null)
                    {
                        if (line[0] == _sectionNameStart)
                        {
                            // Pushes the section header back so the closing section element is
                            // sent first. The header is then read again for the next section.
                            EnqueueInputLine(line);
                        }
                        else
                        {
                            ParseSectionItem(line);
                            Debug.Assert(_fields.Count >= 2, "Line number " + LineNumber + "had a section item had less than two fields.");
                            currentNode = new IsolatedXmlNode(_elementItem, XmlNodeType.Element);
                            // Field 0 is null when the line had no "=", and the item then gets no
                            // key attribute.
                            if (_fields[0] != null)
                                currentNode.Attributes.Add(_attributeItemKey, _fields[0]);
                            // The key is removed so that only value fields are left for the field
                            // nodes.
                            _fields.RemoveAt(0);
                        }
                    }
                    break;
                case _elementItem:
                case _endElementField:
                    // One field element is produced for each remaining value; when none remain,
                    // the item closes.
                    if (_fields.Count > 0)
                        currentNode = new IsolatedXmlNode(_elementField, XmlNodeType.Element);
                    break;
                case _elementField:
                    currentNode = new IsolatedXmlNode(_textField, XmlNodeType.Text);
                    // This consumes the field that the element just opened, keeping elements and
                    // values paired one to one.
                    currentNode.Value = _fields[0];
                    _fields.RemoveAt(0);
                    break;
                case _textField:
                    break; // return null
                case _endElementInf:
                    // A file with no "[" line is an error only once the document end is reached,
                    // not earlier.
                    if (!_foundFirstSection)
                        throw new ParsingException(Url, "No sections were found.", LineNumber);
                    break;
                default:
                    throw new ParsingException(Url, "Parser was in an unhandled state: " + currentState + ".", LineNumber);
            }

            return currentNode;
        }

        private string ParseSectionName(string line)
        {
            Debug.Assert(!string.IsNullOrEmpty(line) && line[0] == _sectionNameStart, "ParseSectionName should only be used with a line that has a section declaration.");

            var sectionNameEnd = line.IndexOf(_sectionNameEnd);
            if (sectionNameEnd < 0)
                throw new ParsingException(Url, "A section declaration was missing the ending section declaration character \']\'.", LineNumber);
            // Takes the text between "[" and the first "]". For example, "[Strings]  ; x" gives
            // "Strings". Text after "]" is ignored.
            return line.Substring(1, sectionNameEnd - 1);
        }

        /// <summary>
        /// Splits one item line into _fields, with the key first (null if the line has no "=") and
        /// the values after it. For example, 'a = "x, y" , b' gives ["a", "x, y", "b"]. Inside
        /// quotes, a doubled quote gives one literal quote. Commas, semicolons and "=" inside
        /// quotes are kept as text.
        /// </summary>
        private void ParseSectionItem(string line)
        {
            var position = 0;
            // This is the buffer length just past the last non-blank character. Fields are cut
            // here, so trailing blanks and a trailing backslash are removed.
            var nextPositionForLastSignificantCharacter = 0;
            var lineFinished = false;
            var findNextField = false;
            var addCurrentCharacter = false;
            var justAddedKeyAssignment = false;
            var quotationLevel = 0;
            _fields.Clear();

            while (!lineFinished)
            {
                if (position < line.Length)
                {
                    switch (line[position])
                    {
                        case _carriageReturn:
                            break; // ignore; do nothing
                        case _lineContinuation:
                            // The backslash is kept for now; it is cut off later if it turns out
                            // to end the line.
                            addCurrentCharacter = true;
                            break;
                        case _quotation:
                            if (quotationLevel == 0)
                                ++quotationLevel;
                            else if (quotationLevel == 1)
                            {
                                if (position + 1 < line.Length && line[position + 1] == _quotation)
                                {
                                    ++position;
                                    addCurrentCharacter = true;
                                }
                                else
                                    --quotationLevel;
                            }
                            break;  // Handle quoted strings and escaped quotations.
                        case _fieldSeparator:
                            if (quotationLevel > 0)
                                addCurrentCharacter = true;
                            else
                                findNextField = true;
                            break;  // Handle end of current field.
                        case _comment:
                            if (quotationLevel > 0)
                                addCurrentCharacter = true;
                            else
                                lineFinished = true; // clear the rest of the line
                            break;
                        case _keyAssignment:
                            if (quotationLevel > 0)
                                addCurrentCharacter = true;
                            else if (_fields.Count == 0)
                            {
                                justAddedKeyAssignment = true;
                                findNextField = true;
                            }
                            else
                                addCurrentCharacter = true;  // Process only first keyAssignment at line
                            break;
                        default:
                            // Leading blanks are skipped until the field has content or a quote is
                            // open. The single "|" still evaluates both sides but gives the same
                            // result as "||".
                            if (_fieldBuffer.Length > 0 | quotationLevel > 0 || !char.IsWhiteSpace(line[position]))
                                addCurrentCharacter = true;
                            break;
                    }
                }
                else lineFinished = true;

                if (lineFinished)
                {
                    if (quotationLevel == 0)
                    {
                        var fieldWithPossibleTrailingWhitespace = _fieldBuffer.ToString().TrimEnd();
                        // An unquoted line ending in a backslash continues on the next input line.
                        // The backslash and trailing blanks are dropped, and the current field
                        // keeps building from the next line.
                        if (fieldWithPossibleTrailingWhitespace.Length > nextPositionForLastSignificantCharacter && fieldWithPossibleTrailingWhitespace[fieldWithPossibleTrailingWhitespace.Length - 1] == _lineContinuation)
                        {
                            fieldWithPossibleTrailingWhitespace = fieldWithPossibleTrailingWhitespace.Substring(0, nextPositionForLastSignificantCharacter);
                            _fieldBuffer.Length = 0;
                            _fieldBuffer.Append(fieldWithPossibleTrailingWhitespace);

                            line = DequeueInputLine();
                            if(line == null)
                                line = string.Empty;
                            else
                            {
                                line = line.Replace(_nullCharacter, " ");
                                line = line.TrimStart();
                            }

                            // If the continuation is followed by end of input or an empty line,
                            // the field is closed as it stands.
                            if (line.Length != 0)
                            {
                                // The text gathered before the backslash stays significant, so a
                                // field that the next line closes at once keeps it.
                                nextPositionForLastSignificantCharacter = _fieldBuffer.Length;
                                position = 0;
                                lineFinished = false;

                                continue;
                            }
                            // else allow the field to be line continuation followed by the EOF
                        }
                    }
                    // end line processing
                    findNextField = true;
                }

                if (addCurrentCharacter)
                {
                    _fieldBuffer.Append(line[position]);
                    // Blanks and backslashes count as content only inside quotes, so unquoted
                    // trailing ones are trimmed.
                    if (quotationLevel > 0 || (line[position] != _lineContinuation && !char.IsWhiteSpace(line[position])))
                        nextPositionForLastSignificantCharacter = _fieldBuffer.Length;
                    addCurrentCharacter = false;
                }

                if (findNextField)
                {
                    // Empty key without assignment symbol(= sign)
                    if (_fields.Count == 0 && !justAddedKeyAssignment)
                        _fields.Add(null);

                    _fields.Add(_fieldBuffer.ToString().Substring(0, nextPositionForLastSignificantCharacter));
                    findNextField = false;
                    nextPositionForLastSignificantCharacter = 0;
                    _fieldBuffer.Length = 0;
                }

               ++position;
            }

        }

        /// <summary>
        /// Returns the next line that is not blank and does not start with ";", with leading blanks
        /// trimmed, or null at end of input. BOM characters are removed and NULs become spaces.
        /// </summary>
        private string ReadLineWithContent()
        {
            string line;
            while ((line = DequeueInputLine()) != null)
            {
                const char UnicodeByteOrderMark = '\uFEFF';
                var specialCharactersToFilter = new List<char> { UnicodeByteOrderMark };
                line = specialCharactersToFilter.Aggregate(line, (current, ignoredSpecialCharacter) => current.Replace(ignoredSpecialCharacter.ToString(CultureInfo.InvariantCulture), string.Empty));

                line = line.Replace(_nullCharacter, " ");

                line = line.TrimStart();
                var endOfFile = line.IndexOf(_endOfFile);
                if (endOfFile > -1)
                {
                    // A Ctrl-Z (0x1A) character ends the file; everything after it, including
                    // later lines, is discarded.
                    line = line.Substring(0, endOfFile);
                    // Discard any remaining data.
                    while (DequeueInputLine() != null) ;
                }
                // Skip empty lines and commented lines.
                if (line.Length > 0 && line[0] != _comment)
                    break;
            }
            return line;
        }
    }
}
