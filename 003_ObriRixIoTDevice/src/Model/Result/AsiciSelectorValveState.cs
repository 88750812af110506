/*
 * Decodes a selector valve status reply. The byte-array constructor maps the first byte to a state
 * and copies the next six bytes, in fixed order, into integer properties.
 */
using ObriRix.IoTDevice.Enums.Aicis;
using System;

namespace ObriRix.IoTDevice.Model.Result
{
    public class AsiciSelectorValveState
    {
        public AsiciSelectorValveState()
        {

        }
        public AsiciSelectorValveState(byte[] bytes)
        {
            // The guard rejects an array shorter than seven bytes with ArgumentException. Bytes
            // past index 6 are ignored.
            if(bytes.Length < 7)
            {
                throw new ArgumentException($"{nameof(AsiciSelectorValveState)}类，封装数据长度不足");
            }
            // The switch compares whole byte values, not single bits. A byte with several bits
            // set, such as 0x48, therefore falls to undefined.
            State = bytes[0] switch
            {
                0x00 => AicisState.unInit,
                0x08 => AicisState.running,
                0x40 => AicisState.idle,
                0x80 => AicisState.unReset,
                0x04 or 0x20 => AicisState.error,
                _ => AicisState.undefined
            };
            CurChannelID = bytes[1];
            ModuleAddress = bytes[2];
            MaxChannelNum = bytes[3];
            CWCompensation = bytes[4];
            CCWCompensation = bytes[5];
            RotationalSpeed = bytes[6];
        }

        public AicisState State { get; set; }
        public int CurChannelID { get; set; }
        public int ModuleAddress { get; set; }
        public int MaxChannelNum { get; set; }
        public int CWCompensation { get; set; }
        public int CCWCompensation { get; set; }
        public int RotationalSpeed { get; set; }

    }
}
