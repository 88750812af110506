/*
 * Reads and writes whole text files; writes open a FileStream with the caller's FileMode and
 * UTF-8, and the StringBuilder overload converts then delegates.
 */
using System.Text;

namespace ObriRix.Utility.Files
{
    /// <summary>
    /// 文本文件读写
    /// </summary>
    public class FileDirectory
    {
        public string Read(string path)
        {
            return File.ReadAllText(path);
        }

        public void Write(string path, string content, FileMode fileMode)
        {
            // Open or OpenOrCreate write from offset zero without truncating; Create clears the
            // file first.
            using var stream = new FileStream(path, fileMode, FileAccess.Write);
            using var writer = new StreamWriter(stream, Encoding.UTF8);
            writer.Write(content);
        }

        public void Write(string path, StringBuilder content, FileMode fileMode)
        {
            Write(path, content.ToString(), fileMode);
        }
    }
}
