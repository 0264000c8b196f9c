/*
 * Carries a request tag and its response as one UTF-8 text joined by a semicolon, for example
 * "score;42". The constructor builds and size-checks the packet, and Request and Response split
 * the text again at the first semicolon.
 */
using System;
using System.Text;

namespace CyviTia.Phone.Net
{
    public class InfoResponsePacket : RawPacket
    {
        public const char Separator = ';';

        /// <summary>
        /// Creates a day/time information response.
        /// </summary>
        /// <param name="request">The request tag</param>
        /// <param name="response">The response</param>
        public InfoResponsePacket(string request, string response)
        {
            // The format places the separator between the two parts: request, separator, response.
            string txt = string.Format("{0}{2}{1}", request, response, Separator);

            int size = Encoding.UTF8.GetByteCount(txt);

            // The encoded text plus the header must fit in MAX_PACKET_SIZE.
            if (size + RawPacket.HeaderLength > RawPacket.MAX_PACKET_SIZE)
                throw new ArgumentException("Info response is too long");

            this.Data = new byte[size + RawPacket.HeaderLength];

            Encoding.UTF8.GetBytes(txt, 0, txt.Length, Data, RawPacket.HeaderLength);

            ContentSize = (ushort)size;

            this.Type = PacketType.InfoResponse;
        }

        /// <summary>
        /// Creates a information response.
        /// </summary>
        /// <param name="data"> packet full data </param>
        public InfoResponsePacket(byte[] data)
        {
            this.Data = data;
        }

        /// <summary>
        /// Request tag.
        /// </summary>
        public string Request
        {
            get
            {
                string txt = GetText(RawPacket.HeaderLength, this.ContentSize);

                // A tag must not contain the separator, since the split uses its first occurrence;
                // without any separator, IndexOf returns -1 and Substring throws.
                return txt.Substring(0, txt.IndexOf(Separator));
            }
        }

        /// <summary>
        /// Response text
        /// </summary>
        public string Response
        {
            get
            {
                string txt = GetText(RawPacket.HeaderLength, this.ContentSize);

                // Everything after the first separator belongs to the response, so it may contain
                // more semicolons; without a separator the whole text is returned.
                return txt.Substring(txt.IndexOf(Separator) + 1);
            }
        }
    }
}
