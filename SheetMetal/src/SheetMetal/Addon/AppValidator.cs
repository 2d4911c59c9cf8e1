using CorelApplication = Corel.Interop.VGCore.Application;

namespace SheetMetal.Addon
{
    /// <summary>
    /// Checks that a connected CorelDRAW instance can take work: every job draws into the active
    /// document.
    /// </summary>
    public static class AppValidator
    {
        public static bool TryCheckActiveDocument(CorelApplication application, out string error)
        {
            error = string.Empty;
            try
            {
                if (application?.ActiveDocument == null)
                {
                    error = "CorelDRAW 没有打开的文档，请先新建或打开一个文档。";
                    return false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                error = "CorelDRAW 连接异常：" + ex.Message;
                return false;
            }
        }
    }
}
