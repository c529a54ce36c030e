/*
 * Holds one parsed section as an ordered list of directives, and the constructor sets each
 * directive's Section back to this list. The raw name is stored once and exposed three ways:
 * resolved through Inf.ResolveString, split on dots, or unchanged. Key lookups ignore case and
 * return the first match, or null when none matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.MarketplaceServices.Ingestion.HardwareDomainData;


namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    [DebuggerDisplay("Name = {Name}")]
    public sealed class GenericSection : List<GenericDirective>
    {
        private string _name = string.Empty;

        internal GenericSection(IEnumerable<GenericDirective> directives) : base(directives)
        {
            this.ForEach(d => { d.Section = this; });
        }

        public string Name
        {
            get{ return Inf.ResolveString(_name);}
            set { _name = value; }
        }

        public string[] NameParts
        {
            // An empty name gives one empty part, because Split on an empty string returns a
            // single element; only a null name gives an empty array.
            get {return _name == null ?  new string[]{} : _name.Split('.'); }
        }
        
        public string OriginalName
        {
            get { return _name; }
            set { _name = value; }
        }

        public Inf Inf { get; internal set; }

        public string this[string key]
        {
            get
            {
                return this.Where(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)).Select(e => e.Value).FirstOrDefault();
            }
        }

        public GenericDirective GetDirective(string key)
        {
            return this.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }
    }
}
