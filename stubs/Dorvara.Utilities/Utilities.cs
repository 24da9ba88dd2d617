// Stand-in for the maker's Dorvara.Utilities library, which no registry serves: only the members
// that Dorvara.Gui calls, each doing the work its callers expect.
using System;
using System.Drawing.Imaging;
using System.Globalization;
using System.Reflection;

namespace Dorvara.Utilities
{
	public static class Color
	{
		/// <summary>Hue in degrees, saturation and value from 0 to 1; values outside are clamped.</summary>
		public static System.Drawing.Color ConvertHsvToRgb(float hueDegrees, float saturation, float value)
		{
			saturation = Clamp(saturation);
			value = Clamp(value);
			float hue = ((hueDegrees % 360f) + 360f) % 360f / 60f;
			int sector = (int)hue % 6;
			float fraction = hue - (int)hue;
			float p = value * (1 - saturation), q = value * (1 - saturation * fraction), t = value * (1 - saturation * (1 - fraction));
			switch (sector)
			{
				case 0: return FromFloats(value, t, p);
				case 1: return FromFloats(q, value, p);
				case 2: return FromFloats(p, value, t);
				case 3: return FromFloats(p, q, value);
				case 4: return FromFloats(t, p, value);
				default: return FromFloats(value, p, q);
			}
		}

		public static void ConvertRgbToHsv(System.Drawing.Color color, out float hue, out float saturation, out float value)
		{
			float r = color.R / 255f, g = color.G / 255f, b = color.B / 255f;
			float max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), delta = max - min;
			value = max;
			saturation = max == 0 ? 0 : delta / max;
			if (delta == 0)
				hue = 0;
			else if (max == r)
				hue = 60f * (((g - b) / delta + 6) % 6);
			else if (max == g)
				hue = 60f * ((b - r) / delta + 2);
			else
				hue = 60f * ((r - g) / delta + 4);
		}

		static float Clamp(float x) { return Math.Max(0f, Math.Min(1f, x)); }

		static System.Drawing.Color FromFloats(float r, float g, float b)
		{
			return System.Drawing.Color.FromArgb((int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255));
		}
	}

	/// <summary>
	/// Evaluates arithmetic text: + - * / and parentheses, unary signs and decimal numbers. Any error is
	/// thrown as a TargetInvocationException whose InnerException tells what went wrong.
	/// </summary>
	public static class Evaluator
	{
		public static int EvalToInteger(string expression)
		{
			return (int)EvalToDouble(expression);
		}

		public static double EvalToDouble(string expression)
		{
			try
			{
				var parser = new Parser(expression);
				double result = parser.Sum();
				if (parser.Position < expression.Length)
					throw new FormatException("Unexpected '" + expression[parser.Position] + "' at " + parser.Position + " in \"" + expression + "\"");
				if (double.IsInfinity(result) || double.IsNaN(result))
					throw new DivideByZeroException("\"" + expression + "\" has no finite value");
				return result;
			}
			catch (Exception e)
			{
				throw new TargetInvocationException(e);
			}
		}

		class Parser
		{
			readonly string text;
			public int Position;

			public Parser(string text) { this.text = text ?? throw new ArgumentNullException("expression"); }

			char Peek()
			{
				while (Position < text.Length && char.IsWhiteSpace(text[Position]))
					Position++;
				return Position < text.Length ? text[Position] : '\0';
			}

			public double Sum()
			{
				double value = Product();
				for (char c = Peek(); c == '+' || c == '-'; c = Peek())
				{
					Position++;
					value = c == '+' ? value + Product() : value - Product();
				}
				return value;
			}

			double Product()
			{
				double value = Unary();
				for (char c = Peek(); c == '*' || c == '/'; c = Peek())
				{
					Position++;
					value = c == '*' ? value * Unary() : value / Unary();
				}
				return value;
			}

			double Unary()
			{
				char c = Peek();
				if (c == '-' || c == '+')
				{
					Position++;
					return c == '-' ? -Unary() : Unary();
				}
				if (c == '(')
				{
					Position++;
					double value = Sum();
					if (Peek() != ')')
						throw new FormatException("Missing ')' in \"" + text + "\"");
					Position++;
					return value;
				}
				int start = Position;
				while (Position < text.Length && (char.IsDigit(text[Position]) || text[Position] == '.'))
					Position++;
				if (start == Position)
					throw new FormatException("Number expected at " + start + " in \"" + text + "\"");
				return double.Parse(text.Substring(start, Position - start), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
			}
		}
	}

	public static class Globalization
	{
		public static IFormatProvider EnUsFormatter { get; } = CultureInfo.GetCultureInfo("en-US");
	}

	public static class Bitmap
	{
		/// <summary>True when no pixel has an alpha of alphaThreshold or more.</summary>
		public static bool IsFullyTransparent(System.Drawing.Bitmap bitmap, int alphaThreshold)
		{
			var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			try
			{
				var row = new byte[bitmap.Width * 4];
				for (int y = 0; y < bitmap.Height; y++)
				{
					System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
					for (int x = 3; x < row.Length; x += 4)
						if (row[x] >= alphaThreshold)
							return false;
				}
				return true;
			}
			finally
			{
				bitmap.UnlockBits(data);
			}
		}
	}

	public static class DateTime
	{
		static readonly System.DateTime epoch = new System.DateTime(1970, 1, 1);

		/// <summary>Seconds since 1970-01-01.</summary>
		public static double ToEpochTime(System.DateTime time)
		{
			return (time - epoch).TotalSeconds;
		}
	}
}
