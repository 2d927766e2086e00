// Stand-in of PowerPoint's object model (type DocumentProperty).
namespace Microsoft.Office.Core
{
    public class DocumentProperty : Microsoft.Office.Interop.PowerPoint.ComObject
    {
        public dynamic Parent => Owner;
        /// <summary>
        /// Name is read-only here, while Office's can be set.
        /// </summary>
        public string Name => Get<string>();
        public object Value { get => Get<object>(); set => Set(value); }
        public void Delete() => ((System.Collections.IList)((DocumentProperties)Owner).Props["List"]).Remove(this);
    }
}
