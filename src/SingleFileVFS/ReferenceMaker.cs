/*
 * Wraps a single object in a public Data field that callers can read and replace.
 */
namespace SaveIt.SingleFileVFS
{
    class ReferenceMaker
    {
        public ReferenceMaker(object data)
        {
            this.Data = data;
        }

        public ReferenceMaker() { }

        public object Data;
    }
}
