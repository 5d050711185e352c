/*
 * Draws a torrent's completion as a gradient-filled bar with a white remainder and the percentage
 * centred as text, for use as a list-view cell through IDrawable.
 */
using System;
using MonoTorrent.Client;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MonoTorrent.GUI.View.Control
{
    public class TorrentProgressBar : IDrawable
    {
        private TorrentManager manager;
        private readonly int borderHeight = 1;

        public TorrentProgressBar(TorrentManager manager)
        {
            this.manager = manager;
        }

        public void Draw(Graphics graphics, Rectangle bounds)
        {
            
            // Progress is a percentage, so it is scaled to a fraction. For example, 37.5 gives
            // 0.375, which fills 75 of 200 pixels.
            float prog = (float)manager.Progress/100;
            using (LinearGradientBrush barBrush = new LinearGradientBrush(bounds, Color.LightBlue, Color.Blue, LinearGradientMode.Horizontal))
            using (SolidBrush backBrush = new SolidBrush(Color.White), 
                   textBrush = new SolidBrush(Color.Black) )
            using (StringFormat format = new StringFormat())
            using (Font font = new Font(FontFamily.GenericSansSerif, 7.0f))
            {
                // Places the darker end color at the right edge, with a falloff scale of 0.25.
                barBrush.SetSigmaBellShape(1.0f,0.25f);
                format.Alignment = StringAlignment.Center;
                // Draw the "full" portion
                graphics.FillRectangle(barBrush, bounds.X, bounds.Y + borderHeight, bounds.Width * prog, bounds.Height - borderHeight * 2);
                // Draw the "remaining" portion
                graphics.FillRectangle(backBrush, bounds.X + bounds.Width * prog, bounds.Y + borderHeight, bounds.Width - bounds.Width * prog, bounds.Height - 2 * borderHeight);
                // Shows two decimals, for example "37.50 %", with the decimal separator taken from
                // the current culture.
                graphics.DrawString(String.Format("{0:0.00} %", manager.Progress), font, textBrush, bounds, format);
            }
        }
    }
}
