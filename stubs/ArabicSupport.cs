// Stand-in for ArabicSupport: right-to-left order only; letter shaping is not rebuilt.
using System.Linq;

namespace ArabicSupport
{
    public static class ArabicFixer
    {
        public static string FixForRTL(string text, bool showTashkeel, bool useHinduNumbers) => new string(text.Reverse().ToArray());
    }
}
