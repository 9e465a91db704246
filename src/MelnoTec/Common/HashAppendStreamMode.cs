
/*
 * Selects between two stream modes: adding a hash or reading a hash.
 */
namespace MelnoTec.Common
{
    internal enum HashAppendStreamMode
    {
        AddHash,
        ReadHash
    }
}
