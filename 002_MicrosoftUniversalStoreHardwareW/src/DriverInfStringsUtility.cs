using System;
using System.Collections.Specialized;
using System.Text;
using System.Xml;

namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    /// <summary>
    /// Utility class to deal with the inf strings section and tokenized strings.
    /// </summary>
    internal sealed class DriverInfStringsUtility
    {
        /// <summary>
        /// The default [Strings] section of the inf file.
        /// </summary>
        private XmlNode _stringsSection;

        /// <summary>
        /// All [Strings] sections of the inf file, including the localized ones.
        /// </summary>
        private XmlNodeList _allStringsSections;

        public DriverInfStringsUtility(XmlNode infXml)
        {
            if (infXml == null)
            {
                throw new ArgumentNullException("infXml");
            }

            this._stringsSection = infXml.SelectSingleNode("section[@name=\"strings\"]");

            // This is more efficient so the same xpath is not used over and over again.
            this._allStringsSections = infXml.SelectNodes("section[starts-with(@name, \"strings\")]");
        }

        /// <summary>
        /// Replaces all tokens in a string with the corresponding strings in the [Strings] section of the driver.
        /// If there's multiple values for a token in the string, the most general one is used
        /// </summary>
        /// <param name="value">A string which has tokens to be replaced (encapsulated by % % in an inf file)</param>
        /// <returns>Same string with the tokens replaced</returns>
        public string ResolveTokens(string value)
        {
            // Resolves against the default [Strings] section only; the overload always returns at
            // least one entry, so [0] is always present.
            return this.ResolveTokens(value, false)[0];
        }

        /// <summary>
        /// Replaces all tokens in a string with all possible representations of the value in all [Strings] sections of the inf file.
        /// </summary>
        /// <param name="value">A string which has tokens (i.e. %tokenString%) to be replaced with the corresponding strings in the coresponding [Strings] in the INF file.</param>
        /// <param name="allLanguages">
        /// The Value Type is bool.
        /// If true, all possible representation is the return.
        /// If false, the return has the default strings section. The returned collection will only have one string with the resolved token.
        /// </param>
        /// <returns>
        /// If allLanguages is true, the returned collection contains all possible representations of the string with tokens resolved.
        /// Otherwise, it contains only one string with the tokens resolved.
        /// </returns>
        public StringCollection ResolveTokens(string value, bool allLanguages)
        {
            StringCollection strCollection = new StringCollection();
            // Duplicate resolutions are dropped, so the count is the number of distinct results
            // rather than the number of sections; with no sections at all, the input comes back
            // unchanged.
            if (allLanguages && this._allStringsSections.Count > 0)
            {
                foreach (XmlNode item in this._allStringsSections)
                {
                    string stringResolved = ResolveTokens(value, item);
                    if (!strCollection.Contains(stringResolved))
                    {
                        strCollection.Add(stringResolved);
                    }
                }
            }
            else if (!allLanguages && this._stringsSection != null)
            {
                strCollection.Add(ResolveTokens(value, this._stringsSection));
            }
            else
            {
                strCollection.Add(value);
            }
            return strCollection;
        }

        /// <summary>
        /// Resolves tokens inside the first bracketed predicate only and ORs together the result
        /// from each strings section.
        /// </summary>
        public string ResolveTokensInXPath(string xPath)
        {
            StringBuilder xpathResolved = new StringBuilder(512);

            // <section [starts-with(@name ,\"strings\")]
            // item[@key=\"DX_DESCRIPTION\" or @key=\"PRODUCT\"]/field[1]
            //      xpath has the form of section[<conditions>]/field[1] 
            // where xpath query has the form of [<conditions>]
            // where conditions can be resolved to 
            // <c1> or <c2> or ... or <cn>
            int s;
            s = xPath.IndexOf('[');

            if (s == -1)
            {
                throw new ArgumentException("XPath query was missing the starting delimiter.", "xPath");
            }

            string xpathQuery = xPath.Substring(0, s + 1);
            int t;
            t = xPath.IndexOf(']', s + 1);
            if (t == -1)
            {
                throw new ArgumentException("XPath query was missing the ending delimiter.", "xPath");
            }

            // Keeps the closing ']' and everything after it.
            string xpathRemain = xPath.Substring(t, xPath.Length - t);

            string xpathForTokens = xPath.Substring(s + 1, t - s - 1);
            StringCollection resolvedTokensInXPath;
            resolvedTokensInXPath = this.ResolveTokens(xpathForTokens, true);
            xpathResolved.Append(xpathQuery);
            // At least one entry always exists, because ResolveTokens never returns an empty
            // collection.
            xpathResolved.Append(resolvedTokensInXPath[0]);

            // starts at 1, since we have processed [0] already.
            for (int i = 1; i < resolvedTokensInXPath.Count; i++)
            {
                xpathResolved.Append(" or (");
                xpathResolved.Append(resolvedTokensInXPath[i]);
                xpathResolved.Append(')');
            }

            xpathResolved.Append(xpathRemain);
            return xpathResolved.ToString();
        }

        /// <summary>
        /// Replaces all tokens in a string with the corresponding strings in the given &lt;strings&gt; node.
        /// </summary>
        /// <param name="value">A string which has tokens (i.e. %tokenString%) to be replaced with the corresponding strings in the given &lt;strings&gt; node.</param>
        /// <param name="stringsSection">XmlNode of the &lt;strings&gt; node where all tokens are resolved</param>
        /// <returns>Same string with the tokens replaced</returns>
        private static string ResolveTokens(string value, XmlNode stringsSection)
        {
            int startIndex;
            int endIndex = 0;

            // Tokens are resolved left to right; a stray single '%' ends the scan, and unknown
            // tokens stay as they are.
            while ((startIndex = value.IndexOf('%', endIndex)) > -1)
            {
                // Find next % char
                endIndex = value.IndexOf('%', startIndex + 1);
                if (endIndex == -1)
                {
                    break;
                }

                string tokenName = value.Substring(startIndex + 1, endIndex - startIndex - 1);
                // An empty token "%%" is skipped and kept as literal text.
                if (tokenName.Length > 0)
                {
                    // Get token from strings section in inf
                    XmlNode tokenX = FindTokenField(stringsSection, tokenName);
                    if (tokenX != null)
                    {
                        string leftString = value.Substring(0, startIndex);
                        string rightString;

                        // Skip past the closing % char
                        if ((endIndex = endIndex + 1) < value.Length)
                        {
                            rightString = value.Substring(endIndex, value.Length - endIndex);
                        }
                        else
                        {
                            rightString = string.Empty;
                        }

                        // Replace token
                        value = leftString + tokenX.InnerText + rightString;

                        // move forward by the difference
                        endIndex = value.Length - rightString.Length - 1;
                    }
                }

                endIndex++;
            }
            //Return string with replaced tokens
            return value;
        }

        /// <summary>
        /// Finds the first field of the item with the given key in the given &lt;strings&gt; node.
        /// </summary>
        private static XmlNode FindTokenField(XmlNode stringsSection, string tokenName)
        {
            foreach (XmlNode item in stringsSection.SelectNodes("item"))
            {
                XmlAttribute keyAttribute = item.Attributes == null ? null : item.Attributes["key"];
                // Key matching ignores case, as INF string keys do.
                if (keyAttribute != null && string.Equals(keyAttribute.Value, tokenName, StringComparison.OrdinalIgnoreCase))
                {
                    XmlNode field = item.SelectSingleNode("field");
                    if (field != null)
                    {
                        return field;
                    }
                }
            }
            return null;
        }
    }
}
