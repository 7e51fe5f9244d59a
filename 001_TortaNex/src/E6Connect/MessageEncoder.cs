/*
 * Encodes strings as UTF-8 bytes followed by one zero byte, building them up in an in-memory
 * buffer.
 */
using System.IO;
using System.Text;

namespace  TortaNex.E6Connect
{
    internal class MessageEncoder : BinaryWriter
    {
        public MessageEncoder(int capacity) : base(new MemoryStream(capacity)) { }

        public override void Write(string message)
        {
            var contents = Encoding.UTF8.GetBytes(message);
            Write(contents);
            Write((byte)0); //close the message
        }

        public byte[] GetBuffer()
        {
            // Returns the whole backing array, which can run past the bytes actually written.
            return ((MemoryStream)BaseStream).GetBuffer();
        }
    }
}
