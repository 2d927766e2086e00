/*
 * Lists the property kinds that shapes can be unified by, and applies a font name across a group
 * shape's members, succeeding if any member accepts it.
 */
using System;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;

namespace EVNERIA.Services
{
	internal static partial class ShapeUniformSizeService
	{
		internal enum ShapeUnifyKind
		{
			Size,

			Width,

			Height,

			Fill,

			Border,

			LineWeight,

			Font
		}

		private static bool TrySetFontNameOnGroupLeaves(Shape shape, string fontName)
		{
			try
			{
				if (shape.Type != MsoShapeType.msoGroup)
				{
					return false;
				}
				GroupShapes groupItems = shape.GroupItems;
				int num2 = groupItems.Count;
				// Only the first 64 members are visited; members beyond that are not passed the
				// font name.
				if (num2 > 64)
				{
					num2 = 64;
				}
				bool result = false;
				for (int i = 1; i <= num2; i++)
				{
					if (TrySetFontName(groupItems[i], fontName))
					{
						result = true;
					}
				}
				return result;
			}
			catch
			{
				// Any exception, even one partway through the loop, yields false, even if earlier
				// members were already set.
				return false;
			}
		}
    }
}
