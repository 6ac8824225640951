/*
 * Builds HUD rectangles from fixed pixel offsets against the screen edges and computes a clamped
 * UI scale factor.
 */
using UnityEngine;

namespace Lanvatix {
public static class HudLayout {
    public static float Scale(int width, int height) {
        // Uses the tighter of the width and height ratios against 1600x900, capped at 1.5 and
        // floored at 0.1; for example, 1920x1080 gives min(1.2, 1.2, 1.5) = 1.2.
        return Mathf.Max(0.1f, Mathf.Min(width / 1600f, height / 900f, 1.5f));
    }

    public static Rect BuildPanel(float width, float height) {
        const float w = 694f, h = 216f;
        return new Rect(width / 2f - w / 2f, height - h - 14f, w, h);
    }

    public static Rect ChatHistory(float height) { return new Rect(20f, height - 353f, 370f, 211f); }
    public static Rect Status(float height) { return new Rect(20f, height - 125f, 380f, 32f); }
}
}
