/*
 * Pairs a Huffman table's kind with a separate flag for whether it is AC.
 */
namespace FluxJpeg.Core
{
    internal struct Huffman
    {
        public HuffmanTableType TableType;
        public bool IsAC;
    }
}
