/*
 * After each camera render, while the app is not playing, draws a flat reference grid and a
 * wireframe box around each selected entity. Both are drawn with immediate-mode GL in one line
 * batch, using a line material that is created on first use and destroyed with the component.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Lanvatix.Studio
{
    public sealed class StudioGrid : MonoBehaviour
    {
        public StudioApp App;
        private Material lines;
        private void OnPostRender()
        {
            if (App == null || App.Playing) return;
            // Created once and reused across frames; OnDestroy releases it.
            if (lines == null) lines = new Material(Shader.Find("Lanvatix/StudioLines"));
            lines.SetPass(0); GL.PushMatrix(); GL.Begin(GL.LINES);
            for (int n = -30; n <= 30; n++)
            {
                GL.Color(n == 0 ? new Color(.78f, .36f, .39f, .65f) : new Color(.55f, .69f, .74f, n % 5 == 0 ? .24f : .10f)); GL.Vertex3(n, .012f, -30); GL.Vertex3(n, .012f, 30);
                GL.Color(n == 0 ? new Color(.35f, .55f, .93f, .65f) : new Color(.55f, .69f, .74f, n % 5 == 0 ? .24f : .10f)); GL.Vertex3(-30, .012f, n); GL.Vertex3(30, .012f, n);
            }
            GL.Color(new Color(.40f, 1, .81f, 1));
            foreach (var id in App.Document.Selection)
            {
                Bounds b = App.Scene.Bounds(new[] { id }); Vector3[] p = new Vector3[8];
                // The three low bits of i choose the sign on each axis. For example, i = 5 (binary
                // 101) gives the corner (+x, -y, +z). The extents are padded by .035 so the box
                // sits just outside the object.
                for (int i = 0; i < 8; i++) p[i] = b.center + Vector3.Scale(b.extents + Vector3.one * .035f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                // Each corner is joined to the corner that differs from it in one bit, but only
                // from the side where that bit is 0, so each of the 12 edges is drawn exactly
                // once.
                for (int i = 0; i < 8; i++) for (int bit = 1; bit <= 4; bit *= 2) if ((i & bit) == 0) { GL.Vertex(p[i]); GL.Vertex(p[i | bit]); }
            }
            GL.End(); GL.PopMatrix();
        }
        private void OnDestroy() { if (lines != null) Destroy(lines); }
    }
}
