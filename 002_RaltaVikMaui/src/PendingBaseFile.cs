// TEMPORARY (drv helper): compile-only copy of BaseFile.IsValidRawId, which the driver calls, until the ana helper's
// BaseFile.cs compiles. The lead drops this file at merge.
namespace RaltaVik.TyreAnalysis;

public partial class BaseFile
{
    public static bool IsValidRawId(byte[] raw, int offset = 0)
    {
        if (raw.Length < 4 + offset)
            return false;
        uint rawId = BitConverter.ToUInt32(raw, offset);
        return rawId == 0xFFAAFFBB || rawId == 0xFFEEFFDD || rawId == 0xFFAAFFBC || rawId == 0xFFAAFFBF;
    }
}
