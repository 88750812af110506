/*
 * Shared contract for the command builders: commands build up as text in CommandBuilder, which can
 * be cleared or returned as a byte array.
 */
using ObriRix.IoTDevice.Extensions;
using System.Text;

namespace ObriRix.IoTDevice.Interface
{
    /// <summary>
    /// 指令生成接口
    /// </summary>
    public interface ICMDBuilder
    {

        StringBuilder CommandBuilder { get; }


        /// <summary>
        /// 清空内容
        /// </summary>
        void BuilderClear();

        /// <summary>
        /// 返回字节数组
        /// </summary>
        /// <returns></returns>
        byte[] GetByteArray();

    }
}
