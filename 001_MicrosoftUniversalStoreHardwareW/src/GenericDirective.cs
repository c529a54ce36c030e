/*
 * Represents one key=values line of a section; Key and Values pass each part through the owning
 * Inf's string resolution, while the Original variants return the raw text.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    using System.Linq;

    public class GenericDirective
    {
        /// <summary>
        /// Must be set before Key, Value, Values or ToString is used, since they reach Inf through
        /// it.
        /// </summary>
        internal GenericSection Section { get; set; }

        public string Key
        {
            get { return Section.Inf.ResolveString(_key); }
            internal set { _key = value; }
        }

        public string OriginalKey { get { return _key; } }

        public string Value
        {
            // Joins the resolved values with commas, e.g. values "a" and "b" give "a,b".
            get { return string.Join(",", Values); }
        }

        public string OriginalValue { get { return string.Join(",", OriginalValues); } }

        public string[] Values
        {
            get { return _values.Select(v => Section.Inf.ResolveString(v)).ToArray(); }
            internal set { _values = value; }
        }

        public string[] OriginalValues { get { return _values; } }

        public override string ToString()
        {
            // A keyless line has an empty Key and prints its value alone.
            return !string.IsNullOrEmpty(Key) ? string.Format("{0}={1}", Key, Value) : Value;
        }

        private string _key = string.Empty;
        private string[] _values = new string[0];
    }
}
