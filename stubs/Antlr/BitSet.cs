// Stand-in for the ANTLR 2 C# runtime (antlr.runtime), which no package registry serves:
// the token-type sets the generated parser tests lookahead against.
namespace antlr.collections.impl
{
    /// <summary>A set of small non-negative numbers, 64 to a word: bit n of word n/64 is member n.</summary>
    public class BitSet
    {
        protected long[] dataBits;

        public BitSet(long[] bits)
        {
            dataBits = bits;
        }

        public virtual bool member(int el)
        {
            if (el < 0)
                return false;
            int word = el >> 6;
            return word < dataBits.Length && (dataBits[word] & (1L << (el & 63))) != 0;
        }
    }
}
