/*
 * Converts any BinaryFormatter-serializable object to a Base64 string and back, so object graphs
 * can travel as plain text. Serialize streams the object into memory and encodes the bytes;
 * Deserialize decodes them and casts the result to T.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace NimbusCommon
{
    public class SerializerHelper
    {
        /// <summary>
        ///  deserialize the passed object.  And return it as the type of generic passed in.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="meta"></param>
        /// <returns></returns>
        public static T Deserialize<T>(string meta)
        {

            byte[] b;
            // just remember, you can work these bytes the way you want. 
            b = Convert.FromBase64String(meta);
            MemoryStream stream = new MemoryStream(b);
            BinaryFormatter formatter = new BinaryFormatter();
            T result = (T)(formatter.Deserialize(stream));
            return result;
        }

        public static string Serialize<T>(T objectToSerialize)
        {
            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                BinaryFormatter bftr = new BinaryFormatter();
                bftr.Serialize(ms, objectToSerialize);
                bytes = ms.ToArray();
            }
            // bytes holds the streamed blob.  Now let's make it into a string that is NOT binary
            return Convert.ToBase64String(bytes); 
        }

    }

}
