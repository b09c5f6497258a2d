using System.IO;

namespace PELDEBEX.Utils.Common
{
    /// <summary>An object that writes its own data and reads it back, for CustomBinaryFormatter.</summary>
    public interface ICustomBinarySerializable
    {
        void WriteDataTo(BinaryWriter writer);

        void SetDataFrom(BinaryReader reader);
    }
}
