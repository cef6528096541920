public partial class WorkSearch_Game
{
    /// <summary>
    /// Sets the preview's graphics to this fraction of their own alpha (0 hidden, 1 as authored).
    /// </summary>
    private void SetPreviewContentAlpha(float alpha)
    {
        foreach (var (graphic, baseAlpha) in _previewGraphics)
        {
            if (graphic == null) continue;
            var color = graphic.color;
            color.a = baseAlpha * alpha;
            graphic.color = color;
        }
    }
}
