/*
 * Bytes per unit, each step ×1024; TeraBytes is 2^40.
 */
namespace SolraBex.Utility
{
    public enum FileSizeUnit : long
    {
        Bytes = 1,
        KiloBytes = 1 << 10,
        MegaBytes = 1 << 20,
        GigaBytes = 1 << 30,
        TeraBytes = GigaBytes << 10
    }
}
