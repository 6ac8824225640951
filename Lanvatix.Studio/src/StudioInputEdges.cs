/*
 * Converts held fire and reload states into press counters that grow only on a released-to-pressed
 * change, and writes them back into each input.
 */
namespace Lanvatix.Studio
{
    public sealed class StudioInputEdges
    {
        bool fire;
        bool reload;
        int firePress;
        int reloadPress;

        public void Capture(DefenseInput input)
        {
            if (input.fire && !fire) firePress++;
            if (input.reload && !reload) reloadPress++;
            fire = input.fire; reload = input.reload;
            input.firePress = firePress; input.reloadPress = reloadPress;
        }
    }
}
