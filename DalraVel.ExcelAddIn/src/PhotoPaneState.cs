/*
 * Pane states; PhotoPaneHost checks Searching, Photos and Empty to skip work.
 */
namespace DalraVel.ExcelAddIn
{
    internal enum PhotoPaneState
    {
        Idle = 0,
        Searching = 1,
        Photos = 2,
        Empty = 3
    }
}
