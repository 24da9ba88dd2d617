/*
 * A value box edited by vertical mouse drag, right-click reset and double-click typing. A left
 * press records the point and the value. Once the pointer has moved more than 5 pixels vertically
 * the drag begins, and each move computes a new value from the recorded value plus the pixel
 * distance times a scale, or takes it from the Increment event. The result is then clamped to
 * ValueMinimum and ValueMaximum. The owner hears Begin when the drag starts, Update on each move,
 * End on release and Once for resets and direct sets. ValueString formats the value for display
 * and parses typed text, including expressions relative to the current value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Dorvara.Utilities;
using DateTime = System.DateTime;

namespace Dorvara.Gui.NodeViews.Controls
{
	public class Spinner : Control
	{
		const int DefaultWidth = 50;
		/// <summary>
		/// Zero padding makes the text area cover the whole control.
		/// </summary>
		const int TextPadding = 0;
		
		public enum Area
		{
			Text,
			/// <summary>
			/// Count is not a real area; it gives AreaCount the number of real areas.
			/// </summary>
			Count
		}
		
		public enum UnitsType
		{
			Normal,
			Percent,
			Scientific,
			ImperialFeetAndInches,
			ImperialInches
		}
		
		/// <summary>
		/// Called to indicate that this spinner will receive input from dragging.
		/// It can return a new value after some arbitrary processsing.
		/// </summary>
		/// <param name="spinner">The spinner being updated.</param>
		/// <param name="value">The current value.</param>
		/// <param name="increment">The distance the spinner was dragged in pixels.</param>
		/// <returns>The new value.  Do not update the value in place, but return updated value here.</returns>
		public event Func<Control, object, int, object> Increment;

		/// <summary>
		/// Highlights section.
		/// </summary>
		public bool HighlightBorder
		{
			get;
			set;
		}
		
		/// <summary>
		/// Set on a left press, and cleared once the drag begins or the button is released.
		/// </summary>
		bool initialLeftMouseDown = false;
		bool dragging = false;

		Point pointMouseDown;
		/// <summary>
		/// Every drag step starts from this value, so steps do not build up rounding errors.
		/// </summary>
		object valueMouseDown;
		
		public Spinner()
		{
			Width = DefaultWidth;
			
			// Added to the press point when measuring vertical distance, and reset to zero on each
			// press and release.
			WrapPixels = 0;
			
			Units = UnitsType.Normal;
			
			ValueScale = 0.001f;
			DynamicValueScale = true;
			
			HighlightBorder = false;
		}
		
		public UnitsType Units
		{
			get;
			set;
		}
		
		public override void OnDraw(GraphicsContext graphicsContext)
		{
			Graphics gfx = graphicsContext.Graphics;

			if (dragging)
			{
				gfx.FillRectangle(System.Drawing.Brushes.Yellow, BodyBounds);
			}
			else
			{
				using (SolidBrush brushBack = new SolidBrush(Owner.Skin.BackgroundColor))
				{
					gfx.FillRectangle(brushBack, BodyBounds);
				}
			}
			
			Rectangle bodyBounds = BodyBounds;
			
			using (Pen bevelBorder = new Pen(Owner.Skin.BorderShadowColor))
			using (Pen bevelBorderHighlight = new Pen(Owner.Skin.BorderHighlightColor))
				Dorvara.Gui.Utilities.Draw3DRect(gfx, bevelBorder, bevelBorderHighlight, bodyBounds);
			
			if (HighlightBorder)
			{
				var highlightPen = Pens.Red;
				// Each corner gets two red strokes a third of Height long, so at Height 18 they
				// are 6 pixels.
				int edgeLength = Height / 3;
				int slotLength = Height / 3;
				gfx.DrawLines(highlightPen, new Point[] { new Point(bodyBounds.X, bodyBounds.Y + slotLength), bodyBounds.Location, new Point(bodyBounds.X + edgeLength, bodyBounds.Y) });
				gfx.DrawLines(highlightPen, new Point[] { new Point(bodyBounds.Right, bodyBounds.Y + slotLength), new Point(bodyBounds.Right, bodyBounds.Y), new Point(bodyBounds.Right - edgeLength, bodyBounds.Y) });
				gfx.DrawLines(highlightPen, new Point[] { new Point(bodyBounds.Right, bodyBounds.Bottom - slotLength), new Point(bodyBounds.Right, bodyBounds.Bottom), new Point(bodyBounds.Right - edgeLength, bodyBounds.Bottom) });
				gfx.DrawLines(highlightPen, new Point[] { new Point(bodyBounds.X, bodyBounds.Bottom - slotLength), new Point(bodyBounds.X, bodyBounds.Bottom), new Point(bodyBounds.X + edgeLength, bodyBounds.Bottom) });
			}

			using (SolidBrush textBrush = new SolidBrush(dragging ? System.Drawing.Color.Black : Owner.Skin.ForegroundColor))
			{
				Rectangle rectText = RectLocal(Area.Text);
				gfx.DrawString(ValueString, Font, textBrush, rectText);
			}
		}
		
		public Rectangle RectLocal(Area area)
		{
			return GetAreaBounds((int)area);
		}

		/// <summary>
		/// Only the Text area exists, so any other index throws.
		/// </summary>
		public override Rectangle GetAreaBounds(int rectIndex)
		{
			Area area = (Area)rectIndex;
			switch(area)
			{
				case Area.Text:
					int extentX = Width - TextPadding;
					int extentY = Height - TextPadding;
					return new Rectangle(0, 0, extentX, extentY);
			}
			throw new System.ApplicationException("Invalid area");
		}
		
		public override string GetAreaName(int boundsIndex)
		{
			return Enum.GetName(typeof(Area), boundsIndex);
		}
		
		public override int AreaCount
		{
			get
			{
				return (int)Area.Count;
			}
		}
		
		public int WrapPixels
		{
			get;
			set;
		}
		
		public override void OnMouseDown(MouseEventArgs e, Control.ControlArguments args)
		{
			switch(e.Button)
			{
				case MouseButtons.Left:
					// Further left presses are ignored until the release clears the flag.
					if(!initialLeftMouseDown)
					{
						initialLeftMouseDown = true;
						pointMouseDown = e.Location;
						valueMouseDown = Value;
						args.Capture = true;
						WrapPixels = 0;
					}
					break;
					
				case MouseButtons.Right:
					// A right-click during a drag cancels it back to the press-time value;
					// otherwise it restores ValueDefault when one is set. Either way a Once change
					// is sent.
					if(dragging)
					{
						Value = valueMouseDown;
						dragging = false;
					}
					else if(ValueDefault != null)
					{
						Value = ValueDefault;
					}
					
					if(Owner != null)
						ControlNodeValueChanged(ChangeState.Once);
					args.Invalidate = true;
					break;
			}
			
			base.OnMouseDown(e, args);
		}

		public override void OnMouseMove(MouseEventArgs e, Control.ControlArguments args)
		{
			// The distance is positive when the pointer is above the press point: pressed at Y 100
			// and now at Y 90 gives 10, so dragging up raises the value.
			int deltaY = pointMouseDown.Y + WrapPixels - e.Location.Y;

			// The drag starts only after 6 pixels of vertical movement; once started, every move
			// updates the value until the release or a right-click cancel.
			if(dragging || initialLeftMouseDown && (deltaY > 5 || deltaY < -5))
			{
				if(initialLeftMouseDown)
				{
					dragging = true;
					if(Owner != null)
						ControlNodeValueChanged(ChangeState.Begin);
					System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.SizeNS;
					initialLeftMouseDown = false;
				}
				
				// Determine the automatic scale of the value
				float scale = ValueScale;
				
				// The scale grows with the size of the starting value, counted as at least 0.1. A
				// float 50 gives 0.001 × 50 = 0.05 per pixel, and an int 20 gives 0.001 × 100 × 20
				// = 2. Other types, such as DateTime, count as 0.1, giving 0.0001.
				if(DynamicValueScale)
				{
					float valueMouseDownFloat = 0.01f;
					bool isInt = false;
					if (valueMouseDown.GetType() == typeof(float))
						valueMouseDownFloat = (float)valueMouseDown;
					else if (valueMouseDown.GetType() == typeof(double))
						valueMouseDownFloat = (float)(double)valueMouseDown;
					else if (valueMouseDown.GetType() == typeof(int))
					{
						valueMouseDownFloat = (int)valueMouseDown;
						isInt = true;
					}
					else if (valueMouseDown.GetType() == typeof(byte))
					{
						valueMouseDownFloat = (byte)valueMouseDown;
						isInt = true;
					}
					if (isInt) scale *= 100;
					scale *= Math.Max(Math.Abs(valueMouseDownFloat), 0.1f);
				}
				
				// Control multiplies the step by 10, while Alt, checked only when Control is up,
				// divides it by 10.
				if(Utilities.ControlPressed)
					scale *= 10;
				
				else if(Utilities.AltPressed)
					scale /= 10;
				
				// Calculate new value
				if (Increment != null)
					Value = Increment(this, Value, (int)(deltaY * scale));
				

				if (Value != null)
				{
					if (Value is float)
					{
						// The handler's result is kept unless it is NaN; in that case, or with no
						// handler, the value is recomputed from the press-time value.
						if(Increment == null || Single.IsNaN((float)Value))
							Value = (float)valueMouseDown + deltaY * scale;

						if (ValueMinimum != null)
							Value = Math.Max((float)ValueMinimum, (float)Value);

						if (ValueMaximum != null)
							Value = Math.Min((float)Value, (float)ValueMaximum);
					}
					else if (Value is double)
					{
						if(Increment == null || Double.IsNaN((double)Value))
							Value = (double)valueMouseDown + deltaY * scale;

						if (ValueMinimum != null)
							Value = Math.Max((double)ValueMinimum, (double)Value);

						if (ValueMaximum != null)
							Value = Math.Min((double)Value, (double)ValueMaximum);
					}
					else if (Value is int)
					{
						if(Increment == null)
							Value = (int)((int)valueMouseDown + deltaY * scale);
						
						if (ValueMinimum != null)
							Value = Math.Max((int)ValueMinimum, (int)Value);
						
						if (ValueMaximum != null)
							Value = Math.Min((int)ValueMaximum, (int)Value);
					}
					else if (Value is byte)
					{
						if(Increment == null)
							Value = (byte)Math.Max(byte.MinValue, Math.Min(byte.MaxValue, (byte)valueMouseDown + deltaY * scale));
						
						if (ValueMinimum != null)
							Value = Math.Max((byte)ValueMinimum, (byte)Value);
						
						if (ValueMaximum != null)
							Value = Math.Min((byte)ValueMaximum, (byte)Value);
					}
					else if (Value is DateTime)
					{
						// The scaled distance is counted in hours.
						if(Increment == null)
							Value = ((DateTime)valueMouseDown).AddHours((deltaY * scale));
						// check limits
						if(ValueMinimum != null && (DateTime)Value < (DateTime)ValueMinimum)
							Value = ValueMinimum;
						if(ValueMaximum != null && (DateTime)Value > (DateTime)ValueMaximum)
							Value = ValueMaximum;
					}
					else if (Value is TimeSpan)
					{
						if(Increment == null)
							Value = ((TimeSpan)valueMouseDown).Add(new TimeSpan((int)(deltaY * scale), 0, 0));
						// check limits
						if(ValueMinimum != null && (TimeSpan)Value < (TimeSpan)ValueMinimum)
							Value = ValueMinimum;
						if(ValueMaximum != null && (TimeSpan)Value > (TimeSpan)ValueMaximum)
							Value = ValueMaximum;
					}
					if(Owner != null)
						ControlNodeValueChanged(ChangeState.Update);

					args.Invalidate = true;

					base.OnMouseMove(e, args);
				}
			}
		}

		public override void OnMouseUp(MouseEventArgs e, Control.ControlArguments args)
		{
			// End is sent on every release, including a click that never started a drag.
			if(Owner != null)
				ControlNodeValueChanged(ChangeState.End);
			dragging = false;
			WrapPixels = 0;
			initialLeftMouseDown = false;
			args.Capture = false;
			args.Invalidate = true;

			base.OnMouseUp(e, args);
		}
		
		public override void OnMouseDoubleClick(MouseEventArgs e, Control.ControlArguments args)
		{
			BeginKeyboardEdit();
			base.OnMouseDoubleClick(e, args);
		}
		
		public object ValueMinimum
		{
			get;
			set;
		}
		
		public object ValueMaximum
		{
			get;
			set;
		}
		
		public object ValueDefault
		{
			get;
			set;
		}
		
		public float ValueScale
		{
			get;
			set;
		}
		
		public bool DynamicValueScale
		{
			get;
			set;
		}
		
		public override object Value
		{
			get;
			set;
		}

		static string GetStringValue(object value)
		{
			// Always shows one decimal and up to two more as needed: 2 gives "2.0" and 1.23456
			// gives "1.235". The en-US formatter keeps a dot as the decimal separator.
			const string RealNumberFormat = "0.0##";
			
			if (value is float)
				return ((float)value).ToString(RealNumberFormat, Globalization.EnUsFormatter);
			else if (value is double)
				return ((double)value).ToString(RealNumberFormat, Globalization.EnUsFormatter);
			else
				return value != null ? value.ToString() : null;
		}
		
		public static object ParseValueFromExpression(string valueExpression, object currentValue, Type valueType)
		{
			string valueAsString = GetStringValue(currentValue);
			// Compound operators and the word value are rewritten around the current value. With a
			// current value of 5, "+=2" becomes "5+2" and "value*3" becomes "5*3", and the result
			// goes to Evaluator.
			valueExpression = valueExpression.Replace("+=", valueAsString + "+").Replace("-=", valueAsString + "-").Replace("*=", valueAsString + "*").Replace("/=", valueAsString + "/").Replace("value", valueAsString);
			if (valueType == typeof(float))
				return (float)Evaluator.EvalToDouble(valueExpression);
			else if (valueType == typeof(double))
				return Evaluator.EvalToDouble(valueExpression);
			else if (valueType == typeof(int))
				return Evaluator.EvalToInteger(valueExpression);
			else if (valueType == typeof(byte))
				return (byte)Evaluator.EvalToInteger(valueExpression);
			else
				throw new ArgumentException("Value type is not supported");
		}
		
		public override string ValueString
		{
			get
			{
				object value = this.Value;
				switch(Units)
				{
						case UnitsType.Percent:
						// Only appends the sign, with no scaling, so 50 shows as "50%".
						return GetStringValue(value) + "%";
				}
				
				return GetStringValue(value);
			}
			set
			{
				// The raw text is kept before the percent sign is stripped and the text is parsed
				// according to the current value's type. Values of other types leave Value
				// unchanged.
				UnparsedStringValue = value;
				var stringValue = value;

				switch(Units)
				{
					case UnitsType.Percent:
						stringValue = stringValue.Replace("%", String.Empty);
						break;
				}
				
				if (Value.GetType() == typeof(float) || Value.GetType() == typeof(double) || Value.GetType() == typeof(int) || Value.GetType() == typeof(byte))
					Value = ParseValueFromExpression(stringValue, Value, Value.GetType());
				else if (Value is TimeSpan)
					Value = TimeSpan.Parse(stringValue, Globalization.EnUsFormatter);
				else if (Value is DateTime)
					Value = Convert.ToDateTime(stringValue, Globalization.EnUsFormatter);
			}
		}
		
		// some values need to be updated with notifications (at least for now...)
		public void SetValueWithNotifications(object value)
		{
			// Unlike a direct Value write, this also reports a Once change to the owner.
			Value = value;
			if(Owner != null)
				ControlNodeValueChanged(ChangeState.Once);
		}
	}
}
