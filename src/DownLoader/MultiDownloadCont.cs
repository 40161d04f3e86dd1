/*
 * Shared static counter starting at zero, plus a separate object available as a lock.
 */
namespace DownLoader
{
    public static class MultiDownloadCont
    {
        public static int _MultiDownloadCont = 0;
        public static object _oMultiDownloadCont = new object();
    }
}
