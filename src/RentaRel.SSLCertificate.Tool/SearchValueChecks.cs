using System.Buffers;

namespace RentaRel.SSLCertificate.Tool
{
    public static class SearchValueChecks
    {
        /// <summary>
        /// The field initializer calls the getter while the field is still null, so the null check
        /// inside always builds the array on that first call.
        /// </summary>
        private static char[] _canonicalNameCharacters = GetCanonicalNameCharacters();


        private static char[] GetCanonicalNameCharacters()
        {
            if (_canonicalNameCharacters == null)
            {
                // The printable ASCII characters 32 to 126 (the second argument is a count); the
                // comma, plus, quote and semicolon are removed because they act as separators or
                // need escaping in distinguished names.
                _canonicalNameCharacters = Enumerable.Range(32, 95)
                    .Select(i => (char)i)
                    .Where(c => !c.In('+', '"', ';', ','))
                    .ToArray();
            }
            return _canonicalNameCharacters;
        }

        public static SearchValues<Char> GetCanonicalNameSearchValues()
        {
            return SearchValues.Create(GetCanonicalNameCharacters());
        }
    }
}
