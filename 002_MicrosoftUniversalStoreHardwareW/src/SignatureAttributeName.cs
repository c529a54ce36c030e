/*
 * Pairs a section name with a SignatureAttributes value, both set once in the constructor and
 * exposed as read-only fields.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.SubmissionBuilder
{
    class SignatureAttributeName
    {
        public readonly string SectionName;
        public readonly SignatureAttributes Attr;

        public SignatureAttributeName(string sectionName, SignatureAttributes attr)
        {
            SectionName = sectionName;
            Attr = attr;
        }
    }
}
