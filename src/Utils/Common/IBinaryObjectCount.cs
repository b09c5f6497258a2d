namespace PELDEBEX.Utils.Common
{
    /// <summary>A result object that tells how many rows it holds.</summary>
    public interface IBinaryObjectCount
    {
        int Count { get; }
    }
}
