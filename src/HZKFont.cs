/*
 * Selects the glyph file HZK reads; unmatched values use HeiTi's file.
 */
namespace JALMENO.LCDTag
{
    public enum HZKFont
    {
        HeiTi = 0,
        SongTi = 1,
        KaiTi = 2
    }
}
