/*
 * A cell content that paints itself into the bounds it is given.
 */
using System.Drawing;

namespace MonoTorrent.GUI.View.Control
{
    public interface IDrawable
    {
        void Draw(Graphics graphics, Rectangle bounds);
    }
}
