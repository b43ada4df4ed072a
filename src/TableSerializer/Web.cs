using System;
using System.Linq;
using SaveIt;
using SaveIt.TableSerializer;
using System.IO;


namespace SaveIt.TableSerializer
{
    /// <summary>
    /// Table Serializer that handles serialization to and from websites
    /// </summary>
    public class Web : BinaryTableSerializer
    {
        private string url;
        /// <summary>
        /// Holds the request after Serialize. For loading, a WWW handed in must be finished; without
        /// one, Deserialize requests the url itself and waits for it.
        /// </summary>
        public UnityEngine.WWW WWW;

        /// <summary>
        /// Create a serializer on a url. Will post serialized data to the url
        /// </summary>
        /// <param name="url">URL to post and receive data from</param>
        public Web(string url)
        {
            this.url = url;
        }

        /// <summary>
        /// Creates a serializer using a pre-existing WWW object.
        /// </summary>
        /// <param name="www">UnityEngine's WWW instantiated object</param>
        public Web(UnityEngine.WWW www)
        {
            this.WWW = www;
        }

        public override void Serialize(SerializableTable table)
        {
            MemoryStream memStream = new MemoryStream();
            SerializeStream(table, memStream);

            memStream.Position = 0;
            // Posting starts at once and is asynchronous; the result can only be seen through the
            // WWW field. The full buffer is sent, including any unused capacity.
            WWW = new UnityEngine.WWW(url, memStream.GetBuffer());
        }
        /// <summary>
        /// Reads the serialized data received by the WWW object
        /// </summary>
        /// <returns>Serialized Table from the URL</returns>
        public override SerializableTable Deserialize()
        {
            if (WWW == null)
            {
                WWW = new UnityEngine.WWW(url);
                while (!WWW.isDone)
                {
                    System.Threading.Thread.Sleep(10);
                }
            }
            return DeserializeStream(new MemoryStream(WWW.bytes));
        }

        public override bool Exists
        {
            // A remote address cannot be probed synchronously, so any Exists check on this backend
            // throws.
            get { throw new NotSupportedException(); }
        }
    }
}
