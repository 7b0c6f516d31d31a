/*
 * Turns command-line option text into typed values and provides small imaging and reporting
 * helpers for the pictureTool program. The value classes (lengths, resolutions, sizes, positions
 * and four-sided values) parse their strings with regular expressions. They pass each number and
 * unit piece to LengthValue.Parse, and on failure they throw a plain Exception. Millimeter, inch
 * and percent values stay as written until SetParameterForPixel supplies a resolution and a
 * reference side, so those parameters must be set before ToPixel gives a non-zero result. Result
 * reads the shared mResultFileName to report an exit code and message to a file and the console.
 * The remaining helpers classify PixelFormat values and find GDI+ encoders and TIFF compression
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace pictureTool
{
    partial class Program
    {
        // パラメータ種別
        private static readonly string SWITCH_INPUT_IMAGE_FILENAME = "i";
        private static readonly string SWITCH_OUTPUT_IMAGE_FILENAME = "o";
        private static readonly string SWITCH_RESOLUTION = "r";
        private static readonly string SWITCH_SET_RESOLUTION_TIMING = "rst";
        private static readonly string SWITCH_BACKGROUND_COLOR = "bc";
        private static readonly string SWITCH_BACKGROUND_COLOR_PADDING = "bcp";
        private static readonly string SWITCH_BACKGROUND_COLOR_MARGIN = "bcm";
        private static readonly string SWITCH_EXIF_ORIENTATION = "eo";
        private static readonly string SWITCH_TRIMMING = "t";
        private static readonly string SWITCH_TRIMMING_MARGIN = "tm";
        private static readonly string SWITCH_SIZE = "s";
        private static readonly string SWITCH_FIX_ASPECT = "fa";
        private static readonly string SWITCH_AUTO_WIDTH_HEIGHT = "awh";
        private static readonly string SWITCH_ROTATE_FLIP = "rf";
        private static readonly string SWITCH_PADDING = "p";
        private static readonly string SWITCH_MARGIN = "m";
        private static readonly string SWITCH_BACKGROUND_SIZE = "bs";
        private static readonly string SWITCH_BACKGROUND_IMAGE_FILENAME = "bi";
        private static readonly string SWITCH_PASTE_POSITION = "pp";
        private static readonly string SWITCH_GAMMA_CORRECTION = "gc";
        private static readonly string SWITCH_GRAY_SCALE = "gs";
        private static readonly string SWITCH_COLOR_REDUCTION_ALGORITHM = "cra";
        private static readonly string SWITCH_BINARIZATION_ALGORITHM = "ba";
        private static readonly string SWITCH_BINARIZATION_THRESHOLD = "bt";
        private static readonly string SWITCH_COLOR_DEPTH = "cd";
        private static readonly string SWITCH_QUALITY = "q";
        private static readonly string SWITCH_COMPRESSION = "c";
        private static readonly string SWITCH_SPLIT_PAGE = "sp";
        private static readonly string SWITCH_OUTPUT_SINGLE_FRAME = "os";
        private static readonly string SWITCH_OVERWRITE = "y";
        private static readonly string SWITCH_MAKE_OUTPUT_FOLDER = "omf";
        private static readonly string SWITCH_RESULT_FILENAME = "z";
        private static readonly string SWITCH_MAKE_RESULT_FOLDER = "zmf";
        private static readonly string SWITCH_HELP = "?";
        private static readonly string SWITCH_HELP_A = "help";
        private static readonly string SWITCH_EXIT_CODE = "ec";
        private static readonly string SWITCH_DEBUG = "debug";
        private static readonly string SWITCH_WIDTH = "w";
        private static readonly string SWITCH_HEIGHT = "h";

        /// <summary>
        /// Millimeters per inch; its reciprocal MM_TO_INCH lets ToPixel turn millimeters into
        /// inches before multiplying by dots per inch. For example, 210 mm at 300 dpi gives 210 /
        /// 25.4 * 300 ≈ 2480.3 pixels.
        /// </summary>
        private static readonly double INCH_TO_MM = 25.4d;
        private static readonly double MM_TO_INCH = 1.0d / INCH_TO_MM;

        private static readonly int QUALITY_DEFAULT = 90;
        private static readonly float GAMMA_VALUE_DEFAULT = 1.0f;
        private static readonly float BINARIZATION_THRESHOLD_DEFAULT = 0.5f;

        private static readonly int PROPERTY_ID_EXIF_ORIENTATION = 0x0112;
        /// <summary>
        /// Property tag ids for Bitmap.GetPropertyItem and PropertyIdList; the compression id is
        /// looked up in GetCompressionEncoderValueFromTiffBitmap.
        /// </summary>
        private static readonly int PROPERTY_ID_TIFF_COMPRESSION = 0x0103;

        /// <summary>
        /// Target path for Result; while it stays empty, Result skips the file write and only
        /// prints to the console and sets the exit code.
        /// </summary>
        static string mResultFileName = "";

        // 長さ単位の指定値を保持するクラス
        private class LengthValue
        {
            /// <summary>
            /// None is the unit of a value that has not been parsed, and of resolution numbers that
            /// carry no unit. ToPixel has no case for None, so such a value converts to 0.
            /// </summary>
            public enum UnitType
            {
                None,
                Pixel,      // [pixel]
                Millimeter, // [mm]
                Inch,       // [inch]
                Percent     // [%]
            }
            public double Value { get; set; }
            public UnitType Unit { get; set; }

            /// <summary>
            /// Conversion inputs for ToPixel: Resolution is dots per inch for Millimeter and Inch,
            /// and SidePixel is the pixel length that Percent is taken of. Both stay 0 until
            /// SetParameterForPixel runs, so before that every unit except Pixel converts to 0.
            /// </summary>
            public double Resolution { get; set; }
            public double SidePixel { get; set; }

            public LengthValue()
            {
                // A Value of -1 with Unit None marks an instance that was never assigned, unlike a
                // parsed 0.
                this.Value = -1.0d;
                this.Unit = UnitType.None;

                this.Resolution = 0.0d;
                this.SidePixel = 0.0d;
            }

            public LengthValue(double value, UnitType unit)
                :this()
            {
                this.Value = value;
                this.Unit = unit;
            }

            // 他のインスタンスに代入するコピー用コントラクタ
            public LengthValue(LengthValue length)
                :this()
            {
                // The copy takes only Value and Unit through Set; Resolution and SidePixel keep
                // the 0 set by the chained constructor.
                this.Set(length);
            }

            // プログラム引数から渡されるデフォルト型
            public LengthValue(string param)
                : this()
            {
                this.Parse(param);
            }

            // コピー用メソッド
            public void Set(LengthValue length)
            {
                // Conversion parameters of this instance are left as they were, so a copied value
                // must be given its own resolution and side before ToPixel.
                this.Value = length.Value;
                this.Unit = length.Unit;
            }

            // 画像のサイズを求める際に、「画素」に変換する必要あるので、変換用パラメータをセットする
            public void SetParameterForPixel(double resolution, double sidePixel)
            {
                this.Resolution = resolution;
                this.SidePixel = sidePixel;
            }

            // プログラム引数から渡された値を、「画素」に換算します
            public double ToPixel()
            {
                // The result is a fractional pixel count; callers choose the rounding. Worked
                // cases: 50 mm at 300 dpi gives 50 * (1/25.4) * 300 ≈ 590.55. Two inches at 96 dpi
                // gives 192. 25 percent of a 800-pixel side gives 200. A None unit gives 0.
                double result = 0.0d;
                switch(this.Unit)
                {
                    case UnitType.Pixel:
                        result = this.Value;
                        break;
                    case UnitType.Millimeter:
                        result = this.Value * MM_TO_INCH * this.Resolution;
                        break;
                    case UnitType.Inch:
                        result = this.Value * this.Resolution;
                        break;
                    case UnitType.Percent:
                        result = (this.Value * this.SidePixel) / 100.0d;
                        break;
                }
                return result;
            }

            // プログラム引数から渡された値を、「画素」に換算します
            public double ToPixel(double resolution, double sidePixel)
            {
                // The parameters are stored on the instance, so later calls to the parameterless
                // ToPixel keep using them.
                this.SetParameterForPixel(resolution, sidePixel);
                return ToPixel();
            }

            // プログラム引数から渡されるデフォルト型を解析
            public void Parse(string param)
            {
                bool failed = true;
                // Accepts an optional sign, digits with an optional fraction, and a unit written
                // directly after the number with no space, case-insensitive. "12.5mm" gives 12.5
                // Millimeter, "-3" gives -3 Pixel and "40Percent" gives 40 Percent. ".5", "5 mm"
                // and "1e3" fail the match.
                var m = Regex.Match(param, "(?i)^(?<value>[+-]?\\d+(?:\\.\\d+)?)(?<unit>|pixel|mm|millimeter|inch|%|percent)$");
                if (m.Success)
                {
                    double value;
                    if(double.TryParse(m.Groups["value"].Value, out value))
                    {
                        this.Value = value;
                        // The default branch covers both an empty unit and "pixel", so a bare
                        // number is read as pixels.
                        switch (m.Groups["unit"].Value.ToLower())
                        {
                            case "mm":
                            case "millimeter":
                                this.Unit = UnitType.Millimeter;
                                break;
                            case "inch":
                                this.Unit = UnitType.Inch;
                                break;
                            case "%":
                            case "percent":
                                this.Unit = UnitType.Percent;
                                break;
                            default:
                                this.Unit = UnitType.Pixel;
                                break;
                        }
                        failed = false;
                    }
                }
                // On failure Value and Unit keep their earlier contents, because they are only
                // written after both the match and the number parse succeed. The callers in the
                // other value classes catch this exception and count it.
                if (failed) throw new Exception("値のパラメーター解析に失敗しました。");
            }

            /// <summary>
            /// Only Value and Unit are exchanged, and Resolution and SidePixel stay with each
            /// instance. SizeValue.Parse uses this to turn a portrait paper size into landscape.
            /// </summary>
            public void Swap(LengthValue target)
            {
                double saveValue = this.Value;
                this.Value = target.Value;
                target.Value = saveValue;

                UnitType saveUnit = this.Unit;
                this.Unit = target.Unit;
                target.Unit = saveUnit;
            }

            /// <summary>
            /// These conversions act on the raw Value, not on a pixel conversion. For 2.5,
            /// ToCeilingInt gives 3, ToFloorInt gives 2 and ToRoundInt gives 2, because Math.Round
            /// rounds halves to the even neighbor.
            /// </summary>
            public float ToFloat()
            {
                return (float)this.Value;
            }
            public int ToCeilingInt()
            {
                return (int)Math.Ceiling(this.Value);
            }
            public int ToFloorInt()
            {
                return (int)Math.Floor(this.Value);
            }
            public int ToRoundInt()
            {
                return (int)Math.Round(this.Value);
            }
        }

        // 解像度の指定値を保持するクラス
        private class ResolutionValue
        {
            /// <summary>
            /// Dots per inch for each axis, kept in Value. The Unit stays None, because parsing
            /// resets it after LengthValue.Parse sets Pixel.
            /// </summary>
            public LengthValue Horizontal { get; private set; }
            public LengthValue Vertical { get; private set; }

            public ResolutionValue()
            {
                this.Horizontal = new LengthValue();
                this.Vertical = new LengthValue();
            }

            /// <summary>
            /// Only the numbers are set; both units keep None from the default LengthValue.
            /// </summary>
            public ResolutionValue(double horizontal, double vertical)
                : this()
            {
                this.Horizontal.Value = horizontal;
                this.Vertical.Value = vertical;
            }

            // 他のインスタンスに代入するコピー用コントラクタ
            public ResolutionValue(ResolutionValue resolution)
                : this()
            {
                this.Set(resolution);
            }
            /// <summary>
            /// Copies the bitmap's HorizontalResolution and VerticalResolution, which are in dots
            /// per inch.
            /// </summary>
            public ResolutionValue(Bitmap resolution)
                : this()
            {
                this.Set(resolution);
            }

            // プログラム引数から渡されるデフォルト型
            public ResolutionValue(string param)
                : this()
            {
                this.Parse(param);
            }

            // コピー用メソッド
            public void Set(ResolutionValue resolution)
            {
                // Only Value is copied; units and conversion parameters of this instance are not
                // touched.
                this.Horizontal.Value = resolution.Horizontal.Value;
                this.Vertical.Value = resolution.Vertical.Value;
            }
            public void Set(Bitmap resolution)
            {
                this.Horizontal.Value = resolution.HorizontalResolution;
                this.Vertical.Value = resolution.VerticalResolution;
            }

            public void Parse(string param)
            {
                bool failed = true;
                // Expects two fields around one comma. Each field is empty, "*", or an unsigned
                // decimal with an optional "dpi" or "dotsperinch" suffix. There is no (?i), so the
                // suffix match is case-sensitive. "300dpi,*" gives 300 and 0, and "300,600" gives
                // 300 and 600.
                var m = Regex.Match(param, "^(?<horizontalValue>|\\*|\\d+(?:\\.\\d+)?)(?<horizontalUnit>|dpi|dotsperinch),(?<verticalValue>|\\*|\\d+(?:\\.\\d+)?)(?<verticalUnit>|dpi|dotsperinch)$");
                if (m.Success)
                {
                    int unsuccessfulCount = 0;
                    // An empty or "*" field is stored as 0 rather than left at the -1 default.
                    if (m.Groups["horizontalValue"].Value.Length == 0 || m.Groups["horizontalValue"].Value == "*")
                    {
                        this.Horizontal.Value = 0.0d;
                    }
                    else
                    {
                        try
                        {
                            // Only the number is passed, without the dpi suffix, because
                            // LengthValue.Parse does not know that unit. The Pixel unit it sets is
                            // then cleared to None.
                            this.Horizontal.Parse(m.Groups["horizontalValue"].Value);
                            this.Horizontal.Unit = LengthValue.UnitType.None;
                        }
                        catch
                        {
                            ++unsuccessfulCount;
                        }
                    }
                    if(m.Groups["verticalValue"].Value.Length == 0 || m.Groups["verticalValue"].Value == "*")
                    {
                        this.Vertical.Value = 0.0d;
                    }
                    else
                    {
                        try
                        {
                            this.Vertical.Parse(m.Groups["verticalValue"].Value);
                            this.Vertical.Unit = LengthValue.UnitType.None;
                        }
                        catch
                        {
                            ++unsuccessfulCount;
                        }
                    }
                    if (unsuccessfulCount == 0) failed = false;
                }
                else
                {
                    double value;
                    // When there is no comma, the whole text must parse as one number. "300" gives
                    // Horizontal 300 and Vertical 0, while "300dpi" matches neither path and
                    // throws.
                    if (double.TryParse(param, out value))
                    {
                        this.Horizontal.Value = value;
                        this.Vertical.Value = 0.0d;
                        failed = false;
                    }
                }
                // The fallback path writes both axes only after success, so a failed parse leaves
                // this instance as it was.
                if (failed) throw new Exception("解像度のパラメーター解析に失敗しました。");
            }
        }

        // サイズの指定値を保持するクラス
        private class SizeValue
        {
            /// <summary>
            /// Paper sizes in millimeters, held as width by height in portrait orientation, for
            /// example A4 as 210 × 297. Parse copies from this table, so the shared entries are
            /// never changed by it.
            /// </summary>
            private static readonly Dictionary<string, SizeValue> paperSize = new Dictionary<string, SizeValue>()
            {
                // 縦
                { "A3", new SizeValue(297d, LengthValue.UnitType.Millimeter, 420d, LengthValue.UnitType.Millimeter) },
                { "A4", new SizeValue(210d, LengthValue.UnitType.Millimeter, 297d, LengthValue.UnitType.Millimeter) },
                { "A5", new SizeValue(148d, LengthValue.UnitType.Millimeter, 210d, LengthValue.UnitType.Millimeter) },
                { "B4", new SizeValue(257d, LengthValue.UnitType.Millimeter, 364d, LengthValue.UnitType.Millimeter) },
                { "B5", new SizeValue(182d, LengthValue.UnitType.Millimeter, 257d, LengthValue.UnitType.Millimeter) },
            };

            /// <summary>
            /// Width and Height keep their own units, so one axis can be in millimeters and the
            /// other in percent until both are converted.
            /// </summary>
            public LengthValue Width { get; private set; }
            public LengthValue Height { get; private set; }

            public SizeValue()
            {
                this.Width = new LengthValue();
                this.Height = new LengthValue();
            }

            public SizeValue(double widthValue, LengthValue.UnitType widthUnit, double heightValue, LengthValue.UnitType heightUnit)
                : this()
            {
                this.Width.Value = widthValue;
                this.Width.Unit = widthUnit;
                this.Height.Value = heightValue;
                this.Height.Unit = heightUnit;
            }

            // 他のインスタンスに代入するコピー用コントラクタ
            public SizeValue(SizeValue size)
                : this()
            {
                this.Set(size);
            }
            /// <summary>
            /// Takes the bitmap's pixel dimensions with Pixel units, so ToPixel returns them
            /// unchanged.
            /// </summary>
            public SizeValue(Bitmap size)
                : this()
            {
                this.Set(size);
            }

            // プログラム引数から渡されるデフォルト型
            public SizeValue(string param)
                : this()
            {
                this.Parse(param);
            }

            // コピー用メソッド
            public void Set(SizeValue size)
            {
                this.Width.Value = size.Width.Value;
                this.Width.Unit = size.Width.Unit;
                this.Height.Value = size.Height.Value;
                this.Height.Unit = size.Height.Unit;
            }
            public void Set(Bitmap size)
            {
                // Bitmap Width and Height are integers and are stored as whole pixel counts.
                this.Width.Value = size.Width;
                this.Width.Unit = LengthValue.UnitType.Pixel;
                this.Height.Value = size.Height;
                this.Height.Unit = LengthValue.UnitType.Pixel;
            }

            // 画像のサイズを求める際に、「画素」に変換する必要あるので、変換用パラメータをセットする
            public void SetParameterForPixel(double horizontalResolution, double horizontalSidePixel, double verticalResolution, double verticalSidePixel)
            {
                this.Width.Resolution = horizontalResolution;
                this.Width.SidePixel = horizontalSidePixel;
                this.Height.Resolution = verticalResolution;
                this.Height.SidePixel = verticalSidePixel;
            }
            /// <summary>
            /// The reference SizeValue's Value is used as it is, whatever its Unit, so it should
            /// already hold pixel counts, as one built from a Bitmap does.
            /// </summary>
            public void SetParameterForPixel(ResolutionValue resolution, SizeValue sidePixel)
            {
                this.Width.Resolution = resolution.Horizontal.Value;
                this.Width.SidePixel = sidePixel.Width.Value;
                this.Height.Resolution = resolution.Vertical.Value;
                this.Height.SidePixel = sidePixel.Height.Value;
            }
            public void SetParameterForPixel(ResolutionValue resolution, Bitmap sidePixel)
            {
                this.Width.Resolution = resolution.Horizontal.Value;
                this.Width.SidePixel = sidePixel.Width;
                this.Height.Resolution = resolution.Vertical.Value;
                this.Height.SidePixel = sidePixel.Height;
            }

            public void Parse(string param)
            {
                bool failed = true;
                // Same shape as the resolution pattern but case-insensitive, with the units pixel,
                // mm, inch, % and percent. "millimeter" is not listed here although LengthValue
                // accepts it. "50%,*" gives Width 50 Percent and Height 0 Pixel, and "1024,768"
                // gives two pixel values.
                var m = Regex.Match(param, "(?i)^(?<widthValue>|\\*|\\d+(?:\\.\\d+)?)(?<widthUnit>|pixel|mm|inch|%|percent),(?<heightValue>|\\*|\\d+(?:\\.\\d+)?)(?<heightUnit>|pixel|mm|inch|%|percent)$");
                if (m.Success)
                {
                    int unsuccessfulCount = 0;
                    if (m.Groups["widthValue"].Value.Length == 0 || m.Groups["widthValue"].Value == "*")
                    {
                        // An empty or "*" side becomes 0 pixels, so it is told apart from the -1
                        // default.
                        this.Width.Value = 0.0d;
                        this.Width.Unit = LengthValue.UnitType.Pixel;
                    }
                    else
                    {
                        try
                        {
                            // The number and its unit are joined again so that LengthValue.Parse
                            // picks the unit, and an empty unit becomes Pixel.
                            this.Width.Parse(m.Groups["widthValue"].Value + m.Groups["widthUnit"].Value);
                        }
                        catch
                        {
                            ++unsuccessfulCount;
                        }
                    }
                    if (m.Groups["heightValue"].Value.Length == 0 || m.Groups["heightValue"].Value == "*")
                    {
                        this.Height.Value = 0.0d;
                        this.Height.Unit = LengthValue.UnitType.Pixel;
                    }
                    else
                    {
                        try
                        {
                            this.Height.Parse(m.Groups["heightValue"].Value + m.Groups["heightUnit"].Value);
                        }
                        catch
                        {
                            ++unsuccessfulCount;
                        }
                    }
                    if (unsuccessfulCount == 0) failed = false;
                }
                else
                {
                    // Without a comma-separated pair, a paper name with an optional orientation is
                    // tried. "a4" and "A4,portrait" give 210 × 297 mm, and "A4,landscape" or
                    // "A4,横" gives 297 × 210 mm. The regex lists the same names as the table keys,
                    // and ToUpper normalizes them, so a match always finds its entry.
                    m = Regex.Match(param, "(?i)^(?<type>A3|A4|A5|B4|B5)(?:,(?<direction>縦|portrait|横|landscape))?$");
                    if (m.Success)
                    {
                        this.Width.Unit = LengthValue.UnitType.Millimeter;
                        this.Height.Unit = LengthValue.UnitType.Millimeter;
                        string type = m.Groups["type"].Value.ToUpper();
                        string direction = m.Groups["direction"].Value.ToLower();
                        if (paperSize.ContainsKey(type))
                        {
                            this.Width.Value = paperSize[type].Width.Value;
                            this.Width.Unit = paperSize[type].Width.Unit;
                            this.Height.Value = paperSize[type].Height.Value;
                            this.Height.Unit = paperSize[type].Height.Unit;
                        }
                        // Portrait, or no orientation, keeps the table's width and height as they
                        // are.
                        if (direction == "縦" || direction == "portrait")
                        {
                        }
                        else if (direction == "横" || direction == "landscape")
                        {
                            // Landscape exchanges value and unit between the two sides, turning
                            // 210 × 297 into 297 × 210.
                            this.Width.Swap(this.Height);
                        }
                        failed = false;
                    }
                }
                if (failed) throw new Exception("サイズのパラメーター解析に失敗しました。");
            }
        }

        // 位置の指定値を保持するクラス
        private class PositionValue
        {
            /// <summary>
            /// None is the state before parsing and converts to 0 in ToPixelHorizontal and
            /// ToPixelVertical. Center ignores the offset value, while Left/Top and Right/Bottom
            /// measure an offset from their edge.
            /// </summary>
            public enum HorizontalPositionType
            {
                None,
                Left,       // 左
                Center,     // 中央
                Right       // 右
            }
            public enum VerticalPositionType
            {
                None,
                Top,        // 上
                Center,     // 中央
                Bottom      // 下
            }

            /// <summary>
            /// Which edge the horizontal offset is measured from; Horizontal holds the offset, and
            /// its SidePixel is the width of the area being pasted into.
            /// </summary>
            public HorizontalPositionType HorizontalPosition { get; set; }
            public LengthValue Horizontal { get; private set; }

            // 貼る画像の大きさ(画素単位)
            public double HorizontalTargetPixel { get; set; }

            /// <summary>
            /// Vertical counterpart; Vertical's SidePixel is the height of the area, and
            /// VerticalTargetPixel is the height of the pasted image.
            /// </summary>
            public VerticalPositionType VerticalPosition { get; set; }
            public LengthValue Vertical { get; private set; }

            // 貼る画像の大きさ(画素単位)
            public double VerticalTargetPixel { get; set; }

            public PositionValue()
            {
                this.HorizontalPosition = HorizontalPositionType.None;
                this.Horizontal = new LengthValue();
                this.HorizontalTargetPixel = 0.0d;

                this.VerticalPosition = VerticalPositionType.None;
                this.Vertical = new LengthValue();
                this.VerticalTargetPixel = 0.0d;
            }

            public PositionValue(HorizontalPositionType horizontalPosition, double horizontalValue, LengthValue.UnitType horizontalUnit, VerticalPositionType verticalPosition, double verticalValue, LengthValue.UnitType verticalUnit)
                : this()
            {
                this.HorizontalPosition = horizontalPosition;
                this.Horizontal.Value = horizontalValue;
                this.Horizontal.Unit = horizontalUnit;
                this.VerticalPosition = verticalPosition;
                this.Vertical.Value = verticalValue;
                this.Vertical.Unit = verticalUnit;
            }

            // 他のインスタンスに代入するコピー用コントラクタ
            public PositionValue(PositionValue position)
                : this()
            {
                this.Set(position);
            }

            // プログラム引数から渡されるデフォルト型
            public PositionValue(string param)
                : this()
            {
                this.Parse(param);
            }

            // コピー用メソッド
            public void Set(PositionValue position)
            {
                this.HorizontalPosition = position.HorizontalPosition;
                this.Horizontal.Value = position.Horizontal.Value;
                this.Horizontal.Unit = position.Horizontal.Unit;
                this.VerticalPosition = position.VerticalPosition;
                this.Vertical.Value = position.Vertical.Value;
                this.Vertical.Unit = position.Vertical.Unit;
            }

            // 画像のサイズを求める際に、「画素」に変換する必要あるので、変換用パラメータをセットする
            public void SetParameterForPixel(double horizontalResolution, double horizontalSidePixel, double horizontalTargetPixel, double verticalResolution, double verticalSidePixel, double verticalTargetPixel)
            {
                this.Horizontal.Resolution = horizontalResolution;
                this.Horizontal.SidePixel = horizontalSidePixel;
                this.HorizontalTargetPixel = horizontalTargetPixel;

                this.Vertical.Resolution = verticalResolution;
                this.Vertical.SidePixel = verticalSidePixel;
                this.VerticalTargetPixel = verticalTargetPixel;
            }
            /// <summary>
            /// Overloads without a target size set it to 0, so Center then gives half the side. For
            /// a 1000-pixel side that is 500, and Right gives the side minus the offset.
            /// </summary>
            public void SetParameterForPixel(ResolutionValue resolution, SizeValue sidePixel)
            {
                this.Horizontal.Resolution = resolution.Horizontal.Value;
                this.Horizontal.SidePixel = sidePixel.Width.Value;
                this.HorizontalTargetPixel = 0.0d;

                this.Vertical.Resolution = resolution.Vertical.Value;
                this.Vertical.SidePixel = sidePixel.Height.Value;
                this.VerticalTargetPixel = 0.0d;
            }
            public void SetParameterForPixel(ResolutionValue resolution, Bitmap sidePixel)
            {
                this.Horizontal.Resolution = resolution.Horizontal.Value;
                this.Horizontal.SidePixel = sidePixel.Width;
                this.HorizontalTargetPixel = 0.0d;

                this.Vertical.Resolution = resolution.Vertical.Value;
                this.Vertical.SidePixel = sidePixel.Height;
                this.VerticalTargetPixel = 0.0d;
            }
            /// <summary>
            /// The SizeValue arguments are read by Value only, so they should already be in pixels.
            /// </summary>
            public void SetParameterForPixel(ResolutionValue resolution, SizeValue sidePixel, SizeValue targetPixel)
            {
                this.Horizontal.Resolution = resolution.Horizontal.Value;
                this.Horizontal.SidePixel = sidePixel.Width.Value;
                this.HorizontalTargetPixel = targetPixel.Width.Value;

                this.Vertical.Resolution = resolution.Vertical.Value;
                this.Vertical.SidePixel = sidePixel.Height.Value;
                this.VerticalTargetPixel = targetPixel.Height.Value;
            }
            public void SetParameterForPixel(ResolutionValue resolution, Bitmap sidePixel, SizeValue targetPixel)
            {
                this.Horizontal.Resolution = resolution.Horizontal.Value;
                this.Horizontal.SidePixel = sidePixel.Width;
                this.HorizontalTargetPixel = targetPixel.Width.Value;

                this.Vertical.Resolution = resolution.Vertical.Value;
                this.Vertical.SidePixel = sidePixel.Height;
                this.VerticalTargetPixel = targetPixel.Height.Value;
            }
            public void SetParameterForPixel(ResolutionValue resolution, SizeValue sidePixel, Bitmap targetPixel)
            {
                this.Horizontal.Resolution = resolution.Horizontal.Value;
                this.Horizontal.SidePixel = sidePixel.Width.Value;
                this.HorizontalTargetPixel = targetPixel.Width;

                this.Vertical.Resolution = resolution.Vertical.Value;
                this.Vertical.SidePixel = sidePixel.Height.Value;
                this.VerticalTargetPixel = targetPixel.Height;
            }
            public void SetParameterForPixel(ResolutionValue resolution, Bitmap sidePixel, Bitmap targetPixel)
            {
                this.Horizontal.Resolution = resolution.Horizontal.Value;
                this.Horizontal.SidePixel = sidePixel.Width;
                this.HorizontalTargetPixel = targetPixel.Width;

                this.Vertical.Resolution = resolution.Vertical.Value;
                this.Vertical.SidePixel = sidePixel.Height;
                this.VerticalTargetPixel = targetPixel.Height;
            }

            // プログラム引数から渡された値を、「画素」に換算します
            public double ToPixelHorizontal()
            {
                // Returns the left edge in pixels. Left gives the converted offset. Center gives
                // (side - target) / 2, so side 1000 and target 400 give 300. Right gives side -
                // target - offset, so a 20-pixel offset gives 1000 - 400 - 20 = 580. A percent
                // offset is taken of the side, not of the target.
                double result = 0.0d;
                switch (this.HorizontalPosition)
                {
                    case HorizontalPositionType.Left:
                        result = this.Horizontal.ToPixel();
                        break;
                    case HorizontalPositionType.Center:
                        result = (this.Horizontal.SidePixel - this.HorizontalTargetPixel) / 2.0d;
                        break;
                    case HorizontalPositionType.Right:
                        result = this.Horizontal.SidePixel - this.HorizontalTargetPixel - this.Horizontal.ToPixel();
                        break;
                }
                return result;
            }
            /// <summary>
            /// Stores the three inputs on the instance before converting, so later parameterless
            /// calls use them.
            /// </summary>
            public double ToPixelHorizontal(double horizontalResolution, double horizontalSidePixel, double horizontalTargetPixel)
            {
                this.Horizontal.Resolution = horizontalResolution;
                this.Horizontal.SidePixel = horizontalSidePixel;
                this.HorizontalTargetPixel = horizontalTargetPixel;
                return ToPixelHorizontal();
            }

            /// <summary>
            /// Same rules as the horizontal case, with Top, Center and Bottom measured on the
            /// vertical side and target heights.
            /// </summary>
            public double ToPixelVertical()
            {
                double result = 0.0d;
                switch (this.VerticalPosition)
                {
                    case VerticalPositionType.Top:
                        result = this.Vertical.ToPixel();
                        break;
                    case VerticalPositionType.Center:
                        result = (this.Vertical.SidePixel - this.VerticalTargetPixel) / 2.0d;
                        break;
                    case VerticalPositionType.Bottom:
                        result = this.Vertical.SidePixel - this.VerticalTargetPixel - this.Vertical.ToPixel();
                        break;
                }
                return result;
            }
            /// <summary>
            /// Stores the inputs on the instance, like the horizontal overload.
            /// </summary>
            public double ToPixelVertical(double verticalResolution,double verticalSidePixel, double verticalTargetPixel)
            {
                this.Vertical.Resolution = verticalResolution;
                this.Vertical.SidePixel = verticalSidePixel;
                this.VerticalTargetPixel = verticalTargetPixel;
                return ToPixelVertical();
            }

            // プログラム引数から渡されるデフォルト型を解析
            public void Parse(string param)
            {
                bool failed = true;
                // Expects four comma-separated fields, two per axis. Each axis is either a
                // position word followed by a signed number with an optional unit, or any
                // comma-free text followed by "center" or 中央. "left,10mm,,center" gives Left 10 mm
                // and vertical Center. ",center,bottom,5%" gives horizontal Center and Bottom 5
                // percent.
                var m = Regex.Match(param, "(?i)^(?:(?<horizontalPosition>左|left|右|right),(?<horizontalValue>[+-]?\\d+(?:\\.\\d+)?)(?<horizontalUnit>|pixel|mm|inch|%|percent)|(?:[^,]*),(?<horizontalCenter>中央|center)),(?:(?<verticalPosition>上|top|下|bottom),(?<verticalValue>[+-]?\\d+(?:\\.\\d+)?)(?<verticalUnit>|pixel|mm|inch|%|percent)|(?:[^,]*),(?<verticalCenter>中央|center))$");
                if (m.Success)
                {
                    string position;
                    int unsuccessfulCount = 0;
                    // Both groups must be non-empty to treat the axis as an edge offset; otherwise
                    // the center alternative is checked.
                    if (0 < m.Groups["horizontalPosition"].Value.Length && 0 < m.Groups["horizontalValue"].Value.Length)
                    {
                        try
                        {
                            this.Horizontal.Parse(m.Groups["horizontalValue"].Value + m.Groups["horizontalUnit"].Value);
                            // Any position word other than right or 右 means Left. ToLower has no
                            // effect on the Japanese words.
                            position = m.Groups["horizontalPosition"].Value.ToLower();
                            if(position == "右" || position == "right")
                            {
                                this.HorizontalPosition = HorizontalPositionType.Right;
                            }
                            else
                            {
                                this.HorizontalPosition = HorizontalPositionType.Left;
                            }
                        }
                        catch
                        {
                            ++unsuccessfulCount;
                        }
                    }
                    else if(0 < m.Groups["horizontalCenter"].Value.Length)
                    {
                        this.HorizontalPosition = HorizontalPositionType.Center;
                    }
                    else
                    {
                        // An axis matching neither alternative counts as a failure, as does an
                        // offset that LengthValue.Parse rejects.
                        ++unsuccessfulCount;
                    }
                    if (0 < m.Groups["verticalPosition"].Value.Length && 0 < m.Groups["verticalValue"].Value.Length)
                    {
                        try
                        {
                            this.Vertical.Parse(m.Groups["verticalValue"].Value + m.Groups["verticalUnit"].Value);
                            // Any position word other than bottom or 下 means Top.
                            position = m.Groups["verticalPosition"].Value.ToLower();
                            if (position == "下" || position == "bottom")
                            {
                                this.VerticalPosition = VerticalPositionType.Bottom;
                            }
                            else
                            {
                                this.VerticalPosition = VerticalPositionType.Top;
                            }
                        }
                        catch
                        {
                            ++unsuccessfulCount;
                        }
                    }
                    else if(0 < m.Groups["verticalCenter"].Value.Length)
                    {
                        this.VerticalPosition = VerticalPositionType.Center;
                    }
                    else
                    {
                        ++unsuccessfulCount;
                    }
                    if (unsuccessfulCount == 0) failed = false;
                }
                // One axis may already be updated when the other fails, because each axis is
                // written as soon as it parses.
                if (failed) throw new Exception("位置のパラメーター解析に失敗しました。");
            }
        }

        // 四方の指定値を保持するクラス
        private partial class FourDirectionsValue
        {
            /// <summary>
            /// One length per side. Each side converts to pixels on its own after its Resolution
            /// and SidePixel are set.
            /// </summary>
            public LengthValue Top { get; private set; }
            public LengthValue Right { get; private set; }
            public LengthValue Bottom { get; private set; }
            public LengthValue Left { get; private set; }

            public FourDirectionsValue()
            {
                this.Top = new LengthValue();
                this.Right = new LengthValue();
                this.Bottom = new LengthValue();
                this.Left = new LengthValue();
            }

            public FourDirectionsValue(double _1Value, LengthValue.UnitType _1Unit)
                : this()
            {
                this.Set(_1Value,_1Unit);
            }
            public FourDirectionsValue(double _1Value, LengthValue.UnitType _1Unit, double _2Value, LengthValue.UnitType _2Unit)
                : this()
            {
                this.Set(_1Value, _1Unit, _2Value, _2Unit);
            }
            public FourDirectionsValue(double _1Value, LengthValue.UnitType _1Unit, double _2Value, LengthValue.UnitType _2Unit, double _3Value, LengthValue.UnitType _3Unit)
                : this()
            {
                this.Set(_1Value, _1Unit, _2Value, _2Unit, _3Value, _3Unit);
            }
            public FourDirectionsValue(double _1Value, LengthValue.UnitType _1Unit, double _2Value, LengthValue.UnitType _2Unit, double _3Value, LengthValue.UnitType _3Unit, double _4Value, LengthValue.UnitType _4Unit)
                : this()
            {
                this.Set(_1Value, _1Unit, _2Value, _2Unit, _3Value, _3Unit, _4Value, _4Unit);
            }

            public FourDirectionsValue(LengthValue _1)
            {
                this.Set(_1);
            }
            public FourDirectionsValue(LengthValue _1,LengthValue _2)
            {
                this.Set(_1,_2);
            }
            public FourDirectionsValue(LengthValue _1, LengthValue _2, LengthValue _3)
            {
                this.Set(_1,_2,_3);
            }
            public FourDirectionsValue(LengthValue _1, LengthValue _2, LengthValue _3, LengthValue _4)
            {
                this.Set(_1,_2,_3,_4);
            }

            // 他のインスタンスに代入するコピー用コントラクタ
            public FourDirectionsValue(FourDirectionsValue fourDirections)
                : this()
            {
                this.Set(fourDirections);
            }
            /// <summary>
            /// leastCount defaults to 0 and is passed on unchanged to Parse.
            /// </summary>
            public FourDirectionsValue(string param, int leastCount = 0)
                : this()
            {
                this.Parse(param, leastCount);
            }

            // コピー用メソッド
            public void Set(FourDirectionsValue fourDirections)
            {
                // Copies value and unit for each side; the conversion parameters of this instance
                // are kept.
                this.Top.Value = fourDirections.Top.Value;
                this.Top.Unit = fourDirections.Top.Unit;
                this.Right.Value = fourDirections.Right.Value;
                this.Right.Unit = fourDirections.Right.Unit;
                this.Bottom.Value = fourDirections.Bottom.Value;
                this.Bottom.Unit = fourDirections.Bottom.Unit;
                this.Left.Value = fourDirections.Left.Value;
                this.Left.Unit = fourDirections.Left.Unit;
            }
        }

        /// <summary>
        /// Formats message with param through String.Format. If a result file is named, it writes
        /// the exit code line and then any non-empty message line, each ending in CRLF, in
        /// Shift_JIS. For example, Result(1, "Error {0}", "x") writes "1\r\nError x\r\n". It then
        /// prints the message and sets Environment.ExitCode. The process does not end here, so
        /// callers must return on their own.
        /// </summary>
        static void Result(int exitCode,string message,params object[] param)
        {
            message = String.Format(message, param);
            if (0 < mResultFileName.Length)
            {
                // A bare file name gives an empty folder name, and creation is skipped; otherwise
                // a missing folder is created before the write.
                string resultFolderName = Path.GetDirectoryName(mResultFileName);
                if (0 < resultFolderName.Length && !Directory.Exists(resultFolderName))
                {
                    Directory.CreateDirectory(resultFolderName);
                }
                string resultMessage = exitCode.ToString() + "\r\n";
                if (0 < message.Length) resultMessage += message + "\r\n";
                // Write errors are swallowed so that the console message and the exit code are
                // still produced.
                try
                {
                    File.WriteAllText(mResultFileName, resultMessage, Encoding.GetEncoding("shift_jis"));
                }
                catch { }
            }
            if (0 < message.Length) Console.WriteLine(message);
            // Only the exit code is recorded; it takes effect when the process ends.
            Environment.ExitCode = exitCode;
        }

        /// <summary>
        /// True for the indexed, palette-based formats: the Indexed flag value and the 1, 4 and 8
        /// bpp indexed formats. Every other format gives false.
        /// </summary>
        static bool IsPixelFormatIndexed(PixelFormat pixelFormat)
        {
            switch(pixelFormat)
            {
                case PixelFormat.Indexed:
                case PixelFormat.Format1bppIndexed:
                case PixelFormat.Format4bppIndexed:
                case PixelFormat.Format8bppIndexed:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True for the formats with an alpha channel, including premultiplied ones and the 1-bit
        /// alpha of Format16bppArgb1555. Every other format gives false.
        /// </summary>
        static bool IsPixelFormatAlpha(PixelFormat pixelFormat)
        {
            switch (pixelFormat)
            {
                case PixelFormat.Format16bppArgb1555:
                case PixelFormat.Format32bppPArgb:
                case PixelFormat.Format64bppPArgb:
                case PixelFormat.Format32bppArgb:
                case PixelFormat.Format64bppArgb:
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Matches an installed GDI+ encoder by comparing its FormatID with the format's Guid, so
        /// an image's RawFormat can be passed in. It returns null when no encoder has that id.
        /// </summary>
        static ImageCodecInfo GetImageCodecInfo(ImageFormat imageFormat)
        {
            foreach (var imageCodecInfo in ImageCodecInfo.GetImageEncoders())
            {
                if (imageCodecInfo.FormatID == imageFormat.Guid) return imageCodecInfo;
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive MimeType comparison such as "image/jpeg"; it returns null when
        /// nothing matches.
        /// </summary>
        static ImageCodecInfo GetImageCodecInfo(string mimeType)
        {
            foreach (var imageCodecInfo in ImageCodecInfo.GetImageEncoders())
            {
                if (imageCodecInfo.MimeType == mimeType) return imageCodecInfo;
            }
            return null;
        }

        /// <summary>
        /// Turns a RawFormat into one of the static ImageFormat instances, using the encoder's
        /// FormatDescription. It returns null when no encoder exists for the format or when the
        /// description is not bmp, gif, jpeg, png or tiff.
        /// </summary>
        static ImageFormat GetImageFormatFromRawFormat(ImageFormat imageFormatRaw)
        {
            ImageCodecInfo imageCodecInfo = GetImageCodecInfo(imageFormatRaw);
            if (imageCodecInfo == null) return null;
            switch (imageCodecInfo.FormatDescription.ToLower())
            {
                case "bmp":
                    return ImageFormat.Bmp;
                case "gif":
                    return ImageFormat.Gif;
                case "jpeg":
                    return ImageFormat.Jpeg;
                case "png":
                    return ImageFormat.Png;
                case "tiff":
                    return ImageFormat.Tiff;
            }
            return null;
        }

        /// <summary>
        /// Reads the TIFF compression tag and returns the matching EncoderValue. ColorTypeCMYK,
        /// which is not a compression value, is returned for a null bitmap, a missing tag, a value
        /// that is not 2 bytes long, code 2 and any code not listed, so callers can test for it to
        /// mean no match.
        /// </summary>
        static EncoderValue GetCompressionEncoderValueFromTiffBitmap(Bitmap bmpTiff)
        {
            if( bmpTiff == null) return EncoderValue.ColorTypeCMYK;
            EncoderValue result = EncoderValue.ColorTypeCMYK;
            // GetPropertyItem throws when the tag is absent, so it is asked only for a listed tag;
            // an image without a compression tag gets null and keeps the CMYK marker.
            var propertyItem = (Array.IndexOf(bmpTiff.PropertyIdList, PROPERTY_ID_TIFF_COMPRESSION) < 0) ? null : bmpTiff.GetPropertyItem(PROPERTY_ID_TIFF_COMPRESSION);
            // The tag must hold exactly one 16-bit value; any other length keeps the default
            // result.
            if (propertyItem != null && propertyItem.Value.Length == 2)
            {
                // Codes 1, 3, 4, 5 and 32773 map to CompressionNone, CCITT3, CCITT4, LZW and Rle.
                // Code 2 breaks out early with the default, just like an unlisted code.
                switch (BitConverter.ToUInt16(propertyItem.Value, 0))
                {
                    case 2:
                        break;
                    case 1:
                        result = EncoderValue.CompressionNone;
                        break;
                    case 3:
                        result = EncoderValue.CompressionCCITT3;
                        break;
                    case 4:
                        result = EncoderValue.CompressionCCITT4;
                        break;
                    case 5:
                        result = EncoderValue.CompressionLZW;
                        break;
                    case 32773:
                        result = EncoderValue.CompressionRle;
                        break;
                }
            }
            return result;
        }
    }
}
