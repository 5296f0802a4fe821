/*
 * A button that shows a pixel-stepped edge over its plate while pressed, and when asked, also
 * while highlighted or selected. SetUpEdge adds a stretched child image with a shared, generated
 * sliced sprite. Every state change from the base Button then turns that image on or off.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ProductionBottlenecks;

/// <summary>A <see cref="Button"/> whose plate steps in (one texel of light and one texel of shade
/// around its edge) where the stock transition only shifts a grayscale tint.</summary>
internal sealed class SteppedButton : Button
{
    /// <summary>
    /// Built once and shared by every button.
    /// </summary>
    private static Sprite steppedEdge;

    private Image edge;
    /// <summary>
    /// Set by SetUpEdge; when false, only the pressed state shows the edge.
    /// </summary>
    private bool allActiveStates;

    internal void SetUpEdge(Image plate, bool needsUntintedEdge)
    {
        // Without a plate sprite there is no pixel density to match, so no edge is added.
        if (plate.sprite == null) return;
        allActiveStates = needsUntintedEdge;
        var layer = new GameObject("Active edge", typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)layer.transform;
        rect.SetParent(transform, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Zero offsets with full anchors make the edge cover the whole button.
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        edge = layer.GetComponent<Image>();
        edge.sprite = GetEdge();
        edge.type = Image.Type.Sliced; // keeps a single 5x5 sprite at the plate's thickness instead of stretching it to fill
        // Match the plate's pixel density instead of the edge sprite's own.
        edge.pixelsPerUnitMultiplier = plate.pixelsPerUnitMultiplier * plate.sprite.pixelsPerUnit / edge.sprite.pixelsPerUnit;
        // Keeps the edge from taking clicks meant for the button.
        edge.raycastTarget = false;
        // Syncs the edge with the state the button is already in.
        UpdateEdge(currentSelectionState);
    }

    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        base.DoStateTransition(state, instant);
        UpdateEdge(state);
    }

    private void UpdateEdge(SelectionState state)
    {
        if (edge != null) edge.enabled = state == SelectionState.Pressed || (allActiveStates && (state == SelectionState.Highlighted || state == SelectionState.Selected));
    }

    private static Sprite GetEdge()
    {
        if (steppedEdge != null) return steppedEdge;
        // The 25 characters fill a 5x5 grid: W sets white, K sets a near-black shade, and a space
        // leaves the default transparent pixel.
        const string art = "  W   WKW WK KW WKW   W  ";
        var pixels = new Color32[art.Length];
        for (var i = 0; i < art.Length; i++)
        {
            if (art[i] == 'W') pixels[i] = Color.white;
            if (art[i] == 'K') pixels[i] = new Color32(6, 6, 8, 255); // darkens rather than leaving a translucent shade
        }
        var texture = new Texture2D(5, 5, TextureFormat.RGBA32, false) { name = "Production Bottlenecks button edge", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
        texture.SetPixels32(pixels);
        // Passing true frees the CPU-side copy, so the texture cannot be read back.
        texture.Apply(false, true);
        // Pivot at the centre and a 2-texel border on each side leave only the centre texel to
        // stretch when sliced.
        steppedEdge = Sprite.Create(texture, new Rect(0f, 0f, 5f, 5f), Vector2.one * 0.5f, 100f, 0,
                                    SpriteMeshType.FullRect, Vector4.one * 2f);
        return steppedEdge;
    }
}
