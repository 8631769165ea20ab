/*
 * Holds video memory usage and budget in bytes. Share is usage divided by budget, and ToString
 * shifts by 20 to show whole mebibytes, such as "512/4096 MB".
 */
using System.Runtime.InteropServices;

namespace TradeApp.Controls.Render;

[StructLayout(LayoutKind.Auto)]
internal readonly record struct VideoMemoryUse(long Usage, long Budget)
{
    internal double Share => (double)Usage / Budget;

    public override string ToString()
    {
        return $"{Usage >> 20}/{Budget >> 20} MB";
    }
}
