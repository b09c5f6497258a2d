using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// Writes ICustomBinarySerializable objects to a data stream as a type id and their own data, and the start
    /// offset of each object to the index stream, so that the index-th object can be found again.
    /// </summary>
    public class CustomBinaryFormatter
    {
        private readonly Stream m_index;

        private readonly Dictionary<int, Type> m_types = new();

        private readonly Dictionary<Type, int> m_typeIds = new();

        public CustomBinaryFormatter(Stream index)
        {
            m_index = index;
        }

        /// <summary>Ties the type to an id written before each of its objects.</summary>
        public void Register<T>(int typeId)
        {
            m_types[typeId] = typeof(T);
            m_typeIds[typeof(T)] = typeId;
        }

        /// <summary>Writes the object at the data stream's position and its offset to the index.</summary>
        public void Serialize(Stream stream, ICustomBinarySerializable obj)
        {
            using (var indexWriter = new BinaryWriter(m_index, Encoding.UTF8, true))
            {
                indexWriter.Write(stream.Position);
            }

            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(m_typeIds[obj.GetType()]);
                obj.WriteDataTo(writer);
            }
        }

        /// <summary>Reads one object from the data stream's position.</summary>
        public object Deserialize(Stream stream)
        {
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                var obj = (ICustomBinarySerializable)Activator.CreateInstance(m_types[reader.ReadInt32()], true);
                obj.SetDataFrom(reader);
                return obj;
            }
        }

        /// <summary>Puts the data stream at the start of the index-th object.</summary>
        public void MoveTo(Stream stream, int index)
        {
            m_index.Position = (long)index * sizeof(long);
            using (var indexReader = new BinaryReader(m_index, Encoding.UTF8, true))
            {
                stream.Position = indexReader.ReadInt64();
            }
        }

        /// <summary>Flushes what the index holds.</summary>
        public void Close()
        {
            if (m_index.CanWrite)
            {
                m_index.Flush();
            }
        }
    }
}
