/*
 * Converts objects to and from JSON with DataContractJsonSerializer, passing UTF-8 bytes through a
 * MemoryStream. Deserialize logs any failure's message and returns default(T) rather than
 * throwing.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;

namespace SynoRen.WP7.SDK
{
    internal class JSONHelper
    {
        public static string Serialize<T>(T obj)
        {
            // Uses the runtime type, so the members of a derived type are written; a null obj
            // throws here.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
            MemoryStream memoryStream = new MemoryStream();
            serializer.WriteObject(memoryStream, obj);
            string result = Encoding.UTF8.GetString(memoryStream.ToArray(), 0, (int)memoryStream.Length);
            memoryStream.Dispose();
            return result;
        }

        public static T Deserialize<T>(string json) {

            try
            {
                // The instance only supplies the type; a T without a public parameterless
                // constructor fails here and yields default(T).
                T obj = Activator.CreateInstance<T>();
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json));
                T deserialized = (T)new DataContractJsonSerializer(obj.GetType()).ReadObject(ms);
                ms.Close();
                ms.Dispose();
                return deserialized;
            }
            catch (Exception e)
            {
                TORDEVAN.Error.WriteLine(e.Message);
            }

            return default(T);
        }
        public JSONHelper()
        {
        }
    }
}
