/*
 * Kinds of Huffman table, with Unknown as the zero default value.
 */
namespace FluxJpeg.Core
{
    internal enum HuffmanTableType
    {
        Unknown,
        DC,
        AC
    }
}
