/*
 * Holds the version code and the name injected into pages.
 */
namespace GumrukTakip
{
    static class Surum
    {
        public const int Kod = 12;
        public const string Ad = "1.9.3";
    }
}
