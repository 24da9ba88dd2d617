using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using Dorvara.Gui.NodeViews;

namespace Dorvara.Gui
{
	/// <summary>
	/// Provides intermediate functionality and information about rendering.
	/// </summary>
	public class GraphicsContext
	{
		Graphics graphics;
		Matrix currentTransform = null;
		/// <summary>
		/// Keeps a stack of earlier Graphics transforms so nested pushes can be undone in reverse
		/// order.
		/// </summary>
		Stack<Matrix> transformStack = new Stack<Matrix>();

		/// <summary>
		/// Pops the transform its SetTransform call pushed. Use it in a using block and dispose
		/// it exactly once, innermost first.
		/// </summary>
		public class TransformContext : IDisposable
		{
			GraphicsContext graphicsContext;
			internal TransformContext(GraphicsContext graphicsContext)
			{
				this.graphicsContext = graphicsContext;
			}

			public void Dispose()
			{
				graphicsContext.PopTransform();
			}
		}

		public GraphicsContext(Graphics graphics)
		{
			this.graphics = graphics;
		}

		/// <summary>
		/// Sets the transforms.
		/// </summary>
		/// <param name="newScaleX">The new scale X.</param>
		/// <param name="newScaleY">The new scale Y.</param>
		/// <param name="newTranslation">The new translation.</param>
		/// <returns></returns>
		/// <remarks>A usage of this API may look like:
		/// <code>
		/// using (graphicsContext.SetTransform(1, 1, new PointF(10, 10)))
		/// {
		///   graphicsContext.Graphics.FillRectangle(Brushes.Black, 0, 0, 100, 100);
		///   using (graphicsContext.SetTransform(1, 1, new PointF(20, 20)))
		///   {
		///     graphicsContext.Graphics.FillRectangle(Brushes.Black, 0, 0, 100, 100);
		///   }
		///   graphicsContext.Graphics.FillRectangle(Brushes.Black, 0, 0, 100, 100);
		/// };
		/// </code>
		/// This function will render a rectangle 10 units away from the actual bounds of the node,
		/// the render another rectangle 20 units away, and finally another 10 units away.
		/// </remarks>
		public TransformContext SetTransform(float newScaleX, float newScaleY, PointF newTranslation)
		{
			PushTransform(newScaleX, newScaleY, newTranslation, 0, PointF.Empty);
			return new TransformContext(this);
		}

		/// <summary>
		/// Pushes the transforms.
		/// </summary>
		/// <param name="newScaleX">The new scale X.</param>
		/// <param name="newScaleY">The new scale Y.</param>
		/// <param name="newTranslation">The new translation.</param>
		public void PushTransform(float newScaleX, float newScaleY, PointF newTranslation, float newRotation, PointF newRotationAt)
		{
			// Graphics.Transform returns a copy, so the saved matrix is unaffected by later
			// changes.
			transformStack.Push(graphics.Transform);
			// The new matrix replaces the previous one instead of multiplying it. Points are
			// translated first, then scaled, then rotated about newRotationAt. Scale 2 with
			// translation (10, 10) maps (0, 0) to (20, 20).
			currentTransform?.Dispose();
			currentTransform = new Matrix();
			currentTransform.RotateAt(newRotation, newRotationAt);
			currentTransform.Scale(newScaleX, newScaleY);
			currentTransform.Translate(newTranslation.X, newTranslation.Y, MatrixOrder.Prepend);
			graphics.Transform = currentTransform;
		}

		/// <summary>
		/// Same as <see cref="SetTransform(float, float, PointF)"/>, but creates a scaling with equal axes.
		/// </summary>
		/// <param name="newScale">The new scale.</param>
		/// <param name="newTranslation">The new translation.</param>
		/// <returns></returns>
		public TransformContext SetTransform(float newScale, PointF newTranslation)
		{
			PushTransform(newScale, newScale, newTranslation, 0, PointF.Empty);
			return new TransformContext(this);
		}

		/// <summary>
		/// Pushes the transform.
		/// </summary>
		/// <param name="newScale">The new scale.</param>
		/// <param name="newTranslation">The new translation.</param>
		public void PushTransform(float newScale, PointF newTranslation)
		{
			PushTransform(newScale, newScale, newTranslation, 0, PointF.Empty);
		}

		/// <summary>
		/// Creates a translation transform.
		/// </summary>
		/// <param name="newTranslation">The new translation.</param>
		/// <returns></returns>
		public TransformContext SetTransform(PointF newTranslation)
		{
			// Elements[0] and [3] are the current x and y scale when there is no rotation. This
			// keeps the scale and replaces only the translation.
			PushTransform(graphics.Transform.Elements[0], graphics.Transform.Elements[3],
				newTranslation, 0, PointF.Empty);
			return new TransformContext(this);
		}

		public TransformContext SetRotation(PointF rotateAt, float newRotation)
		{
			// Keeps the current scale and translation and adds a rotation about rotateAt.
			PushTransform(graphics.Transform.Elements[0], graphics.Transform.Elements[3], 
				Translation, newRotation, rotateAt);
			return new TransformContext(this);
		}

		/// <summary>
		/// Pushes the transform.
		/// </summary>
		/// <param name="newTranslation">The new translation.</param>
		public void PushTransform(PointF newTranslation)
		{
			PushTransform(graphics.Transform.Elements[0], graphics.Transform.Elements[3],
				newTranslation, 0, PointF.Empty);
		}

		/// <summary>
		/// Creates a local translation transform.
		/// </summary>
		/// <param name="localTranslation">The local translation.</param>
		/// <returns></returns>
		public TransformContext SetLocalTransform(PointF localTranslation)
		{
			PushTransform(graphics.Transform.Elements[0], graphics.Transform.Elements[3],
				NodeView.Add(Translation, localTranslation), 0, PointF.Empty);
			return new TransformContext(this);
		}

		/// <summary>
		/// Pushes a local transform.
		/// </summary>
		/// <param name="localTranslation">The local translation.</param>
		public void PushLocalTransform(PointF localTranslation)
		{
			PushTransform(graphics.Transform.Elements[0], graphics.Transform.Elements[3],
				NodeView.Add(Translation, localTranslation), 0, PointF.Empty);
		}

		/// <summary>
		/// Pops a transform.
		/// </summary>
		public void PopTransform()
		{
			// Must match an earlier push. Pop throws InvalidOperationException on an empty stack.
			using (Matrix saved = transformStack.Pop())
				graphics.Transform = saved;
			currentTransform?.Dispose();
			currentTransform = graphics.Transform;
		}

		/// <summary>
		/// Gets the current translation.
		/// </summary>
		/// <value>The translation.</value>
		public PointF Translation
		{
			get
			{
				// Undoes the scaling applied in PushTransform: OffsetX 20 with scale 2 gives 10.
				// This holds when rotation is 0. Before any push, (0, 0) is returned.
				if(currentTransform != null)
					return new PointF(
						currentTransform.OffsetX / currentTransform.Elements[0],
						currentTransform.OffsetY / currentTransform.Elements[3]);
				return new PointF(0, 0);
			}
		}

		/// <summary>
		/// Gets the graphics object used to render primitives.
		/// </summary>
		/// <value>The graphics.</value>
		public Graphics Graphics
		{
			get { return graphics; }
		}
	}
}
