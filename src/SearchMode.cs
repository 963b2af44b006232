/*
 * There are two search modes, and the tests show Logger.LogSearch naming each mode differently.
 */
namespace QuaveZo
{
    public enum SearchMode
    {
        LocalFile,
        Web
    }
}
