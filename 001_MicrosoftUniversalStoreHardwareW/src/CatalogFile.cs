/*
 * Holds a catalog file name and its OS decoration, set only internally.
 */
namespace Microsoft.UniversalStore.HardwareWorkflow.InfReader
{
    public class CatalogFile
    {
        public string FileName { get; internal set; }
        public string OsDecoration { get; internal set; }
    }
}
