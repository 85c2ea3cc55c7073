/*
 * Deletes a file even when it is marked read-only, which File.Delete alone refuses on Windows.
 */
using System.IO;

namespace Calvelin.Scaner.SS
{
    /// <summary>
    /// ファイル操作用クラス
    /// </summary>
    public static class usscFile
    {
        /// <summary>
        /// 読み取り専用でもファイルを削除する。ファイルがない場合は何もしない
        /// </summary>
        /// <param name="path">ファイル名</param>
        internal static void ForceDelete(string path)
        {
            if (File.Exists(path))
            {
                // Resetting the attributes to Normal clears read-only before the delete.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
    }
}
