/*
 * Cuts per-area images out of bitmaps of the fully drawn view and replays them when nodes are
 * painted. CaptureBoilerPlateBitmap walks every node depth-first, turning each node's offset into
 * a pixel position with the view zoom. It crops each visible area except "Image" from each source
 * bitmap and stores the result in the node skin's area drawer, keyed by area name and then area
 * state. Each crop is also cleared to transparent in its source, so a parent's later crops exclude
 * its children's pixels. DrawArea then paints the stored image, so capture must run before
 * drawing.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Dorvara.Gui.NodeViews.AreaDrawers
{
    /// <summary>
    /// Provides static, 1:1 scale images for the area.  Uses the calling NodeView to extract those images.
    /// </summary>
    public class BoilerPlateBitmaps : Skin.NodeSkin.DefaultAreaDrawer
    {
        /// <summary>
        /// Area name, then area state, to the cropped image; filled only by capture and read by
        /// DrawArea.
        /// </summary>
        readonly Dictionary<string, Dictionary<int, Bitmap>> boilerPlateBoundsBitmaps
            = new Dictionary<string, Dictionary<int, Bitmap>>();

        public override void DrawArea(GraphicsContext context, NodeView.Node node, NodeView.Node.Area area, Skin.NodeSkin skin)
        {
            int state = node.GetAreaState(area.Name);


            if (boilerPlateBoundsBitmaps.ContainsKey(area.Name))
            {

                Dictionary<int, Bitmap> stateToBitmap = boilerPlateBoundsBitmaps[area.Name];
                //Draw an existing bitmap
                if (stateToBitmap.ContainsKey(state))
                {
                    var specialBitmap = stateToBitmap[state];

                    Utilities.DrawImageWithPadding(context.Graphics, specialBitmap, area.Bounds, area.ImagePadding);

                }
                //Draw the default bitmap
                else if (stateToBitmap.Count > 0)
                {
                    // A state never captured falls back to the first entry enumerated for that
                    // area.
                    var defaultBitmap = stateToBitmap.First().Value; //Use first as default bitmap
                    Utilities.DrawImageWithPadding(context.Graphics, defaultBitmap, area.Bounds, area.ImagePadding);
                }
            }

            // The base drawer runs after the stored image, so its output lands on top.
            base.DrawArea(context, node, area, skin);
        }

        internal static void CaptureBoilerPlateBitmap(NodeView view, Bitmap[] boilerPlateBitmaps)
        {
            foreach (NodeView.Node node in view.Nodes)
                if (node.Width > 0 && node.Height > 0)
                {
                    // Top-level offsets are scaled by zoom; offset (10,20) at zoom 2 gives pixel
                    // (20,40).
                    CaptureBoilerPlateBitmap(view.Skin, node, boilerPlateBitmaps, new Point(
                                                (int)(node.Offset.X * view.Zoom),
                                                    (int)(node.Offset.Y * view.Zoom)),
                                                                            view.Zoom);
                }
            
            if (view is Schematic)
            {
                var schematic = (Schematic) view ;
                var internalInputs = schematic.InternalInputs;
                var internalOutputs = schematic.InternalOutputs;

                // Internal inputs and outputs are captured at zoom 1 with unscaled offsets.
                CaptureBoilerPlateBitmap(view.Skin, internalInputs, boilerPlateBitmaps, new Point(
                                            (int)(internalInputs.Offset.X),
                                                (int)(internalInputs.Offset.Y)), 1);
                CaptureBoilerPlateBitmap(view.Skin, internalOutputs, boilerPlateBitmaps, new Point(
                                            (int)(internalOutputs.Offset.X),
                                                (int)(internalOutputs.Offset.Y)), 1);
            }
        }
        
        static void CaptureBoilerPlateBitmap(Skin skin, NodeView.Node node, Bitmap[] boilerPlateBitmaps, Point bitmapOffset, float zoom)
        {
            // Layout runs first so child offsets and area bounds are current before they are read.
            node.LayoutNodes();

            foreach (NodeView.Node childNode in node.Nodes)
                if (childNode.Width > 0 && childNode.Height > 0)
                {
                    // Child position is the parent's pixel position plus the scaled child offset:
                    // (20,40) with offset (5,3) at zoom 2 gives (30,46).
                    CaptureBoilerPlateBitmap(skin, childNode, boilerPlateBitmaps, new Point(
											bitmapOffset.X + (int)(childNode.Offset.X * zoom),
											bitmapOffset.Y + (int)(childNode.Offset.Y * zoom)),
										zoom);
                }

            Skin.NodeSkin nodeSkin = skin.GetChildNodeSkin(node);

            foreach (Bitmap boilerPlateBitmap in boilerPlateBitmaps)
            {
                // Children were already captured, so their pixels are cleared before this node's
                // areas are cropped.
                for (int i = node.Areas.Length - 1; i >= 0; i--)
                {
                    var area = node.Areas[i];

                    if (node.IsAreaVisible(area.Name))
                        if (area.Name != "Image")
                        {

                            int state = node.GetAreaState(area.Name);

                            // Throws if the node skin's drawer is not a BoilerPlateBitmaps.
                            var areaBoundDrawer = (BoilerPlateBitmaps) nodeSkin.AreaDrawer;



                            Dictionary<int, Bitmap> stateToBitmap;
                            if (areaBoundDrawer.boilerPlateBoundsBitmaps.ContainsKey(area.Name))
                                stateToBitmap = areaBoundDrawer.boilerPlateBoundsBitmaps[area.Name];
                            else
                            {
                                stateToBitmap = new Dictionary<int, Bitmap>();
                                areaBoundDrawer.boilerPlateBoundsBitmaps.Add(area.Name, stateToBitmap);
                            }

                            // A state already stored keeps its first image; later source bitmaps
                            // neither crop nor clear it.
                            if (!stateToBitmap.ContainsKey(state) && area.Bounds.X >= 0 && area.Bounds.Y >= 0 && area.Bounds.Width > 0 && area.Bounds.Height > 0)
                            {
                                // Bounds (4,6,10,8) at zoom 2 with offset (30,46) give the crop
                                // rectangle (38,58,20,16).
                                Bitmap specialBitmap = CropAndCutBitmap(boilerPlateBitmap, bitmapOffset.X + (int)(area.Bounds.X * zoom), bitmapOffset.Y + (int)(area.Bounds.Y * zoom), (int)(area.Bounds.Width * zoom), (int)(area.Bounds.Height * zoom));

                                // Fully transparent crops are disposed instead of stored.
                                if (!Dorvara.Utilities.Bitmap.IsFullyTransparent(specialBitmap, 1))
                                    stateToBitmap.Add(state, specialBitmap);
                                else
                                    specialBitmap.Dispose();
                            }
                        }

                }
            }
        }
        
        private static Bitmap CropAndCutBitmap(Bitmap bitmap, int cropX, int cropY, int cropWidth, int cropHeight)
        {
            Rectangle cropArea = new Rectangle(cropX, cropY, cropWidth, cropHeight);
            // The crop rectangle must lie inside the source bitmap.
            Bitmap specialBitmap = bitmap.Clone(cropArea, bitmap.PixelFormat);



            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // SourceCopy makes the transparent fill replace pixels; blending transparency
                // would leave them unchanged.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.FillRectangle(Brushes.Transparent, cropArea);
            }
            return specialBitmap;
        }

        static Bitmap[] CropAndCutBitmaps(IEnumerable<Bitmap> sources, int cropX, int cropY, int cropWidth, int cropHeight)
        {
            // Applies the same crop to each source in turn and returns the crops in source order.
            return sources
                .Select(source => CropAndCutBitmap(source, cropX, cropY, cropWidth, cropHeight))
                .ToArray();
        }
    }
}
