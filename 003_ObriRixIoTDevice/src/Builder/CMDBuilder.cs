/*
 * Collects command text in a StringBuilder that callers append to, turns its current contents into
 * ASCII bytes with GetByteArray, and empties it with BuilderClear for reuse.
 */
using ObriRix.IoTDevice.Interface;
using System.Text;

namespace ObriRix.IoTDevice.Builder
{
    /// <summary>
    /// 命令行生成器
    /// </summary>
    public class CMDBuilder : ICMDBuilder
    {
        public StringBuilder CommandBuilder { get; private set; } = new StringBuilder();

        public byte[] GetByteArray()
        {
            return Encoding.ASCII.GetBytes(CommandBuilder.ToString());
        }

        public void BuilderClear()
        {
            CommandBuilder.Clear();
        }
    }
}
