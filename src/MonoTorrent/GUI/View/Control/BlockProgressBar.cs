/*
 * Paints one piece's blocks as equal-width slots across a list-view cell, through IDrawable, with
 * a color for each block state.
 */
using MonoTorrent.Client;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MonoTorrent.GUI.View.Control
{
    class BlockProgressBar : IDrawable
    {
        private BlockEventArgs args;
        private readonly int borderHeight = 1;

        public BlockProgressBar(BlockEventArgs piece)
        {
            this.args = piece;
        }

        public void Draw(Graphics graphics, Rectangle bounds)
        {
            // Slot width may be fractional: a 200-pixel cell with 16 blocks gives 12.5 pixels per
            // block.
            float width = (float)bounds.Width / args.Piece.BlockCount;

            // All brushes share this one-block rectangle at the origin, with a vertical gradient
            // over the cell height.
            RectangleF rect = new RectangleF(0, 0, width, bounds.Height);
            using (LinearGradientBrush requestedBrush = new LinearGradientBrush(rect, Color.LightBlue, Color.Blue, LinearGradientMode.Vertical),
                receivedBrush = new LinearGradientBrush(rect, Color.LightGoldenrodYellow, Color.Goldenrod, LinearGradientMode.Vertical), 
                writtenBrush = new LinearGradientBrush(rect, Color.LightGreen, Color.LimeGreen, LinearGradientMode.Vertical),
                notRequestedBrush = new LinearGradientBrush(rect, Color.LightSalmon, Color.Red, LinearGradientMode.Vertical),
                completed = new LinearGradientBrush(rect, Color.BurlyWood, Color.Brown, LinearGradientMode.Vertical))
            {
                // Centres the darker end color about a quarter of the way down the gradient.
                requestedBrush.SetSigmaBellShape(0.25f);
                receivedBrush.SetSigmaBellShape(0.25f);
                writtenBrush.SetSigmaBellShape(0.25f);
                notRequestedBrush.SetSigmaBellShape(0.25f);
                completed.SetSigmaBellShape(0.25f);
                for (int i = 0; i < args.Piece.BlockCount; i++)        
                {
                    // Each slot is shifted by its index and inset by borderHeight at the top and
                    // bottom.
                    RectangleF blockbounds = new RectangleF(bounds.X + width * i, bounds.Y + this.borderHeight,
                                                         width, bounds.Height - 2 * this.borderHeight);
                    // Precedence: once the whole piece is received, every slot is brown. Otherwise
                    // written beats received, received beats requested, and anything else is red.
                    if (args.Piece.AllBlocksReceived)
                        graphics.FillRectangle(completed, blockbounds);
                    else if (args.Piece[i].Written)
                        graphics.FillRectangle(writtenBrush, blockbounds);
                    else if (args.Piece[i].Received)
                        graphics.FillRectangle(receivedBrush, blockbounds);
                    else if (args.Piece[i].Requested)
                        graphics.FillRectangle(requestedBrush, blockbounds);
                    else
                        graphics.FillRectangle(notRequestedBrush, blockbounds);
                }
            }
        }
    }
}
