using System.Drawing;

namespace RaldeVia;

/// <summary>
/// Connection quality: latency bucketed into signal bars, with short and full wording for the user.
/// </summary>
internal sealed class NetQuality
{
    public int Rtt = -1;           // milliseconds, -1 while unknown
    public double Rate;            // bytes a second actually getting through
    public bool Lost;              // the link has gone quiet

    /// <summary>
    /// Lost or unknown gives 0 bars. Up to 80 ms gives 4, 81–150 gives 3, 151–300 gives 2, and
    /// anything above gives 1.
    /// </summary>
    public int Bars => Lost || Rtt < 0 ? 0 : Rtt <= 80 ? 4 : Rtt <= 150 ? 3 : Rtt <= 300 ? 2 : 1;

    /// <summary>Short word for tight spaces.</summary>
    public string Short => Lost ? "нет связи" : Rtt < 0 ? "" : Rtt + " мс";

    /// <summary>Full sentence for the tooltip.</summary>
    public string Describe()
    {
        if (Lost) return "Связь прервалась, переподключаемся…";
        // When the latency is unknown, the sentence starts with the rate alone.
        string text = Rtt >= 0 ? "Задержка " + Rtt + " мс, приходит " : "Приходит ";
        return text + Speed(Rate);
    }

    private static string Speed(double bytes)
    {
        // From 1 MiB up it shows megabytes, with one decimal below 10 MiB: 1.5 MiB shows "1.5", 12
        // MiB shows "12". The separator follows the current culture.
        if (bytes >= 1_048_576) return (bytes / 1_048_576).ToString(bytes >= 10_485_760 ? "0" : "0.0") + " МБ/с";
        // Below 1 MiB it rounds to whole kilobytes, so 3000 bytes shows "3 КБ/с".
        double kb = System.Math.Round(bytes / 1024);
        return kb + " КБ/с";
    }

    /// <summary>Ascending bars, the classic connection meter.</summary>
    public void DrawBars(Graphics g, float x, float bottom, float k)
    {
        int lit = Bars;
        // Zero or one lit bar uses Danger, two uses Warning, three or four use Success.
        Color on = lit >= 3 ? Theme.Success : lit == 2 ? Theme.Warning : Theme.Danger;
        float bar = 3f * k, gap = 1.5f * k;
        for (int i = 0; i < 4; i++)
        {
            // Bar heights are 4, 7, 10 and 13 units, bottom-aligned.
            float h = (4 + i * 3) * k;
            using SolidBrush light = new SolidBrush(i < lit ? on : Theme.Border);
            g.FillRectangle(light, x + i * (bar + gap), bottom - h, bar, h);
        }
    }

    /// <summary>
    /// 4 × 3 + 3 × 1.5 = 16.5 units. This must stay in step with bar and gap in DrawBars.
    /// </summary>
    public static float Width(float k) => 12f * k + 4.5f * k;   // four bars and three gaps
}
