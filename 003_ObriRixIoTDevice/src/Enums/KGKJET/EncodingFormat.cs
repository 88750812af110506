namespace ObriRix.IoTDevice.Enums.KGKJET;

/// <summary>
/// 编码格式(按照器件手册为准)
/// </summary>
public enum EncodingFormat
{
    /// <summary>
    /// Japanese and Malay-Roman
    /// </summary>
    JTS,

    /// <summary>
    /// Malay-Roman
    /// </summary>
    ASCII,

    /// <summary>
    /// SHIFT JIS
    /// </summary>
    SHIFTJIS,

    /// <summary>
    /// Malay-Roman and SHIFT JIS
    /// </summary>
    ASCII_SHIFTJIS,

    /// <summary>
    /// UNICODE
    /// </summary>
    UNICODE,

    /// <summary>
    /// GB 2312
    /// </summary>
    GB = 6,

    /// <summary>
    /// Malay-Roman and simplified Chinese (GB 2312)
    /// </summary>
    ASCII_GB,

    /// <summary>
    /// KS C 5601
    /// </summary>
    KS,

    /// <summary>
    /// Malay-Roman and KS C 5601
    /// </summary>
    ASCII_KS,

    /// <summary>
    /// traditional Chinese (BIG 5)
    /// </summary>
    BIG5,

    /// <summary>
    /// Malay-Roman and traditional Chinese (BIG 5)
    /// </summary>
    ASCII_BIG5,
}
