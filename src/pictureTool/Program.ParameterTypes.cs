/*
 * Holds parameter types for an image tool: a four-sided length setting filled in from command
 * text, flip presets, EXIF orientation codes, and enums that choose resolution timing and
 * color-reduction or binarization algorithms. In the four-sided setting, Parse checks the text and
 * builds LengthValue objects, then hands them to the Set overloads. Those overloads write Value
 * and Unit into the shared Top, Right, Bottom and Left objects. SetParameterForPixel writes
 * Resolution and SidePixel into the same four objects, so those fields can be set before or after
 * Set without overwriting each other.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;

namespace pictureTool
{
	partial class Program
	{
		#region プロパティ

		private partial class FourDirectionsValue
		{
			#region メソッド

			/// <summary>
			/// One value applies to all four sides.
			/// </summary>
			public void Set(double _1Value, LengthValue.UnitType _1Unit)
			{
				Top.Value = Right.Value = Bottom.Value = Left.Value = _1Value;

				Top.Unit = Right.Unit = Bottom.Unit = Left.Unit = _1Unit;
			}

			/// <summary>
			/// With two values, the first goes to top and bottom and the second to right and left,
			/// so (10, mm, 5, pixel) gives 10 mm vertically and 5 pixels horizontally.
			/// </summary>
			public void Set(double _1Value, LengthValue.UnitType _1Unit, double _2Value, LengthValue.UnitType _2Unit)
			{
				Top.Value = Bottom.Value = _1Value;
				Top.Unit = Bottom.Unit = _1Unit;

				Right.Value = Left.Value = _2Value;
				Right.Unit = Left.Unit = _2Unit;
			}

			/// <summary>
			/// With three values, the middle one goes to both right and left, while the first and
			/// last go to top and bottom.
			/// </summary>
			public void Set(double _1Value, LengthValue.UnitType _1Unit, double _2Value, LengthValue.UnitType _2Unit, double _3Value, LengthValue.UnitType _3Unit)
			{
				Top.Value = _1Value;
				Top.Unit = _1Unit;

				Right.Value = Left.Value = _2Value;
				Right.Unit = Left.Unit = _2Unit;

				Bottom.Value = _3Value;
				Bottom.Unit = _3Unit;
			}

			/// <summary>
			/// With four values, the order is clockwise from the top: top, right, bottom, left.
			/// </summary>
			public void Set(double _1Value, LengthValue.UnitType _1Unit, double _2Value, LengthValue.UnitType _2Unit, double _3Value, LengthValue.UnitType _3Unit, double _4Value, LengthValue.UnitType _4Unit)
			{
				Top.Value = _1Value;
				Top.Unit = _1Unit;

				Right.Value = _2Value;
				Right.Unit = _2Unit;

				Bottom.Value = _3Value;
				Bottom.Unit = _3Unit;

				Left.Value = _4Value;
				Left.Unit = _4Unit;
			}

			/// <summary>
			/// These overloads take LengthValue objects and follow the same side order as the
			/// numeric ones. Only Value and Unit are copied, not the object itself.
			/// </summary>
			public void Set(LengthValue _1)
			{
				Top.Value = Right.Value = Bottom.Value = Left.Value = _1.Value;

				Top.Unit = Right.Unit = Bottom.Unit = Left.Unit = _1.Unit;
			}

			public void Set(LengthValue _1, LengthValue _2)
			{
				Top.Value = Bottom.Value = _1.Value;
				Top.Unit = Bottom.Unit = _1.Unit;

				Right.Value = Left.Value = _2.Value;
				Right.Unit = Left.Unit = _2.Unit;
			}

			public void Set(LengthValue _1, LengthValue _2, LengthValue _3)
			{
				Top.Value = _1.Value;
				Top.Unit = _1.Unit;

				Right.Value = Left.Value = _2.Value;
				Right.Unit = Left.Unit = _2.Unit;

				Bottom.Value = _3.Value;
				Bottom.Unit = _3.Unit;
			}

			public void Set(LengthValue _1, LengthValue _2, LengthValue _3, LengthValue _4)
			{
				Top.Value = _1.Value;
				Top.Unit = _1.Unit;

				Right.Value = _2.Value;
				Right.Unit = _2.Unit;

				Bottom.Value = _3.Value;
				Bottom.Unit = _3.Unit;

				Left.Value = _4.Value;
				Left.Unit = _4.Unit;
			}

			/// <summary>
			/// Top and bottom take the vertical resolution and size, and right and left take the
			/// horizontal ones.
			/// </summary>
			public void SetParameterForPixel(double horizontalResolution, double horizontalSidePixel, double verticalResolution, double verticalSidePixel)
			{
				Top.Resolution = Bottom.Resolution = verticalResolution;
				Top.SidePixel = Bottom.SidePixel = verticalSidePixel;

				Right.Resolution = Left.Resolution = horizontalResolution;
				Right.SidePixel = Left.SidePixel = horizontalSidePixel;
			}

			public void SetParameterForPixel(ResolutionValue resolution, SizeValue sidePixel)
			{
				Top.Resolution = Bottom.Resolution = resolution.Vertical.Value;
				Top.SidePixel = Bottom.SidePixel = sidePixel.Height.Value;

				Right.Resolution = Left.Resolution = resolution.Horizontal.Value;
				Right.SidePixel = Left.SidePixel = sidePixel.Width.Value;
			}

			/// <summary>
			/// The bitmap's pixel height and width are used as the side sizes.
			/// </summary>
			public void SetParameterForPixel(ResolutionValue resolution, Bitmap sidePixel)
			{
				Top.Resolution = Bottom.Resolution = resolution.Vertical.Value;
				Top.SidePixel = Bottom.SidePixel = sidePixel.Height;

				Right.Resolution = Left.Resolution = resolution.Horizontal.Value;
				Right.SidePixel = Left.SidePixel = sidePixel.Width;
			}

			/// <summary>
			/// Any failure, whether a bad pattern, a LengthValue that throws, or too few values,
			/// ends in a single exception. When leastCount is positive, the value with that
			/// position must be present, so leastCount 3 rejects "10,5".
			/// </summary>
			public void Parse(string param, int leastCount = 0)
			{
				bool isErrorFlg = true;

				Match m;

				// The pattern is case-insensitive and takes one to four comma-separated numbers.
				// Each number may carry an optional unit. The groups are nested, so a later value
				// can only exist if all earlier ones do.
				m = Regex.Match(param, @"(?i)^(?<_1Value>\d+(?:\.\d+)?)(?<_1Unit>|pixel|mm|inch|[%]|percent)(?:,(?<_2Value>\d+(?:\.\d+)?)(?<_2Unit>|pixel|mm|inch|[%]|percent)(?:,(?<_3Value>\d+(?:\.\d+)?)(?<_3Unit>|pixel|mm|inch|[%]|percent)(?:,(?<_4Value>\d+(?:\.\d+)?)(?<_4Unit>|pixel|mm|inch|[%]|percent))?)?)?$");

				if (m.Success)
				{
					int parseErrorCount = 0;

					var dic = new Dictionary<int, LengthValue>();

					for (int i = 1; i <= 4; i++)
					{
						string num = i.ToString();

						string value = m.Groups["_" + num + "Value"].Value;

						// An empty group means no more values follow, because the nesting rules
						// out gaps.
						if (value == "")
						{
							break;
						}

						try
						{
							dic[i] = new LengthValue(value + m.Groups["_" + num + "Unit"].Value);
						}
						catch
						{
							parseErrorCount++;
						}
					}

					// The count check only runs when every value parsed. Positions go up to 4, so
					// a leastCount above 4 always fails.
					if ((parseErrorCount == 0) && (0 < leastCount) && (!dic.ContainsKey(leastCount)))
					{
						parseErrorCount++;
					}

					if (parseErrorCount == 0)
					{
						// The highest position present picks the overload. For example, "10mm,5"
						// fills positions 1 and 2 and calls the two-value Set.
						if (dic.ContainsKey(4))
						{
							this.Set(dic[1], dic[2], dic[3], dic[4]);
						}
						else if (dic.ContainsKey(3))
						{
							this.Set(dic[1], dic[2], dic[3]);
						}
						else if (dic.ContainsKey(2))
						{
							this.Set(dic[1], dic[2]);
						}
						else if (dic.ContainsKey(1))
						{
							this.Set(dic[1]);
						}
						else
						{
							parseErrorCount++;
						}
					}

					if (parseErrorCount == 0)
					{
						isErrorFlg = false;
					}
				}

				if (isErrorFlg)
				{
					throw new Exception("上下左右のパラメーター解析に失敗しました。");
				}
			}

			#endregion
		}

		private class RotateFlipTypeValue
		{
			public RotateFlipType None { get; set; }
			public RotateFlipType X { get; set; }
			public RotateFlipType Y { get; set; }

			public RotateFlipTypeValue()
			{
				this.None = RotateFlipType.RotateNoneFlipNone;
				this.X = RotateFlipType.RotateNoneFlipX;
				// Rotate180FlipX produces the same image as a vertical flip, RotateNoneFlipY.
				this.Y = RotateFlipType.Rotate180FlipX;
			}
		}

		private enum ExifOrientation : int
		{
			/// <summary>
			/// The numbers 1 to 8 match the values of the EXIF Orientation tag; the members after
			/// Normal count up from 1.
			/// </summary>
			Normal = 1,
			MirrorHorizontal,
			Rotate180,
			MirrorVertical,
			MirrorHorizontalAndRotate270Clockwise,
			Rotate90Clockwise,
			MirrorHorizontalAndRotate90Clockwise,
			Rotate270Clockwise,
		};
		#endregion

		#region 定数

		private enum SetResolutionTimingType : int
		{
			Before = 0,
			After,
		}

		private enum ColorReductionAlgorithm : int
		{
			OrderedDithering = 0,
			FloydSteinbergDithering,
			SierraLiteDithering,
			StuckiDithering,
			AtkinsonDithering,
		}

		private enum BinarizationAlgorithm : int
		{
			SetThreshold = 0,
			RandomDithering,
			OrderedDithering,
			ErrorDiffusionDithering,
		}
		#endregion
	}
}
