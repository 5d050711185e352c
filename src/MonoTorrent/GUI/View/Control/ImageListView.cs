/*
 * A ListView that draws its own cells. Subitems of type ImageListViewSubItem hand their painting
 * to their IDrawable, such as a progress bar. Every other subitem and the column headers use
 * default drawing.
 */
using System.Windows.Forms;
using System.Drawing;

namespace MonoTorrent.GUI.View.Control
{
    public class ImageListView : ListView
    {
        public class ImageListViewSubItem : ListViewItem.ListViewSubItem
        {
            /// <summary>
            /// The object that paints this cell. It is set only through the constructors.
            /// </summary>
            private IDrawable drawable;
            public IDrawable Drawable
            {
                get { return drawable; }
            }

            public ImageListViewSubItem(IDrawable drawable)
            {
                this.drawable = drawable;
            }

            public ImageListViewSubItem(ListViewItem owner, string text, IDrawable drawable)
                :
            base(owner, text)
            {
                this.drawable = drawable;
            }

            public ImageListViewSubItem(ListViewItem owner, string text, Color forColor, Color backColor, Font font, IDrawable drawable)
                :
            base(owner, text, forColor, backColor, font)
            {
                this.drawable = drawable;
            }

        }

        public ImageListView()
        {
            // OwnerDraw routes every cell through OnDrawSubItem, and double buffering reduces
            // flicker while the bars repaint.
            this.DoubleBuffered = true;
            FullRowSelect = true;
            OwnerDraw = true;
        }

        /// <summary>
        /// The first time the pointer passes over an item with no Tag, it is marked "fixed" and its
        /// area is repainted once. Tagged items are skipped. Base mouse handling is not called.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            ListViewItem item = GetItemAt(e.X, e.Y);
            if (item != null && item.Tag == null)
            {
                item.Tag = "fixed";
                Invalidate(item.Bounds);
            }
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
            base.OnDrawColumnHeader(e);
        }

        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            // Only the custom subitem type gets custom painting. Ordinary subitems fall back to
            // the standard drawing.
            ImageListViewSubItem imgItem = e.SubItem as ImageListViewSubItem;
            if (imgItem == null)
            {
                e.DrawDefault = true;
                base.OnDrawSubItem(e);
                return;
            }

            // The drawable receives the cell's bounds and paints the whole cell itself. The Graphics
            // belongs to the list and draws the cells after this one, so it is not disposed here.
            imgItem.Drawable.Draw(e.Graphics, e.Bounds);
        }
    }
}
