using System;

namespace PELDEBEX.Utils.Common
{
    /// <summary>Marks a class that CustomBinaryFormatter may write.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BinaryClassAttribute : Attribute
    {
    }
}
