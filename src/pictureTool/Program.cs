/*
 * Command-line image processor. Main first turns the recognised switches into typed settings,
 * stopping at the first bad value. It then decodes each input file frame by frame and runs only
 * the enabled steps, in the fixed order the help text lists. Each result page is written as a
 * single file, as numbered files, or appended to one multi-page TIFF. Every failure passes a
 * numbered code to Result and returns at once, and the outer finally then deletes any partial
 * numbered or multi-page output. Two local functions at the end build the lookup tables that
 * ordered-dither colour reduction reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Library;
using Library.Data.NaturalSortOrder;

namespace pictureTool
{
	partial class Program
	{
		/// <summary>
		/// Every exit path passes a code from the -ec list to Result and then returns. Any
		/// exception thrown inside the outer try is caught at the bottom and reported as code 99,
		/// so the method itself never throws to its caller.
		/// </summary>
		static void Main(string[] args)
		{
			// debug and debugLog are declared outside the try so the final catch can still write
			// to the log. debugLog stays null unless the debug switch is present, and every use of
			// it is guarded by debug.
			var debug = false;
			Library.IO.Log debugLog = null;

			// Both separator strings stay empty unless debug output is on. They only mark the
			// boundaries between input files and frames in the log.
			var separatorParent = "";
			var separator = "";

			try
			{
				// Starts at 0, the success code in the -ec list.
				Environment.ExitCode = 0;

				// Assembly version, printed in the banner of both the usage screen and the
				// exit-code screen.
				var version = Assembly.GetExecutingAssembly().GetName().Version;

				// Maps each switch to the number of values ParseArgs should take after it: 0 for
				// flags, 1 for switches with one value, and int.MaxValue for the debug switch. The
				// parsing code below also handles a switch whose value list came back empty by
				// adding one empty string, so indexing the first value never fails and the empty
				// text is rejected by the matching parser.
				var switchs = new Dictionary<string, int>()
				{
					{ SWITCH_INPUT_IMAGE_FILENAME, 1 },
					{ SWITCH_OUTPUT_IMAGE_FILENAME, 1 },
					{ SWITCH_RESOLUTION, 1 },
					{ SWITCH_SET_RESOLUTION_TIMING, 1 },
					{ SWITCH_BACKGROUND_COLOR, 1 },
					{ SWITCH_BACKGROUND_COLOR_PADDING, 1 },
					{ SWITCH_BACKGROUND_COLOR_MARGIN, 1 },
					{ SWITCH_EXIF_ORIENTATION, 0 },
					{ SWITCH_TRIMMING, 1 },
					{ SWITCH_TRIMMING_MARGIN, 1 },
					{ SWITCH_SIZE, 1 },
					{ SWITCH_FIX_ASPECT, 0 },
					{ SWITCH_AUTO_WIDTH_HEIGHT, 0 },
					{ SWITCH_ROTATE_FLIP, 1 },
					{ SWITCH_PADDING, 1 },
					{ SWITCH_MARGIN, 1 },
					{ SWITCH_BACKGROUND_SIZE, 1 },
					{ SWITCH_BACKGROUND_IMAGE_FILENAME, 1 },
					{ SWITCH_PASTE_POSITION, 1 },
					{ SWITCH_GAMMA_CORRECTION, 1 },
					{ SWITCH_GRAY_SCALE, 0 },
					{ SWITCH_COLOR_REDUCTION_ALGORITHM, 1 },
					{ SWITCH_BINARIZATION_ALGORITHM, 1 },
					{ SWITCH_BINARIZATION_THRESHOLD, 1 },
					{ SWITCH_COLOR_DEPTH, 1 },
					{ SWITCH_QUALITY, 1 },
					{ SWITCH_COMPRESSION, 1 },
					{ SWITCH_SPLIT_PAGE, 0 },
					{ SWITCH_OUTPUT_SINGLE_FRAME, 0 },
					{ SWITCH_OVERWRITE, 0 },
					{ SWITCH_MAKE_OUTPUT_FOLDER, 0 },
					{ SWITCH_RESULT_FILENAME, 1 },
					{ SWITCH_MAKE_RESULT_FOLDER, 0 },
					{ SWITCH_HELP, 0 },
					{ SWITCH_HELP_A, 0 },
					{ SWITCH_EXIT_CODE, 0 },
					{ SWITCH_DEBUG, int.MaxValue },
					{ SWITCH_WIDTH, 1 },
					{ SWITCH_HEIGHT, 1 },
				};

				// Anything ParseArgs returns in leftArgs is reported as an unknown switch with
				// code 1. Each entry is shown with a leading dash and the entries are joined by
				// spaces.
				var leftArgs = new List<string>();
				var sw = Library.Standard.ParseArgs(args, switchs, leftArgs, false);

				if (0 < leftArgs.Count)
				{
					Result(1, "対象外のスイッチが指定されています。 {0}", string.Join(" ", leftArgs.Select((a) => { return ("-" + a); })));
					return;
				}

				// Debug mode is decided before the help check and before any parameter parsing, so
				// every parsed value below can be echoed to the log as soon as it is read.
				debug = sw.ContainsKey(SWITCH_DEBUG);
				if (debug)
				{
					debugLog = new Library.IO.Log(true);
					separatorParent = new string('=', 64);
					separator = new string('-', 64);
				}

				// The usage screen is shown when no switch was recognised at all or a help switch
				// is given, and the run then returns without touching any file. Its text documents
				// the value formats and the processing order that the frame loop follows.
				if ((sw.Keys.Count == 0) || sw.ContainsKey(SWITCH_HELP) || sw.ContainsKey(SWITCH_HELP_A))
				{
					Console.WriteLine("============================================================================");
					Console.WriteLine("ピクチャーツール                                                {0}", version.ToString());
					Console.WriteLine("============================================================================");
					Console.WriteLine();
					Console.WriteLine("以下の画像処理ができます。複数の画像処理をまとめて行う事もできます。");
					Console.WriteLine("  背景色設定 トリミング リサイズ 回転 反転 パディング設定 マージン設定 背景サイズ設定 背景画像設定 ガンマ補正 グレースケール 減色 2値化 色深度変更 解像度変更 ページ分割 画像フォーマット変更");
					Console.WriteLine();
					Console.WriteLine("----------------------------------------------------------------------------");
					Console.WriteLine("使い方");
					Console.WriteLine("----------------------------------------------------------------------------");
					Console.WriteLine();
					Console.WriteLine("pictureTool.exe -i 入力画像ファイル名 -o 出力画像ファイル名 [-r 解像度] [-rst 解像度設定タイミング] [-bc 背景色] [-bcp パディング背景色] [-bcm マージン背景色] [-eo] [-t トリミング範囲|-tm トリミング範囲マージン指定] [-s サイズ] [-fa] [-awh] [-rf 回転角度と反転方向] [-p パディング] [-m マージン] [-bs 背景サイズ|-bi 背景画像ファイル名] [-pp 貼り付け位置] [-gc ガンマ補正ガンマ値] [-gs] [-cra 減色アルゴリズム] [-ba 2値化アルゴリズム] [-bt 2値化閾値] [-cd 色深度] [-q 品質] [-c 圧縮形式] [-sp] [-os] [-y] [-omf] [-z 結果ファイル名] [-zmf] [-ec]");
					Console.WriteLine();
					Console.WriteLine("----------------------------------------------------------------------------");
					Console.WriteLine("スイッチ");
					Console.WriteLine("----------------------------------------------------------------------------");
					Console.WriteLine();
					Console.WriteLine("-i 入力画像ファイル名");
					Console.WriteLine("  指定できる画像ファイル形式は以下の何れかです。");
					Console.WriteLine("    jpeg, png, bmp, tiff, gif");
					Console.WriteLine("  入力画像ファイルを複数指定しつつ、出力画像ファイルをマルチページ対応フォーマットに対応した出力画像形式にすると、複数の入力画像ファイルを束ねて1つの出力画像ファイルとして出力します。");
					Console.WriteLine("  << 入力画像ファイル複数指定 >>");
					Console.WriteLine("  以下のように -i 入力画像ファイル名 の組み合わせで複数指定します。");
					Console.WriteLine("    -i 入力画像ファイル名1 -i 入力画像ファイル名2 -i 入力画像ファイル名3 ...");
					Console.WriteLine();
					Console.WriteLine("-o 出力画像ファイル名");
					Console.WriteLine("  指定できる画像ファイル形式は以下の何れかです。");
					Console.WriteLine("    jpeg, png, bmp, tiff, gif");
					Console.WriteLine();
					Console.WriteLine("-r 解像度");
					Console.WriteLine("  以下の2通りの何れかの方法で解像度を指定します。単位はDPIです。単位は記述せずに数値のみで指定します。");
					Console.WriteLine("    1. 1つの解像度");
					Console.WriteLine("      下記2.の「垂直解像度が空文字列、*、0の何れかの場合」と同等です。");
					Console.WriteLine("    2. カンマ区切りで「水平解像度,垂直解像度」の2つの解像度");
					Console.WriteLine("      垂直解像度が空文字列、*、0の何れかの場合、水平解像度を元に入力画像の解像度比率と等しい値に自動調整します。");
					Console.WriteLine("      水平解像度が空文字列、*、0の何れかの場合、垂直解像度を元に入力画像の解像度比率と等しい値に自動調整します。");
					Console.WriteLine("  -rを指定しない");
					Console.WriteLine("    → 入力画像の解像度を使用します。");
					Console.WriteLine("  入力画像の解像度の比率と異なる水平解像度と垂直解像度を指定した");
					Console.WriteLine("    → 出力画像のアスペクト比が崩れる事があります。");
					Console.WriteLine();
					Console.WriteLine("-rst 解像度設定タイミング");
					Console.WriteLine("  解像度を画像処理前に設定するか画像処理後に設定するかを指定します。");
					Console.WriteLine("  指定できる解像度を設定するタイミングは以下の何れかです。");
					Console.WriteLine("    before, after");
					Console.WriteLine("  -rを指定した時に有効となります。");
					Console.WriteLine("  -rstを指定しない時のデフォルト値: {0}", "before");
					Console.WriteLine();
					Console.WriteLine("-bc 背景色");
					Console.WriteLine("-bcp パディング背景色");
					Console.WriteLine("-bcm マージン背景色");
					Console.WriteLine("  背景色の色コードをRGB24ビット16進数で指定します。");
					Console.WriteLine("  指定可能な範囲は 000000 ～ FFFFFF です。");
					Console.WriteLine("  -bcは入力画像ファイルが透過画像、背景サイズ指定、背景画像指定、何れかの時に適用されます。");
					Console.WriteLine("  -bcpはパディングの余白に適用されます。");
					Console.WriteLine("  -bcmはマージンの余白に適用されます。");
					Console.WriteLine();
					Console.WriteLine("-eo");
					Console.WriteLine("  ExifのOrientationの値を元に画像の向きを調整します。");
					Console.WriteLine();
					Console.WriteLine("-t トリミング範囲");
					Console.WriteLine("  カンマ区切りで「左上X座標,左上Y座標,幅,高さ」の4つの値を指定します。");
					Console.WriteLine("  -tと-tmを同時に指定すると-tmが優先されます。");
					Console.WriteLine("  値と単位の指定の仕方は後述のパラメーターの指定「値」を参照してください。");
					Console.WriteLine();
					Console.WriteLine("-tm トリミング範囲マージン指定");
					Console.WriteLine("  上下左右のマージンを指定してトリミングします。指定した余白をカットする動きとなります。");
					Console.WriteLine("  -tと-tmを同時に指定すると-tmが優先されます。");
					Console.WriteLine("  値と単位の指定の仕方は後述のパラメーターの指定「上下左右」を参照してください。");
					Console.WriteLine();
					Console.WriteLine("-s サイズ");
					Console.WriteLine("  カンマ区切りで「幅,高さ」を指定します。");
					Console.WriteLine("  値と単位の指定の仕方は後述のパラメーターの指定「値」を参照してください。");
					Console.WriteLine("  高さが空文字列、*、0の何れかの場合、幅を元に入力画像サイズの比率と等しい値に自動調整します。");
					Console.WriteLine("  幅が空文字列、*、0の何れかの場合、高さを元に入力画像サイズの比率と等しい値に自動調整します。");
					Console.WriteLine("  入力画像サイズの比率と異なる幅と高さを指定した");
					Console.WriteLine("    → 出力画像のアスペクト比が崩れる事があります。");
					Console.WriteLine();
					Console.WriteLine("-fa");
					Console.WriteLine("  アスペクト比維持で指定された幅と高さに収まるように自動調整します。");
					Console.WriteLine("  幅と高さを両方指定した時に有効となります。");
					Console.WriteLine();
					Console.WriteLine("-awh");
					Console.WriteLine("  幅と高さの指定を長い辺と短い辺の指定とみなして、入力画像の長い辺と短い辺の関係となるように自動切り替えします。");
					Console.WriteLine("  幅と高さを両方指定した時に有効となります。");
					Console.WriteLine();
					Console.WriteLine("-rf 回転角度と反転方向");
					Console.WriteLine("  画像を回転反転します。");
					Console.WriteLine("  指定可能な回転角度は 90, 180, 270 (全て時計回りの角度)の3つです。");
					Console.WriteLine("  指定可能な反転方向は x (左右反転), y (上下反転)です。");
					Console.WriteLine("  90y, 270x のように回転角度と反転方向を同時に指定できます。");
					Console.WriteLine();
					Console.WriteLine("-p パディング");
					Console.WriteLine("  上下左右のパディングを指定します。画像を縮小して指定した余白を設定する動きとなります。");
					Console.WriteLine("  パディング処理の前後で画像サイズは変わりません。(-sでサイズを指定した時は、-sで指定したサイズとなります)");
					Console.WriteLine("  値と単位の指定の仕方は後述のパラメーターの指定「上下左右」を参照してください。");
					Console.WriteLine("  << 画像の縮小について >>");
					Console.WriteLine("  画像のアスペクト比を維持してパディング内の領域に収まるように縮小します。");
					Console.WriteLine("  縮小された画像はパディング内の領域の縦横中央に配置します。");
					Console.WriteLine("  このようなアルゴリズムの為、パディングの縦横どちらかが想定よりも大きな値となる事があります。");
					Console.WriteLine();
					Console.WriteLine("-m マージン");
					Console.WriteLine("  上下左右のマージンを指定します。指定した余白を追加する動きとなります。");
					Console.WriteLine("  マージン処理後の画像サイズはマージンの分、大きくなります。(-sでサイズを指定した時は、-sで指定したサイズ + マージンとなります)");
					Console.WriteLine("  値の指定の仕方は後述のパラメーターの指定「上下左右」を参照してください。");
					Console.WriteLine();
					Console.WriteLine("-bs 背景サイズ");
					Console.WriteLine("  背景のサイズを「幅,高さ」または「用紙サイズ,向き」で指定します。");
					Console.WriteLine("  << 「幅,高さ」指定 >>");
					Console.WriteLine("  値と単位の指定の仕方は後述のパラメーターの指定「値」を参照してください。");
					Console.WriteLine("  例)");
					Console.WriteLine("    幅200mm 高さ300mm: 200mm,300mm");
					Console.WriteLine("  << 「用紙サイズ,向き」指定 >>");
					Console.WriteLine("  以下の組み合わせで指定します。");
					Console.WriteLine("  用紙サイズ");
					Console.WriteLine("    A3, A4, A5, B4, B5");
					Console.WriteLine("  向き");
					Console.WriteLine("    縦, portrait, 横, landscape");
					Console.WriteLine("  例)");
					Console.WriteLine("    A4縦: A4,縦");
					Console.WriteLine("    B5横: B5,横");
					Console.WriteLine("  -bsと-biを同時に指定すると-biが優先されます。");
					Console.WriteLine();
					Console.WriteLine("-bi 背景画像ファイル名");
					Console.WriteLine("  指定できる画像ファイル形式は以下の何れかです。");
					Console.WriteLine("    jpeg, png, bmp, tiff, gif");
					Console.WriteLine("  -bsと-biを同時に指定すると-biが優先されます。");
					Console.WriteLine();
					Console.WriteLine("-pp 貼り付け位置");
					Console.WriteLine("  背景に貼り付ける画像の位置を指定します。");
					Console.WriteLine("  -bsまたは-biを指定した時に有効となります。");
					Console.WriteLine("  -bsまたは-biを指定して-ppを指定しなかった時は左上寄せとなります。");
					Console.WriteLine("  背景サイズや背景画像からはみ出た画像はトリミングしたような状態となります。");
					Console.WriteLine("  貼り付け位置は「横,位置,縦,位置」の4つの値を指定します。");
					Console.WriteLine("  値と単位の指定の仕方は後述のパラメーターの指定「値」を参照してください。");
					Console.WriteLine("  横");
					Console.WriteLine("    左, left, 右, right, 横, horizontal");
					Console.WriteLine("  縦");
					Console.WriteLine("    上, top, 下, bottom, 縦, vertical");
					Console.WriteLine("  位置");
					Console.WriteLine("    数値 + 単位, 中央, center");
					Console.WriteLine("  例)");
					Console.WriteLine("    右から20mm、縦中央: 右,20mm,縦,中央");
					Console.WriteLine("    横中央、上から10mm: 横,中央,上,10mm");
					Console.WriteLine();
					Console.WriteLine("-gc ガンマ補正ガンマ値");
					Console.WriteLine("  0より大きい値でガンマ補正ガンマ値を指定します。");
					Console.WriteLine("  1より小さいと暗く、1より大きいと明るくなります。");
					Console.WriteLine("  1は変化無しです。");
					Console.WriteLine();
					Console.WriteLine("-gs");
					Console.WriteLine("  グレースケールに変換します。");
					Console.WriteLine("  グレースケールアルゴリズムはNTSC加重平均法を使用します。");
					Console.WriteLine("  色深度を指定しないと、入力画像の色深度のまま、見た目がグレースケールに変換された出力画像となります。");
					Console.WriteLine("  インデックスカラーの色深度(8, 4, 1)を指定する際は、-craを指定して減色する事をお薦めします。");
					Console.WriteLine();
					Console.WriteLine("-cra 減色アルゴリズム");
					Console.WriteLine("  インデックスカラー向けの減色アルゴリズムを指定します。");
					Console.WriteLine("  指定可能な減色アルゴリズムは以下の何れかです。");
					Console.WriteLine("    オーダードディザリング: OrderedDithering, od");
					Console.WriteLine("    フロイドスタインバーグディザリング: FloydSteinbergDithering, fsd");
					Console.WriteLine("    シエラライトディザリング: SierraLiteDithering, sld");
					Console.WriteLine("    スタッキーディザリング: StuckiDithering, sd");
					Console.WriteLine("    アトキンソンディザリング: AtkinsonDithering, ad");
					Console.WriteLine("  写真の減色を行う場合は、フロイドスタインバーグディザリングをお薦めします。");
					Console.WriteLine("  色深度を指定しないと、入力画像の色深度のまま、見た目が減色された出力画像となります。");
					Console.WriteLine("  インデックスカラーの色深度(8, 4, 1)を指定すると、指定した色深度の出力画像となります。");
					Console.WriteLine();
					Console.WriteLine("-ba 2値化アルゴリズム");
					Console.WriteLine("  1ビットカラー(2値(白黒))向けの2値化アルゴリズムを指定します。");
					Console.WriteLine("  指定可能な2値化アルゴリズムは以下の何れかです。");
					Console.WriteLine("    閾値設定: SetThreshold, st");
					Console.WriteLine("    ランダムディザリング: RandomDithering, rd");
					Console.WriteLine("  色深度を指定しないと、入力画像の色深度のまま、見た目が2値(白黒)の出力画像となります。");
					Console.WriteLine("  色深度に1を指定すると、2値(白黒)の出力画像となります。");
					Console.WriteLine();
					Console.WriteLine("-bt 2値化閾値");
					Console.WriteLine("  0～1の範囲で2値化閾値を指定します。");
					Console.WriteLine("  0に近い程明るく、1に近い程暗くなります。");
					Console.WriteLine("  2値化アルゴリズムが閾値設定の時のみ適用されます。");
					// The defaults printed here come from the same constants that initialise
					// binarizationThreshold and qualityValue further down, so the help stays in
					// step with the parsing code.
					Console.WriteLine("  -btを指定しない時のデフォルト値: {0}", BINARIZATION_THRESHOLD_DEFAULT);
					Console.WriteLine();
					Console.WriteLine("-cd 色深度");
					Console.WriteLine("  色深度のビット数を指定します。");
					Console.WriteLine("  指定可能な色深度は 1, 4, 8, 16, 24, 32 です。");
					Console.WriteLine("  指定した色深度が出力画像のイメージフォーマットに対応していない場合は、指定通りの色深度にならない事があります。");
					Console.WriteLine();
					Console.WriteLine("-q 品質");
					Console.WriteLine("  0～100の範囲で画像の品質を指定します。");
					Console.WriteLine("  0は最高圧縮最低品質、100は最低圧縮最高品質です。");
					Console.WriteLine("  出力画像ファイルがjpeg形式の時のみ適用されます。");
					Console.WriteLine("  -qを指定しない時のデフォルト値: {0}", QUALITY_DEFAULT);
					Console.WriteLine();
					Console.WriteLine("-c 圧縮形式");
					Console.WriteLine("  指定できる圧縮形式は以下の何れかです。");
					Console.WriteLine("    CCITT3, CCITT4, CCITTT6, LZW, RLE, PackBits, None");
					Console.WriteLine("    ※ CCITT4 と CCITTT6 は同じ圧縮形式です。");
					Console.WriteLine("       RLE と PackBits は同じ圧縮形式です。");
					Console.WriteLine("  出力画像ファイルがtiff形式の時のみ適用されます。");
					// The PackBits default printed here matches the initial CompressionRle in
					// encoderValueCompressionType, which the compression parser also selects for
					// both rle and packbits.
					Console.WriteLine("  -cを指定しない時のデフォルト値: {0}", "PackBits");
					Console.WriteLine();
					Console.WriteLine("-sp");
					Console.WriteLine("  長い方の辺を基準に画像を2分割します。");
					Console.WriteLine("  画像サイズはオリジナルの半分になり出力画像は2ページとなります。");
					Console.WriteLine("  出力画像フォーマットによって出力結果が異なります。");
					Console.WriteLine();
					Console.WriteLine("-os");
					Console.WriteLine("  出力画像のフォーマットをマルチページとせずに複数ファイルに出力します。");
					Console.WriteLine("  出力画像のフォーマットがマルチページ対応フォーマットの時に有効です。");
					Console.WriteLine();
					Console.WriteLine("-y");
					Console.WriteLine("  出力画像ファイルが存在していた時に上書きします。");
					Console.WriteLine();
					Console.WriteLine("-omf");
					Console.WriteLine("  画像を出力するフォルダーが存在しない時にフォルダーを作成します。");
					Console.WriteLine();
					Console.WriteLine("-z 結果ファイル名");
					Console.WriteLine("  処理結果を出力します。");
					Console.WriteLine("  結果ファイルが存在していた時は上書きします。");
					Console.WriteLine();
					Console.WriteLine("-zmf");
					Console.WriteLine("  処理結果を出力するフォルダーが存在しない時にフォルダーを作成します。");
					Console.WriteLine();
					Console.WriteLine("-ec");
					Console.WriteLine("  終了コードと結果ファイルに出力されるエラーメッセージの一覧を出力します。");
					Console.WriteLine();
					Console.WriteLine("----------------------------------------------------------------------------");
					Console.WriteLine("パラメーターの指定");
					Console.WriteLine("----------------------------------------------------------------------------");
					Console.WriteLine();
					Console.WriteLine("上下左右");
					Console.WriteLine("  CSSのmarginやpaddingと似た書き方です。以下の4通りです。");
					Console.WriteLine("    1. 「上下左右」の1つの値");
					Console.WriteLine("    2. カンマ区切りで「上下,左右」の2つの値");
					Console.WriteLine("    3. カンマ区切りで「上,左右,下」の3つの値");
					Console.WriteLine("    4. カンマ区切りで「上,右,下,左」の4つの値");
					Console.WriteLine();
					Console.WriteLine("値");
					Console.WriteLine("  単位はピクセル、mm、inch、%で指定可能です。小数を使用できます。ピクセルは数値のみ、mmとinchと%は数値に単位を付けます。");
					Console.WriteLine("  例)");
					Console.WriteLine("    ピクセル: 100");
					Console.WriteLine("    mm:       10.5mm");
					Console.WriteLine("    inch:     5.2inch");
					Console.WriteLine("    %:        50%");
					Console.WriteLine();
					Console.WriteLine("----------------------------------------------------------------------------");
					Console.WriteLine("加工の順番");
					Console.WriteLine("----------------------------------------------------------------------------");
					Console.WriteLine();
					// This list mirrors the order of the if-blocks inside the frame loop.
					// Reordering one without the other leaves the help out of step with what the
					// tool does.
					Console.WriteLine("以下の順に画像処理を行います。スイッチで指定した処理のみ行います。");
					Console.WriteLine();
					Console.WriteLine("   1. 解像度変更 ※ 解像度設定タイミングが処理前の時");
					Console.WriteLine("   2. ExifのOrientationの値を元に画像の向きを調整");
					Console.WriteLine("   3. トリミング");
					Console.WriteLine("   4. リサイズ");
					Console.WriteLine("   5. 回転と反転");
					Console.WriteLine("   6. パディング設定");
					Console.WriteLine("   7. マージン設定");
					Console.WriteLine("   8. 背景色設定");
					Console.WriteLine("   9. 背景サイズ設定、または、背景画像設定");
					Console.WriteLine("  10. ガンマ補正");
					Console.WriteLine("  11. グレースケール");
					Console.WriteLine("  12. 減色");
					Console.WriteLine("  13. 2値化");
					Console.WriteLine("  14. 色深度変更");
					Console.WriteLine("  15. 解像度変更 ※ 解像度設定タイミングが処理後の時");
					Console.WriteLine("  16. ページ分割");
					Console.WriteLine("  17. 指定されたフォーマットで画像ファイル出力");
					Console.WriteLine();
					Console.WriteLine("入力画像フォーマットがマルチページの時は、全てのページに対して上記の処理を行います。");
					Console.WriteLine();
					Console.WriteLine("----------------------------------------------------------------------------");
					Console.WriteLine("複数の出力画像");
					Console.WriteLine("----------------------------------------------------------------------------");
					Console.WriteLine();
					Console.WriteLine("出力画像が複数ページとなるケースは以下の通りです。");
					Console.WriteLine("  1. -spによるページ分割");
					Console.WriteLine("  2. 入力画像ファイルのフォーマットがマルチページ");
					Console.WriteLine("  3. 入力画像ファイルを複数指定");
					Console.WriteLine();
					Console.WriteLine("出力画像が複数ページとなる場合の出力画像フォーマットとパラメーターの組み合わせは以下の通りです。");
					Console.WriteLine("  1. 出力画像がマルチページ対応ではないフォーマット");
					Console.WriteLine("  2. 出力画像がマルチページ対応フォーマットで -os を指定する");
					Console.WriteLine("  3. 出力画像がマルチページ対応フォーマットで -os を指定しない");
					Console.WriteLine();
					Console.WriteLine("  1と2は、出力画像ファイル名の末尾にページNoを付加した複数の画像ファイルとなります。");
					Console.WriteLine("  3は、出力画像ファイルは1つのマルチページ画像ファイルとなります。");
					Console.WriteLine();
					Console.WriteLine("----------------------------------------------------------------------------");
					Console.WriteLine("注意点など");
					Console.WriteLine("----------------------------------------------------------------------------");
					Console.WriteLine();
					Console.WriteLine("画像ファイル名やオプション値にスペースが含まれる場合はダブルクォートで括ってください。");
					Console.WriteLine();
					Console.WriteLine("サイズ、解像度、色深度を指定しなかった時は、入力画像ファイルの値を引き継ぎます。");
					Console.WriteLine();
					Console.WriteLine("入力画像ファイル、出力画像ファイル、共にtiffで、圧縮形式を指定しなかった時は、入力画像ファイルの圧縮形式を引き継ぎます。");
					Console.WriteLine();
					Console.WriteLine("インデックスカラー(パレットカラー)の画像はRGBカラーに変換してから画像処理を行います。");
					Console.WriteLine("色深度を指定しない場合は、画像を出力する際に元のインデックスカラーの設定を復元しますが、パレット情報は異なる内容となります。");
					Console.WriteLine("※ 色深度8ビット(256色)以下の画像は、ほぼインデックスカラーです。");
					Console.WriteLine();
					Console.WriteLine("画像フォーマットの多くは、異なる水平解像度と垂直解像度に対応していますが、一般的な画像ビューアーは、水平解像度と垂直解像度が同じ値である事(正方形ピクセル)を前提としています。");
					Console.WriteLine("この為、異なる水平解像度と垂直解像度が設定された画像は、想定したアスペクト比の画像として表示されない事があります。");
					Console.WriteLine("※ 異なる水平解像度と垂直解像度の画像を適切に表示する為には、異なる水平解像度と垂直解像度に対応した画像ビューアーを使用してください。");
					Console.WriteLine();
					Console.WriteLine("画像処理の際、各値は四捨五入した整数値のピクセルに変換されます。");
					Console.WriteLine("小さな値を指定した場合は、整数値への変換の誤差が感じられる事があります。");
					Console.WriteLine();
					Console.WriteLine("リサイズ、トリミング、パディング設定、マージン設定、背景サイズ設定、背景画像設定、グレースケール、減色、2値化、解像度変更などの処理を行うと、入出力の画像フォーマットが同じであってもExifは削除されます。");
					Console.WriteLine();
					Console.WriteLine("----------------------------------------------------------------------------");
					Console.WriteLine("例");
					Console.WriteLine("----------------------------------------------------------------------------");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.jpgの範囲100,100,200,200をトリミングしてout.pngとして出力");
					Console.WriteLine("> pictureTool.exe -i in.jpg -o out.png -t 100,100,200,200");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.jpgの範囲100,100,200,200をトリミング、幅50ピクセル高さ自動調整でリサイズしてout.jpgとして上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.jpg -o out.jpg -t 100,100,200,200 -s 50,* -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.jpgの範囲10.5mm,10.5mm,50mm,20mmをトリミングしてout.pngとして出力");
					Console.WriteLine("> pictureTool.exe -i in.jpg -o out.png -t 10.5mm,10.5mm,50mm,20mm");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.jpgの範囲10mm,10mm,50mm,20mmをトリミング、幅30mm高さ自動調整でリサイズしてout.jpgとして上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.jpg -o out.jpg -t 10.5mm,10.5mm,50mm,20mm -s 30mm,* -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.jpgの上下左右50ピクセルをトリミングしてout.pngとして出力");
					Console.WriteLine("> pictureTool.exe -i in.jpg -o out.png -tm 50");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.jpgの上下100ピクセル、左右50ピクセルをトリミングしてout.pngとして出力");
					Console.WriteLine("> pictureTool.exe -i in.jpg -o out.png -tm 100,50");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.jpgの向きを調整、品質100でout.jpgとして上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.jpg -o out.jpg -eo -q 100 -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.jpgの向きを右に90度回転してout.jpgとして上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.jpg -o out.jpg -rf 90 -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.jpgをアスペクト比維持で幅600ピクセル高さ600ピクセルに収まるようにリサイズしてout.jpgとして上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.jpg -o out.jpg -s 600,600 -fa -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.jpgをサイズはそのままで上下左右に10mmパディングを設定してout.jpgとして上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.jpg -o out.jpg -p 10mm -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.jpgの上下左右に10mmマージンを設定してout.jpgとして上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.jpg -o out.jpg -m 10mm -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.jpgをA4縦の縦横中央に配置してout.jpgとして上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.jpg -o out.jpg -bs A4,portrait -pp horizontal,center,vertical,center -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.tiffを背景色白、色深度24ビット、圧縮形式PackBitsでout.tiffとして上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.tiff -o out.tiff -bc ffffff -cd 24 -c PackBits -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.tiffをガンマ値2.0(明るくする)でガンマ補正して、圧縮形式PackBitsでout.tiffとして上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.tiff -o out.tiff -gc 2.0 -c PackBits -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.tiffをグレースケールに変換して、フロイドスタインバーグディザリングで減色、色深度8ビット、圧縮形式PackBitsでout.tiffとして上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.tiff -o out.tiff -gs -cra fsd -cd 8 -c PackBits -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.tiffをフロイドスタインバーグディザリングで減色して、色深度1ビット、圧縮形式PackBitsでout.tiffとして上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.tiff -o out.tiff -cra fsd -cd 1 -c PackBits -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.tiffを閾値0.4で2値化して、色深度1ビット、圧縮形式PackBitsでout.tiffとして上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.tiff -o out.tiff -ba st -bt 0.4 -cd 1 -c PackBits -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.tiff(マルチページ)をページ分割してout.tiff(マルチページ)として上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.tiff -o out.tiff -sp -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin.tiff(マルチページ)をページ分割してout.tiff(ページNo付き複数ファイル)として上書き出力");
					Console.WriteLine("> pictureTool.exe -i in.tiff -o out.tiff -sp -os -y");
					Console.WriteLine();
					Console.WriteLine("画像ファイルin1.tiff,in2.tiff,in3.tiffを束ねてout.tiff(マルチページ)として上書き出力");
					Console.WriteLine("> pictureTool.exe -i in1.tiff -i in2.tiff -i in3.tiff -o out.tiff -y");
					Console.WriteLine();
					return;
				}

				// The exit-code screen lists each code that Main passes to Result, with its
				// message, and returns before any input is read. A new Result code needs a
				// matching pair of lines here.
				if (sw.ContainsKey(SWITCH_EXIT_CODE))
				{
					Console.WriteLine("============================================================================");
					Console.WriteLine("ピクチャーツール                                                {0}", version.ToString());
					Console.WriteLine("============================================================================");
					Console.WriteLine();
					Console.WriteLine("終了コードと結果ファイルに出力されるエラーメッセージ");
					Console.WriteLine();
					Console.WriteLine(" 0");
					Console.WriteLine("正常終了");
					Console.WriteLine();
					Console.WriteLine(" 1");
					Console.WriteLine("対象外のスイッチが指定されています。 'スイッチ'");
					Console.WriteLine();
					Console.WriteLine(" 2");
					Console.WriteLine("結果ファイルが指定されていません。");
					Console.WriteLine();
					Console.WriteLine(" 3");
					Console.WriteLine("入力画像ファイルが指定されていません。");
					Console.WriteLine();
					Console.WriteLine(" 4");
					Console.WriteLine("出力画像ファイルが指定されていません。");
					Console.WriteLine();
					Console.WriteLine(" 5");
					Console.WriteLine("入力画像ファイルが存在しません。 '入力画像ファイル名'");
					Console.WriteLine();
					Console.WriteLine(" 6");
					Console.WriteLine("画像を出力するフォルダーが存在しません。 '出力画像ファイル名'");
					Console.WriteLine();
					Console.WriteLine(" 7");
					Console.WriteLine("処理結果を出力するフォルダーが存在しません。 '結果ファイル名'");
					Console.WriteLine();
					Console.WriteLine(" 8");
					Console.WriteLine("出力画像ファイルが存在します。 '出力画像ファイル名'");
					Console.WriteLine();
					Console.WriteLine(" 9");
					Console.WriteLine("解像度の指定が間違っています。 '解像度'");
					Console.WriteLine();
					Console.WriteLine("10");
					Console.WriteLine("解像度設定タイミングの指定が間違っています。 '解像度設定タイミング'");
					Console.WriteLine();
					Console.WriteLine("11");
					Console.WriteLine("指定された背景色は色コードとして認識できません。 (RGB24ビット16進数で指定してください) '背景色'");
					Console.WriteLine();
					Console.WriteLine("12");
					Console.WriteLine("トリミング範囲の指定が間違っています。 'トリミング範囲'");
					Console.WriteLine();
					Console.WriteLine("13");
					Console.WriteLine("トリミング範囲マージン指定の指定が間違っています。 'トリミング範囲マージン指定'");
					Console.WriteLine();
					Console.WriteLine("14");
					Console.WriteLine("サイズの指定が間違っています。 'サイズ'");
					Console.WriteLine();
					Console.WriteLine("15");
					Console.WriteLine("幅の指定が間違っています。 '幅'");
					Console.WriteLine();
					Console.WriteLine("16");
					Console.WriteLine("高さの指定が間違っています。 '高さ'");
					Console.WriteLine();
					Console.WriteLine("17");
					Console.WriteLine("回転角度と反転方向の指定が間違っています。 '回転角度と反転方向'");
					Console.WriteLine();
					Console.WriteLine("18");
					Console.WriteLine("パディングの指定が間違っています。 'パディング'");
					Console.WriteLine();
					Console.WriteLine("19");
					Console.WriteLine("マージンの指定が間違っています。 'マージン'");
					Console.WriteLine();
					Console.WriteLine("20");
					Console.WriteLine("背景サイズの指定が間違っています。 '背景サイズ'");
					Console.WriteLine();
					Console.WriteLine("21");
					Console.WriteLine("背景画像ファイルが指定されていません。");
					Console.WriteLine();
					Console.WriteLine("22");
					Console.WriteLine("背景画像ファイルが存在しません。 '背景画像ファイル名'");
					Console.WriteLine();
					Console.WriteLine("23");
					Console.WriteLine("貼り付け位置の指定が間違っています。 '貼り付け位置'");
					Console.WriteLine();
					Console.WriteLine("24");
					Console.WriteLine("ガンマ補正ガンマ値の指定が間違っています。 'ガンマ補正ガンマ値'");
					Console.WriteLine();
					Console.WriteLine("25");
					Console.WriteLine("減色アルゴリズムの指定が間違っています。 '減色アルゴリズム'");
					Console.WriteLine();
					Console.WriteLine("26");
					Console.WriteLine("2値化アルゴリズムの指定が間違っています。 '2値化アルゴリズム'");
					Console.WriteLine();
					Console.WriteLine("27");
					Console.WriteLine("2値化閾値の指定が間違っています。 '2値化閾値'");
					Console.WriteLine();
					Console.WriteLine("28");
					Console.WriteLine("色深度の指定が間違っています。 '色深度'");
					Console.WriteLine();
					Console.WriteLine("29");
					Console.WriteLine("品質の指定が間違っています。 '品質'");
					Console.WriteLine();
					Console.WriteLine("30");
					Console.WriteLine("圧縮形式の指定が間違っています。 '圧縮形式'");
					Console.WriteLine();
					Console.WriteLine("31");
					Console.WriteLine("入力画像ファイルのフォーマットは対応していないフォーマットです。 'フォーマット'");
					Console.WriteLine();
					Console.WriteLine("32");
					Console.WriteLine("出力画像ファイルのフォーマットは対応していないフォーマットです。 'フォーマット'");
					Console.WriteLine();
					Console.WriteLine("33");
					Console.WriteLine("読み込みリトライ回数を超えました。指定された入力画像ファイルは読み込めませんでした。 '入力画像ファイル名'");
					Console.WriteLine();
					Console.WriteLine("34");
					Console.WriteLine("指定された入力画像ファイルは画像として認識できません。 (対応していない画像フォーマット、画像ファイルではない、画像ファイルが壊れている、など) '入力画像ファイル名'");
					Console.WriteLine();
					Console.WriteLine("35");
					Console.WriteLine("トリミング範囲が存在しません。 (トリミング範囲の幅または高さがマイナス値)");
					Console.WriteLine();
					Console.WriteLine("36");
					Console.WriteLine("読み込みリトライ回数を超えました。指定された背景画像ファイルは読み込めませんでした。 '背景画像ファイル名'");
					Console.WriteLine();
					Console.WriteLine("37");
					Console.WriteLine("指定された背景画像ファイルは画像として認識できません。 (対応していない画像フォーマット、画像ファイルではない、画像ファイルが壊れている、など) '背景画像ファイル名'");
					Console.WriteLine();
					Console.WriteLine("38");
					Console.WriteLine("書き込みリトライ回数を超えました。指定された出力画像ファイルは書き込めませんでした。 '出力画像ファイル名'");
					Console.WriteLine();
					Console.WriteLine("99");
					Console.WriteLine("例外が発生しました。 'エラーメッセージ'");
					Console.WriteLine();
					return;
				}

				// The result file name is stored in mResultFileName before the input and output
				// checks, so every Result call after this point runs with it already set. An empty
				// value, or the switch with no value, is code 2.
				if (sw.ContainsKey(SWITCH_RESULT_FILENAME))
				{
					if ((0 < sw[SWITCH_RESULT_FILENAME].Count) && (0 < sw[SWITCH_RESULT_FILENAME][0].Length))
					{
						mResultFileName = sw[SWITCH_RESULT_FILENAME][0];
					}
					else
					{
						Result(2, "結果ファイルが指定されていません。");
						return;
					}
					if (debug)
					{
						debugLog.WriteLine("パラメーター 結果ファイル");
						debugLog.WriteLine("");
						debugLog.WriteLine("[{0}]", mResultFileName);
						debugLog.WriteLine("");
					}
				}

				// Each -i value is expanded by Folder.GetFiles in its top folder only, into a list
				// of names. The names from one value are sorted with the Original comparer, while
				// the values themselves keep their command-line order. All the lists are appended
				// into one input list.
				var inPictureFileNames = new List<string>();
				if (sw.ContainsKey(SWITCH_INPUT_IMAGE_FILENAME))
				{
					if (sw[SWITCH_INPUT_IMAGE_FILENAME].Count == 0)
					{
						Result(3, "入力画像ファイルが指定されていません。");
						return;
					}

					var originalSortOrder = new Original();
					foreach (var arg in sw[SWITCH_INPUT_IMAGE_FILENAME])
					{
						var fileNames = Library.IO.Folder.GetFiles(arg, Library.IO.SearchOption.TopFolderOnly).ToList();
						fileNames.Sort(originalSortOrder);
						inPictureFileNames.AddRange(fileNames);
					}

					// Code 5 covers the case where no value produced any file. Its message lists
					// all -i values, joined by commas.
					if (inPictureFileNames.Count == 0)
					{
						Result(5, "入力画像ファイルが存在しません。 '{0}'", string.Join(", ", sw[SWITCH_INPUT_IMAGE_FILENAME]));
						return;
					}
				}
				else
				{
					Result(3, "入力画像ファイルが指定されていません。");
					return;
				}
				if (debug)
				{
					debugLog.WriteLine("パラメーター 入力画像ファイル");
					debugLog.WriteLine("");
					foreach (var arg in inPictureFileNames)
					{
						debugLog.WriteLine("[{0}]", arg);
					}
					debugLog.WriteLine("");
				}

				// An output name is required. A missing switch, a switch with no value and an
				// empty value all give code 4.
				var outPictureFileName = "";
				if (sw.ContainsKey(SWITCH_OUTPUT_IMAGE_FILENAME) && (0 < sw[SWITCH_OUTPUT_IMAGE_FILENAME].Count) && (0 < sw[SWITCH_OUTPUT_IMAGE_FILENAME][0].Length))
				{
					outPictureFileName = sw[SWITCH_OUTPUT_IMAGE_FILENAME][0];
				}
				else
				{
					Result(4, "出力画像ファイルが指定されていません。");
					return;
				}
				if (debug)
				{
					debugLog.WriteLine("パラメーター 出力画像ファイル");
					debugLog.WriteLine("");
					debugLog.WriteLine("[{0}]", outPictureFileName);
					debugLog.WriteLine("");
				}

				ImageFormat outFormat = null;
				// The output format depends only on the extension, compared in lower case, so
				// OUT.JPG and out.jpeg both select JPEG. Any other extension, including none, is
				// code 32.
				var outPictureExtension = Path.GetExtension(outPictureFileName).ToLower();
				switch (outPictureExtension)
				{
					case ".bmp":
						outFormat = ImageFormat.Bmp;
						break;

					case ".gif":
						outFormat = ImageFormat.Gif;
						break;

					case ".jpg":
					case ".jpeg":
						outFormat = ImageFormat.Jpeg;
						break;

					case ".png":
						outFormat = ImageFormat.Png;
						break;

					case ".tif":
					case ".tiff":
						outFormat = ImageFormat.Tiff;
						break;

					default:
						Result(32, "出力画像ファイルのフォーマットは対応していないフォーマットです。 '{0}'", outPictureExtension);
						return;
				}
				if (debug)
				{
					debugLog.WriteLine("出力画像フォーマット");
					debugLog.WriteLine("");
					debugLog.WriteLine("[{0}]", outFormat.ToString().ToLower());
					debugLog.WriteLine("");
				}

				if (debug)
				{
					if (sw.ContainsKey(SWITCH_OVERWRITE))
					{
						debugLog.WriteLine("出力画像ファイルが存在していた時に上書き");
						debugLog.WriteLine("");
					}
					if (sw.ContainsKey(SWITCH_MAKE_OUTPUT_FOLDER))
					{
						debugLog.WriteLine("画像を出力するフォルダーが存在しない時にフォルダーを作成する");
						debugLog.WriteLine("");
					}
					if (sw.ContainsKey(SWITCH_MAKE_RESULT_FOLDER))
					{
						debugLog.WriteLine("処理結果を出力するフォルダーが存在しない時にフォルダーを作成する");
						debugLog.WriteLine("");
					}
				}

				// Without -omf a missing output folder is code 6. With -omf the check is skipped
				// and the folder is created just before the first page is written. An empty outDir
				// means the current folder and is never checked.
				var outDir = Path.GetDirectoryName(outPictureFileName);
				if (!sw.ContainsKey(SWITCH_MAKE_OUTPUT_FOLDER) && (outDir.Length != 0) && !Directory.Exists(outDir))
				{
					Result(6, "画像を出力するフォルダーが存在しません。 '{0}'", outPictureFileName);
					return;
				}
				// The same rule applies to the result file's folder, controlled by -zmf. The check
				// is skipped when no result file was given.
				if (0 < mResultFileName.Length)
				{
					var outResultDir = Path.GetDirectoryName(mResultFileName);
					if (!sw.ContainsKey(SWITCH_MAKE_RESULT_FOLDER) && (outResultDir.Length != 0) && !Directory.Exists(outResultDir))
					{
						Result(7, "処理結果を出力するフォルダーが存在しません。 '{0}'", mResultFileName);
						return;
					}
				}

				// resolutionValue keeps its default when -r is absent, and the frame loop then
				// uses each frame's own resolution. Any exception from Parse is reported as code
				// 9, with the raw value in the message.
				var resolutionValue = new ResolutionValue();
				if (sw.ContainsKey(SWITCH_RESOLUTION))
				{
					if (sw[SWITCH_RESOLUTION].Count == 0)
					{
						sw[SWITCH_RESOLUTION].Add("");
					}
					try
					{
						resolutionValue.Parse(sw[SWITCH_RESOLUTION][0]);
						if (debug)
						{
							debugLog.WriteLine("パラメーター 解像度");
							debugLog.WriteLine("");
							debugLog.WriteLine("horizontal [{0}]", resolutionValue.Horizontal.Value);
							debugLog.WriteLine("vertical   [{0}]", resolutionValue.Vertical.Value);
							debugLog.WriteLine("");
						}
					}
					catch
					{
						Result(9, "解像度の指定が間違っています。 '{0}'", sw[SWITCH_RESOLUTION][0]);
						return;
					}
				}

				// Before is the default: every later unit conversion (mm, inch, percent) uses the
				// requested output resolution. After keeps the frame's own resolution for those
				// conversions and applies -r only at the end. Only before or after, in any letter
				// case, is accepted; anything else is code 10.
				var setResolutionTimingType = SetResolutionTimingType.Before;
				if (sw.ContainsKey(SWITCH_SET_RESOLUTION_TIMING))
				{
					if (sw[SWITCH_SET_RESOLUTION_TIMING].Count == 0)
					{
						sw[SWITCH_SET_RESOLUTION_TIMING].Add("");
					}
					var setResolutionTiming = sw[SWITCH_SET_RESOLUTION_TIMING][0].ToLower();
					switch (setResolutionTiming)
					{
						case "before":
							setResolutionTimingType = SetResolutionTimingType.Before;
							break;

						case "after":
							setResolutionTimingType = SetResolutionTimingType.After;
							break;

						default:
							Result(10, "解像度設定タイミングの指定が間違っています。 '{0}'", sw[SWITCH_SET_RESOLUTION_TIMING][0]);
							return;
					}
					if (debug)
					{
						debugLog.WriteLine("パラメーター 解像度設定タイミング");
						debugLog.WriteLine("");
						debugLog.WriteLine("[{0}]", setResolutionTimingType);
						debugLog.WriteLine("");
					}
				}

				// All three background brushes start as white, so a step that fills its background
				// without the matching colour switch paints white. A given value must be exactly
				// six hex digits, optionally prefixed by 0x or #, in either case. Example: #FF8000
				// gives r 255, g 128, b 0.
				var brushes = new Dictionary<string, Brush>();
				var brushKeys = new Dictionary<string, string>()
				{
					{ SWITCH_BACKGROUND_COLOR, "背景色" },
					{ SWITCH_BACKGROUND_COLOR_PADDING, "パディング背景色" },
					{ SWITCH_BACKGROUND_COLOR_MARGIN, "マージン背景色" },
				};
				foreach (var key in brushKeys.Keys)
				{
					brushes[key] = Brushes.White;
					if (sw.ContainsKey(key))
					{
						if (sw[key].Count == 0)
						{
							sw[key].Add("");
						}
						var error = true;
						var match = Regex.Match(sw[key][0], @"(?i)^(?:0x|#)?([0-9A-F]{2})([0-9A-F]{2})([0-9A-F]{2})$");
						if (match.Success)
						{
							if (int.TryParse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var r)
							&& int.TryParse(match.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var g)
							&& int.TryParse(match.Groups[3].Value, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out var b))
							{
								if (((0 <= r) && (r <= 255)) && ((0 <= g) && (g <= 255)) && ((0 <= b) && (b <= 255)))
								{
									brushes[key] = new SolidBrush(Color.FromArgb(r, g, b));
									if (debug)
									{
										debugLog.WriteLine("パラメーター {0}", brushKeys[key]);
										debugLog.WriteLine("");
										debugLog.WriteLine("R [0x{0:x2}]", r);
										debugLog.WriteLine("G [0x{0:x2}]", g);
										debugLog.WriteLine("B [0x{0:x2}]", b);
										debugLog.WriteLine("");
									}
									error = false;
								}
							}
						}
						if (error)
						{
							// One message template serves all three colour switches. brushKeys
							// supplies the name shown for the one that failed, and the first bad
							// switch stops the run.
							Result(11, "指定された{0}は色コードとして認識できません。 (RGB24ビット16進数で指定してください) '{1}'", brushKeys[key], sw[key][0]);
							return;
						}
					}
				}

				// -t is parsed as a four-value FourDirectionsValue. Its Top, Right, Bottom and
				// Left fields therefore carry left, top, width and height in command-line order,
				// and they are copied into a top-left PositionValue and a SizeValue. Example: -t
				// 100,100,200,50 gives x 100, y 100, width 200 and height 50. Any exception from
				// the parse is code 12.
				var trimmingPosition = new PositionValue();
				var trimmingSize = new SizeValue();
				if (sw.ContainsKey(SWITCH_TRIMMING))
				{
					if (sw[SWITCH_TRIMMING].Count == 0)
					{
						sw[SWITCH_TRIMMING].Add("");
					}
					try
					{
						var fourDirectionsValue = new FourDirectionsValue(sw[SWITCH_TRIMMING][0], 4);

						trimmingPosition.HorizontalPosition = PositionValue.HorizontalPositionType.Left;
						trimmingPosition.Horizontal.Value = fourDirectionsValue.Top.Value;
						trimmingPosition.Horizontal.Unit = fourDirectionsValue.Top.Unit;
						trimmingPosition.VerticalPosition = PositionValue.VerticalPositionType.Top;
						trimmingPosition.Vertical.Value = fourDirectionsValue.Right.Value;
						trimmingPosition.Vertical.Unit = fourDirectionsValue.Right.Unit;

						trimmingSize.Width.Value = fourDirectionsValue.Bottom.Value;
						trimmingSize.Width.Unit = fourDirectionsValue.Bottom.Unit;
						trimmingSize.Height.Value = fourDirectionsValue.Left.Value;
						trimmingSize.Height.Unit = fourDirectionsValue.Left.Unit;

						if (debug)
						{
							debugLog.WriteLine("パラメーター トリミング範囲");
							debugLog.WriteLine("");
							debugLog.WriteLine("left");
							debugLog.WriteLine("  value [{0}]", trimmingPosition.Horizontal.Value);
							debugLog.WriteLine("  unit  [{0}]", trimmingPosition.Horizontal.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("top");
							debugLog.WriteLine("  value [{0}]", trimmingPosition.Vertical.Value);
							debugLog.WriteLine("  unit  [{0}]", trimmingPosition.Vertical.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("width");
							debugLog.WriteLine("  value [{0}]", trimmingSize.Width.Value);
							debugLog.WriteLine("  unit  [{0}]", trimmingSize.Width.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("height");
							debugLog.WriteLine("  value [{0}]", trimmingSize.Height.Value);
							debugLog.WriteLine("  unit  [{0}]", trimmingSize.Height.Unit);
							debugLog.WriteLine("");
						}
					}
					catch
					{
						Result(12, "トリミング範囲の指定が間違っています。 '{0}'", sw[SWITCH_TRIMMING][0]);
						return;
					}
				}

				// -tm takes the CSS-style one to four values. Both -t and -tm may be parsed, but
				// the crop step uses -tm whenever it is present.
				var trimmingMarginValue = new FourDirectionsValue();
				if (sw.ContainsKey(SWITCH_TRIMMING_MARGIN))
				{
					if (sw[SWITCH_TRIMMING_MARGIN].Count == 0)
					{
						sw[SWITCH_TRIMMING_MARGIN].Add("");
					}
					try
					{
						trimmingMarginValue.Parse(sw[SWITCH_TRIMMING_MARGIN][0]);
						if (debug)
						{
							debugLog.WriteLine("パラメーター トリミング範囲マージン指定");
							debugLog.WriteLine("");
							debugLog.WriteLine("top");
							debugLog.WriteLine("  value [{0}]", trimmingMarginValue.Top.Value);
							debugLog.WriteLine("  unit  [{0}]", trimmingMarginValue.Top.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("right");
							debugLog.WriteLine("  value [{0}]", trimmingMarginValue.Right.Value);
							debugLog.WriteLine("  unit  [{0}]", trimmingMarginValue.Right.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("bottom");
							debugLog.WriteLine("  value [{0}]", trimmingMarginValue.Bottom.Value);
							debugLog.WriteLine("  unit  [{0}]", trimmingMarginValue.Bottom.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("left");
							debugLog.WriteLine("  value [{0}]", trimmingMarginValue.Left.Value);
							debugLog.WriteLine("  unit  [{0}]", trimmingMarginValue.Left.Unit);
							debugLog.WriteLine("");
						}
					}
					catch
					{
						Result(13, "トリミング範囲マージン指定の指定が間違っています。 '{0}'", sw[SWITCH_TRIMMING_MARGIN][0]);
						return;
					}
				}

				// The width and height switches fill sizeValue first. -s is parsed afterwards into
				// the same object, and the resize step reads only the -s values when -s is
				// present.
				var sizeValue = new SizeValue();
				if (sw.ContainsKey(SWITCH_WIDTH))
				{
					if (sw[SWITCH_WIDTH].Count == 0)
					{
						sw[SWITCH_WIDTH].Add("");
					}
					try
					{
						sizeValue.Width.Parse(sw[SWITCH_WIDTH][0]);
						if (debug)
						{
							debugLog.WriteLine("パラメーター 幅");
							debugLog.WriteLine("");
							debugLog.WriteLine("value [{0}]", sizeValue.Width.Value);
							debugLog.WriteLine("unit  [{0}]", sizeValue.Width.Unit);
							debugLog.WriteLine("");
						}
					}
					catch
					{
						Result(15, "幅の指定が間違っています。 '{0}'", sw[SWITCH_WIDTH][0]);
						return;
					}
				}
				if (sw.ContainsKey(SWITCH_HEIGHT))
				{
					if (sw[SWITCH_HEIGHT].Count == 0)
					{
						sw[SWITCH_HEIGHT].Add("");
					}
					try
					{
						sizeValue.Height.Parse(sw[SWITCH_HEIGHT][0]);
						if (debug)
						{
							debugLog.WriteLine("パラメーター 高さ");
							debugLog.WriteLine("");
							debugLog.WriteLine("value [{0}]", sizeValue.Height.Value);
							debugLog.WriteLine("unit  [{0}]", sizeValue.Height.Unit);
							debugLog.WriteLine("");
						}
					}
					catch
					{
						Result(16, "高さの指定が間違っています。 '{0}'", sw[SWITCH_HEIGHT][0]);
						return;
					}
				}
				if (sw.ContainsKey(SWITCH_SIZE))
				{
					if (sw[SWITCH_SIZE].Count == 0)
					{
						sw[SWITCH_SIZE].Add("");
					}
					try
					{
						sizeValue.Parse(sw[SWITCH_SIZE][0]);
						if (debug)
						{
							debugLog.WriteLine("パラメーター サイズ");
							debugLog.WriteLine("");
							debugLog.WriteLine("幅");
							debugLog.WriteLine("  value [{0}]", sizeValue.Width.Value);
							debugLog.WriteLine("  unit  [{0}]", sizeValue.Width.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("高さ");
							debugLog.WriteLine("  value [{0}]", sizeValue.Height.Value);
							debugLog.WriteLine("  unit  [{0}]", sizeValue.Height.Unit);
							debugLog.WriteLine("");
						}
					}
					catch
					{
						Result(14, "サイズの指定が間違っています。 '{0}'", sw[SWITCH_SIZE][0]);
						return;
					}
				}

				// The value is an optional angle followed by an optional x or y, in any case. The
				// angle is reduced modulo 360 and must land on 0, 90, 180 or 270, so 450 is taken
				// as 90 and 45 is rejected. A flip letter alone, such as y, means no rotation. An
				// empty value is code 17.
				var rotateFlipType = RotateFlipType.RotateNoneFlipNone;
				if (sw.ContainsKey(SWITCH_ROTATE_FLIP))
				{
					if (sw[SWITCH_ROTATE_FLIP].Count == 0)
					{
						sw[SWITCH_ROTATE_FLIP].Add("");
					}
					var error = true;
					var rotateDegrees = 0;
					var flipDirection = "";
					if (0 < sw[SWITCH_ROTATE_FLIP][0].Length)
					{
						// Both groups may match empty text, but the length test above has already
						// rejected a value that is empty as a whole.
						var match = Regex.Match(sw[SWITCH_ROTATE_FLIP][0], @"(?i)^(?<rotate>\d*)(?<flip>[xy]?)$");
						if (match.Success)
						{
							flipDirection = match.Groups["flip"].Value.ToLower();
							if (0 < match.Groups["rotate"].Value.Length)
							{
								if (int.TryParse(match.Groups["rotate"].Value, out var value))
								{
									rotateDegrees = value % 360;
									switch (rotateDegrees)
									{
										case 0:
										case 90:
										case 180:
										case 270:
											error = false;
											break;
									}
								}
							}
							else
							{
								error = false;
							}
						}
					}
					if (error)
					{
						Result(17, "回転角度と反転方向の指定が間違っています。 '{0}'", sw[SWITCH_ROTATE_FLIP][0]);
						return;
					}
					// Maps each angle and flip letter to a single GDI+ RotateFlipType, which
					// rotates clockwise first and then flips horizontally. A y flip is written as
					// a further 180-degree turn plus an x flip, because together they mirror the
					// image vertically. Example: 0 with y becomes Rotate180FlipX, and 90 with y
					// becomes Rotate270FlipX.
					var rotateFlipTypes = new Dictionary<int, RotateFlipTypeValue>()
					{
						{
							 0,
							 new RotateFlipTypeValue()
							{
								None = RotateFlipType.RotateNoneFlipNone,
								X = RotateFlipType.RotateNoneFlipX,
								Y = RotateFlipType.Rotate180FlipX,
							}
						},
						{
							 90,
							 new RotateFlipTypeValue()
							{
								None = RotateFlipType.Rotate90FlipNone,
								X = RotateFlipType.Rotate90FlipX,
								Y = RotateFlipType.Rotate270FlipX,
							}
						},
						{
							 180,
							 new RotateFlipTypeValue()
							{
								None = RotateFlipType.Rotate180FlipNone,
								X = RotateFlipType.Rotate180FlipX,
								Y = RotateFlipType.RotateNoneFlipX,
							}
						},
						{
							 270,
							 new RotateFlipTypeValue()
							{
								None = RotateFlipType.Rotate270FlipNone,
								X = RotateFlipType.Rotate270FlipX,
								Y = RotateFlipType.Rotate90FlipX,
							}
						},
					};
					// After the checks above, rotateDegrees is one of the four keys here. A flip
					// value other than x or y is only the empty string, which selects the None
					// entry.
					if (rotateFlipTypes.ContainsKey(rotateDegrees))
					{
						switch (flipDirection)
						{
							case "x":
								rotateFlipType = rotateFlipTypes[rotateDegrees].X;
								break;

							case "y":
								rotateFlipType = rotateFlipTypes[rotateDegrees].Y;
								break;

							default:
								rotateFlipType = rotateFlipTypes[rotateDegrees].None;
								break;
						}
					}
					if (debug)
					{
						debugLog.WriteLine("パラメーター 回転角度と反転方向");
						debugLog.WriteLine("");
						debugLog.WriteLine("rotate [{0}]", rotateDegrees);
						debugLog.WriteLine("flip   [{0}]", flipDirection);
						debugLog.WriteLine("");
					}
				}

				// Padding and margin share the four-direction syntax. Conversion to pixels waits
				// until the frame loop, because percent and physical units depend on each frame's
				// size and working resolution.
				var paddingValue = new FourDirectionsValue();
				if (sw.ContainsKey(SWITCH_PADDING))
				{
					if (sw[SWITCH_PADDING].Count == 0)
					{
						sw[SWITCH_PADDING].Add("");
					}
					try
					{
						paddingValue.Parse(sw[SWITCH_PADDING][0]);
						if (debug)
						{
							debugLog.WriteLine("パラメーター パディング");
							debugLog.WriteLine("");
							debugLog.WriteLine("top");
							debugLog.WriteLine("  value [{0}]", paddingValue.Top.Value);
							debugLog.WriteLine("  unit  [{0}]", paddingValue.Top.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("right");
							debugLog.WriteLine("  value [{0}]", paddingValue.Right.Value);
							debugLog.WriteLine("  unit  [{0}]", paddingValue.Right.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("bottom");
							debugLog.WriteLine("  value [{0}]", paddingValue.Bottom.Value);
							debugLog.WriteLine("  unit  [{0}]", paddingValue.Bottom.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("left");
							debugLog.WriteLine("  value [{0}]", paddingValue.Left.Value);
							debugLog.WriteLine("  unit  [{0}]", paddingValue.Left.Unit);
							debugLog.WriteLine("");
						}
					}
					catch
					{
						Result(18, "パディングの指定が間違っています。 '{0}'", sw[SWITCH_PADDING][0]);
						return;
					}
				}

				var marginValue = new FourDirectionsValue();
				if (sw.ContainsKey(SWITCH_MARGIN))
				{
					if (sw[SWITCH_MARGIN].Count == 0)
					{
						sw[SWITCH_MARGIN].Add("");
					}
					try
					{
						marginValue.Parse(sw[SWITCH_MARGIN][0]);
						if (debug)
						{
							debugLog.WriteLine("パラメーター マージン");
							debugLog.WriteLine("");
							debugLog.WriteLine("top");
							debugLog.WriteLine("  value [{0}]", marginValue.Top.Value);
							debugLog.WriteLine("  unit  [{0}]", marginValue.Top.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("right");
							debugLog.WriteLine("  value [{0}]", marginValue.Right.Value);
							debugLog.WriteLine("  unit  [{0}]", marginValue.Right.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("bottom");
							debugLog.WriteLine("  value [{0}]", marginValue.Bottom.Value);
							debugLog.WriteLine("  unit  [{0}]", marginValue.Bottom.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("left");
							debugLog.WriteLine("  value [{0}]", marginValue.Left.Value);
							debugLog.WriteLine("  unit  [{0}]", marginValue.Left.Unit);
							debugLog.WriteLine("");
						}
					}
					catch
					{
						Result(19, "マージンの指定が間違っています。 '{0}'", sw[SWITCH_MARGIN][0]);
						return;
					}
				}

				// Background size takes either width,height or a paper size with an orientation;
				// SizeValue.Parse decides which form was given. Any exception is code 20.
				var backgroundSize = new SizeValue();
				if (sw.ContainsKey(SWITCH_BACKGROUND_SIZE))
				{
					if (sw[SWITCH_BACKGROUND_SIZE].Count == 0)
					{
						sw[SWITCH_BACKGROUND_SIZE].Add("");
					}
					try
					{
						backgroundSize.Parse(sw[SWITCH_BACKGROUND_SIZE][0]);
						if (debug)
						{
							debugLog.WriteLine("パラメーター 背景サイズ");
							debugLog.WriteLine("");
							debugLog.WriteLine("幅");
							debugLog.WriteLine("  value [{0}]", backgroundSize.Width.Value);
							debugLog.WriteLine("  unit  [{0}]", backgroundSize.Width.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("高さ");
							debugLog.WriteLine("  value [{0}]", backgroundSize.Height.Value);
							debugLog.WriteLine("  unit  [{0}]", backgroundSize.Height.Unit);
							debugLog.WriteLine("");
						}
					}
					catch
					{
						Result(20, "背景サイズの指定が間違っています。 '{0}'", sw[SWITCH_BACKGROUND_SIZE][0]);
						return;
					}
				}
				// The background image path is only checked for existence here. The file itself is
				// opened again for every frame in the loop.
				var backgroundImageFileName = "";
				if (sw.ContainsKey(SWITCH_BACKGROUND_IMAGE_FILENAME))
				{
					if ((0 < sw[SWITCH_BACKGROUND_IMAGE_FILENAME].Count) && (0 < sw[SWITCH_BACKGROUND_IMAGE_FILENAME][0].Length))
					{
						backgroundImageFileName = sw[SWITCH_BACKGROUND_IMAGE_FILENAME][0];
						if (!File.Exists(backgroundImageFileName))
						{
							Result(22, "背景画像ファイルが存在しません。 '{0}'", backgroundImageFileName);
							return;
						}
					}
					else
					{
						Result(21, "背景画像ファイルが指定されていません。");
						return;
					}
					if (debug)
					{
						debugLog.WriteLine("パラメーター 背景画像ファイル");
						debugLog.WriteLine("");
						debugLog.WriteLine("[{0}]", backgroundImageFileName);
						debugLog.WriteLine("");
					}
				}

				// Without -pp, pastePosition keeps its default, which the help describes as
				// top-left. The position is only used when a background size or background image
				// is given.
				var pastePosition = new PositionValue();
				if (sw.ContainsKey(SWITCH_PASTE_POSITION))
				{
					if (sw[SWITCH_PASTE_POSITION].Count == 0)
					{
						sw[SWITCH_PASTE_POSITION].Add("");
					}
					try
					{
						pastePosition.Parse(sw[SWITCH_PASTE_POSITION][0]);
						if (debug)
						{
							debugLog.WriteLine("パラメーター 貼り付け位置");
							debugLog.WriteLine("");
							debugLog.WriteLine("横");
							debugLog.WriteLine("  position [{0}]", pastePosition.HorizontalPosition);
							debugLog.WriteLine("  value    [{0}]", pastePosition.Horizontal.Value);
							debugLog.WriteLine("  unit     [{0}]", pastePosition.Horizontal.Unit);
							debugLog.WriteLine("");
							debugLog.WriteLine("縦");
							debugLog.WriteLine("  position [{0}]", pastePosition.VerticalPosition);
							debugLog.WriteLine("  value    [{0}]", pastePosition.Vertical.Value);
							debugLog.WriteLine("  unit     [{0}]", pastePosition.Vertical.Unit);
							debugLog.WriteLine("");
						}
					}
					catch
					{
						Result(23, "貼り付け位置の指定が間違っています。 '{0}'", sw[SWITCH_PASTE_POSITION][0]);
						return;
					}
				}

				// Accepts only unsigned decimal text such as 2 or 0.8. The regex rejects signs and
				// exponents before float.TryParse runs, and zero is rejected after it.
				var gammaCorrectionValue = GAMMA_VALUE_DEFAULT;
				if (sw.ContainsKey(SWITCH_GAMMA_CORRECTION))
				{
					if (sw[SWITCH_GAMMA_CORRECTION].Count == 0)
					{
						sw[SWITCH_GAMMA_CORRECTION].Add("");
					}
					var error = true;
					var match = Regex.Match(sw[SWITCH_GAMMA_CORRECTION][0], @"^(?<gammaValue>\d+(?:\.\d+)?)$");
					if (match.Success && float.TryParse(match.Groups["gammaValue"].Value, out gammaCorrectionValue) && (0 < gammaCorrectionValue))
					{
						error = false;
					}
					if (error)
					{
						Result(24, "ガンマ補正ガンマ値の指定が間違っています。 '{0}'", sw[SWITCH_GAMMA_CORRECTION][0]);
						return;
					}
					if (debug)
					{
						debugLog.WriteLine("パラメーター ガンマ補正 ガンマ値");
						debugLog.WriteLine("");
						debugLog.WriteLine("[{0}]", gammaCorrectionValue);
						debugLog.WriteLine("");
					}
				}

				// FloydSteinbergDithering is only a default: colour reduction runs only when its
				// switch is present. Names are compared after ToLower, so full names, short names
				// and the Japanese names are all accepted in any letter case.
				var colorReductionAlgorithm = ColorReductionAlgorithm.FloydSteinbergDithering;
				if (sw.ContainsKey(SWITCH_COLOR_REDUCTION_ALGORITHM))
				{
					if (sw[SWITCH_COLOR_REDUCTION_ALGORITHM].Count == 0)
					{
						sw[SWITCH_COLOR_REDUCTION_ALGORITHM].Add("");
					}
					var colorReductionAlgorithmArg = sw[SWITCH_COLOR_REDUCTION_ALGORITHM][0].ToLower();
					switch (colorReductionAlgorithmArg)
					{
						case "ordereddithering":
						case "ordered":
						case "od":
						case "オーダードディザリング":
						case "オーダード":
							colorReductionAlgorithm = ColorReductionAlgorithm.OrderedDithering;
							break;

						case "floydsteinbergdithering":
						case "floydsteinberg":
						case "fsd":
						case "フロイドスタインバーグディザリング":
						case "フロイドスタインバーグ":
							colorReductionAlgorithm = ColorReductionAlgorithm.FloydSteinbergDithering;
							break;

						case "sierralitedithering":
						case "sierralite":
						case "sld":
						case "シエラライトディザリング":
						case "シエラライト":
							colorReductionAlgorithm = ColorReductionAlgorithm.SierraLiteDithering;
							break;

						case "stuckidithering":
						case "stucki":
						case "sd":
						case "スタッキーディザリング":
						case "スタッキー":
							colorReductionAlgorithm = ColorReductionAlgorithm.StuckiDithering;
							break;

						case "atkinsondithering":
						case "atkinson":
						case "ad":
						case "アトキンソンディザリング":
						case "アトキンソン":
							colorReductionAlgorithm = ColorReductionAlgorithm.AtkinsonDithering;
							break;

						default:
							Result(25, "減色アルゴリズムの指定が間違っています。 '{0}'", sw[SWITCH_COLOR_REDUCTION_ALGORITHM][0]);
							return;
					}
					if (debug)
					{
						debugLog.WriteLine("パラメーター 減色アルゴリズム");
						debugLog.WriteLine("");
						debugLog.WriteLine("[{0}]", colorReductionAlgorithm);
						debugLog.WriteLine("");
					}
				}

				// ErrorDiffusionDithering is the default, but binarisation also runs only when its
				// switch is given. SetThreshold is carried out inside the grayscale step through
				// ImageAttributes; the other three algorithms are done pixel by pixel in the
				// binarisation step.
				var binarizationAlgorithm = BinarizationAlgorithm.ErrorDiffusionDithering;
				if (sw.ContainsKey(SWITCH_BINARIZATION_ALGORITHM))
				{
					if (sw[SWITCH_BINARIZATION_ALGORITHM].Count == 0)
					{
						sw[SWITCH_BINARIZATION_ALGORITHM].Add("");
					}
					var binarizationAlgorithmArg = sw[SWITCH_BINARIZATION_ALGORITHM][0].ToLower();
					switch (binarizationAlgorithmArg)
					{
						case "setthreshold":
						case "st":
						case "閾値":
						case "閾値設定":
						case "しきい値":
						case "しきい値設定":
							binarizationAlgorithm = BinarizationAlgorithm.SetThreshold;
							break;

						case "randomdithering":
						case "random":
						case "rd":
						case "ランダム":
						case "ランダムディザリング":
							binarizationAlgorithm = BinarizationAlgorithm.RandomDithering;
							break;

						case "ordereddithering":
						case "ordered":
						case "od":
						case "オーダードディザリング":
						case "オーダード":
							binarizationAlgorithm = BinarizationAlgorithm.OrderedDithering;
							break;

						case "errordiffusiondithering":
						case "errordiffusion":
						case "edd":
						case "誤差拡散":
						case "誤差拡散法":
							binarizationAlgorithm = BinarizationAlgorithm.ErrorDiffusionDithering;
							break;

						default:
							Result(26, "2値化アルゴリズムの指定が間違っています。 '{0}'", sw[SWITCH_BINARIZATION_ALGORITHM][0]);
							return;
					}
					if (debug)
					{
						debugLog.WriteLine("パラメーター 2値化アルゴリズム");
						debugLog.WriteLine("");
						debugLog.WriteLine("[{0}]", binarizationAlgorithm);
						debugLog.WriteLine("");
					}
				}

				// The threshold must lie in 0 to 1 inclusive, and is read only when the algorithm
				// is SetThreshold.
				var binarizationThreshold = BINARIZATION_THRESHOLD_DEFAULT;
				if (sw.ContainsKey(SWITCH_BINARIZATION_THRESHOLD))
				{
					if (sw[SWITCH_BINARIZATION_THRESHOLD].Count == 0)
					{
						sw[SWITCH_BINARIZATION_THRESHOLD].Add("");
					}
					var error = true;
					var match = Regex.Match(sw[SWITCH_BINARIZATION_THRESHOLD][0], @"^(?<binarizationThreshold>\d+(?:\.\d+)?)$");
					if (match.Success && float.TryParse(match.Groups["binarizationThreshold"].Value, out binarizationThreshold) && ((0 <= binarizationThreshold) && (binarizationThreshold <= 1)))
					{
						error = false;
					}
					if (error)
					{
						Result(27, "2値化閾値の指定が間違っています。 '{0}'", sw[SWITCH_BINARIZATION_THRESHOLD][0]);
						return;
					}
					if (debug)
					{
						debugLog.WriteLine("パラメーター 2値化閾値");
						debugLog.WriteLine("");
						debugLog.WriteLine("[{0}]", binarizationThreshold);
						debugLog.WriteLine("");
					}
				}

				// The value is 24 even without -cd. Colour reduction reads it to choose between
				// the 1-bit path (value 1), two levels per channel (values below 8) and six levels
				// per channel (8 and above). The depth step maps the accepted values, 48 and 64
				// included, to pixel formats.
				var colorDepthValue = 24;
				if (sw.ContainsKey(SWITCH_COLOR_DEPTH))
				{
					if (sw[SWITCH_COLOR_DEPTH].Count == 0)
					{
						sw[SWITCH_COLOR_DEPTH].Add("");
					}
					var error = true;
					if (int.TryParse(sw[SWITCH_COLOR_DEPTH][0], out colorDepthValue))
					{
						switch (colorDepthValue)
						{
							case 1:
							case 4:
							case 8:
							case 16:
							case 24:
							case 32:
							case 48:
							case 64:
								error = false;
								break;
						}
					}
					if (error)
					{
						Result(28, "色深度の指定が間違っています。 '{0}'", sw[SWITCH_COLOR_DEPTH][0]);
						return;
					}
					if (debug)
					{
						debugLog.WriteLine("パラメーター 色深度");
						debugLog.WriteLine("");
						debugLog.WriteLine("[{0}]", colorDepthValue);
						debugLog.WriteLine("");
					}
				}

				// Quality accepts whole numbers from 0 to 100, and only the JPEG save reads it.
				var qualityValue = QUALITY_DEFAULT;
				if (sw.ContainsKey(SWITCH_QUALITY))
				{
					if (sw[SWITCH_QUALITY].Count == 0)
					{
						sw[SWITCH_QUALITY].Add("");
					}
					var error = true;
					var match = Regex.Match(sw[SWITCH_QUALITY][0], @"^(?<quality>\d+)$");
					if (match.Success && int.TryParse(match.Groups["quality"].Value, out qualityValue) && ((0 <= qualityValue) && (qualityValue <= 100)))
					{
						error = false;
					}
					if (error)
					{
						Result(29, "品質の指定が間違っています。 '{0}'", sw[SWITCH_QUALITY][0]);
						return;
					}
					if (debug)
					{
						debugLog.WriteLine("パラメーター 品質");
						debugLog.WriteLine("");
						debugLog.WriteLine("[{0}]", qualityValue);
						debugLog.WriteLine("");
					}
				}

				// CompressionRle is the default. ccitt4 and ccittt6 both map to CCITT4, and rle
				// and packbits both map to Rle. Whether the switch was given is kept separately,
				// because without it a TIFF input's own compression replaces this value.
				var encoderValueCompressionType = EncoderValue.CompressionRle;
				if (sw.ContainsKey(SWITCH_COMPRESSION))
				{
					if (sw[SWITCH_COMPRESSION].Count == 0)
					{
						sw[SWITCH_COMPRESSION].Add("");
					}
					var compressionArg = sw[SWITCH_COMPRESSION][0].ToLower();
					switch (compressionArg)
					{
						case "ccitt3":
							encoderValueCompressionType = EncoderValue.CompressionCCITT3;
							break;

						case "ccitt4":
						case "ccittt6":
							encoderValueCompressionType = EncoderValue.CompressionCCITT4;
							break;

						case "lzw":
							encoderValueCompressionType = EncoderValue.CompressionLZW;
							break;

						case "rle":
						case "packbits":
							encoderValueCompressionType = EncoderValue.CompressionRle;
							break;

						case "none":
							encoderValueCompressionType = EncoderValue.CompressionNone;
							break;

						default:
							Result(30, "圧縮形式の指定が間違っています。 '{0}'", sw[SWITCH_COMPRESSION][0]);
							return;
					}
					if (debug)
					{
						debugLog.WriteLine("パラメーター 圧縮形式");
						debugLog.WriteLine("");
						debugLog.WriteLine("[{0}]", encoderValueCompressionType);
						debugLog.WriteLine("");
					}
				}

				if (debug)
				{
					debugLog.ElapsedWriteLine("画像処理開始");
				}
				// Output state shared across all inputs and frames. outFrameIndex counts the pages
				// written so far and numbers the _N file names. outFsMultiFrame and
				// outBitmapMultiFrame hold the open multi-page TIFF until the final flush.
				// outPictureFileNames records the numbered files written so they can be removed.
				// outBitmapMultiFrameClosed turns true only after every input has finished.
				var outIsMultiFrame = false;
				var outIsIndexed = false;
				Stream outFsMultiFrame = null;
				Bitmap outBitmapMultiFrame = null;
				var outBitmapMultiFrameClosed = false;
				var outFrameIndex = 0;
				var outPictureFileNames = new List<string>();
				var outIsJpeg = outFormat == ImageFormat.Jpeg;
				// outDir joined with the name without its extension is the stem for numbered
				// outputs. Example: out/scan.tif becomes out/scan_1.tif, out/scan_2.tif and so on.
				var outPictureFileNameWithNoExt = Library.IO.Path.Combine(outDir, Path.GetFileNameWithoutExtension(outPictureFileName));
				var outPictureExt = Path.GetExtension(outPictureFileName);
				var splitPage = sw.ContainsKey(SWITCH_SPLIT_PAGE);
				var compression = sw.ContainsKey(SWITCH_COMPRESSION);
				var outputSingleFrame = sw.ContainsKey(SWITCH_OUTPUT_SINGLE_FRAME);
				var overwrite = sw.ContainsKey(SWITCH_OVERWRITE);

				try
				{
					var inFileIndex = 0;
					foreach (var inPictureFileName in inPictureFileNames)
					{
						if (debug)
						{
							debugLog.ElapsedWriteLine(separatorParent);
						}
						Stream inFs = null;
						// The lambda returns true only after the open succeeds, and inFs is
						// assigned only then. A null stream after Retry therefore means no attempt
						// succeeded, and the run stops with code 33.
						Library.Standard.Retry(() =>
						{
							try
							{
								inFs = new FileStream(inPictureFileName, FileMode.Open, FileAccess.Read);
								return (true);
							}
							catch (Exception)
							{
							}
							return (false);
						});
						if (inFs == null)
						{
							Result(33, "読み込みリトライ回数を超えました。指定された入力画像ファイルは読み込めませんでした。 '{0}'", inPictureFileName);
							if (debug)
							{
								debugLog.WriteLine("");
							}
							return;
						}
						// The stream stays open around all processing of this file, because a GDI+
						// Bitmap built from a stream needs that stream for as long as the bitmap
						// is in use.
						using (inFs)
						{
							Bitmap inBitmap = null;
							try
							{
								// A stream that GDI+ cannot decode raises ArgumentException, which
								// is reported as code 34. Other exceptions fall through to the
								// outer catch as code 99.
								inBitmap = new Bitmap(inFs);
								if (debug)
								{
									debugLog.ElapsedWriteLine("Input File index {0} 入力ビットマップ生成", inFileIndex);
								}
							}
							catch (ArgumentException)
							{
								Result(34, "指定された入力画像ファイルは画像として認識できません。 (対応していない画像フォーマット、画像ファイルではない、画像ファイルが壊れている、など) '{0}'", inPictureFileName);
								if (debug)
								{
									debugLog.WriteLine("");
								}
								return;
							}
							try
							{
								// A decodable image whose raw format the helper does not recognise
								// gives null here, which is code 31.
								var inFormat = GetImageFormatFromRawFormat(inBitmap.RawFormat);
								if (inFormat == null)
								{
									Result(31, "入力画像ファイルのフォーマットは対応していないフォーマットです。 '{0}'", inPictureFileName);
									if (debug)
									{
										debugLog.WriteLine("");
									}
									return;
								}
								if (debug)
								{
									debugLog.ElapsedWriteLine("Input File index {0} 入力画像フォーマット [{1}]", inFileIndex, inFormat.ToString().ToLower());
								}

								// Only the first frame dimension is used. Its frame count decides
								// how many pages this file contributes.
								var frameDimension = new FrameDimension(inBitmap.FrameDimensionsList[0]);
								if (debug)
								{
									debugLog.ElapsedWriteLine("Input File index {0} フレームディメンション取得", inFileIndex);
								}
								// The frame count later drives the per-frame loop. For
								// single-frame formats it is 1.
								var frameCount = inBitmap.GetFrameCount(frameDimension);
								if (debug)
								{
									debugLog.ElapsedWriteLine("Input File index {0} フレーム数取得 [{1}]", inFileIndex, frameCount);
								}

								// The output mode is decided once, before the first page is
								// written, from the number of input files and the first file's
								// frame count. Later files cannot change it.
								if (outFrameIndex <= 0)
								{
									// outIsIndexed: the run produces more than one page, from
									// several inputs, several frames or a page split, so output
									// names get an _N index and a failed run deletes its partial
									// files.
									outIsIndexed = (1 < inPictureFileNames.Count) || (1 < frameCount) || splitPage;
									// Only TIFF output can become one multi-page file, and -os
									// forces numbered single files instead.
									outIsMultiFrame = outIsIndexed && (outFormat == ImageFormat.Tiff) && !outputSingleFrame;
									if (debug)
									{
										if (outIsMultiFrame)
										{
											debugLog.WriteLine("マルチフレーム出力");
											debugLog.WriteLine("");
										}
										else if (outIsIndexed)
										{
											debugLog.WriteLine("インデックス付き出力");
											debugLog.WriteLine("");
										}
									}
								}

								// Each frame works on its own clone of the decoded input. The
								// steps below can then replace and dispose the working bitmap
								// while inBitmap stays intact for the next frame. The clone is
								// disposed in the finally at the end of the frame.
								for (var frameIndex = 0; frameIndex < frameCount; frameIndex++)
								{
									// bitmapChanged records whether any step has drawn a new
									// bitmap. The redraw before the colour-depth step runs only
									// when none has.
									var bitmapChanged = false;
									var bitmap = (Bitmap)inBitmap.Clone();
									if (debug)
									{
										debugLog.ElapsedWriteLine(separator);
										debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 入力ビットマップのクローンを画像処理ビットマップに設定", inFileIndex, frameIndex);
									}
									try
									{
										// Selecting the frame on the clone leaves inBitmap's own
										// active frame untouched.
										bitmap.SelectActiveFrame(frameDimension, frameIndex);
										if (debug)
										{
											debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} ビットマップをフレーム指定", inFileIndex, frameIndex);
										}

										if (debug)
										{
											debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} ビットマップの幅と高さ [{2}] [{3}]", inFileIndex, frameIndex, bitmap.Width, bitmap.Height);
										}
										// Three resolutions are kept. currBitmapResolutionValue is
										// the frame's own, outResolutionValue is the target from
										// -r, and workResolutionValue is the one every step uses
										// to turn mm, inch and percent into pixels.
										var currBitmapResolutionValue = new ResolutionValue(bitmap);
										var workResolutionValue = new ResolutionValue(currBitmapResolutionValue);
										var outResolutionValue = new ResolutionValue(resolutionValue);
										if (debug)
										{
											debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} ビットマップの解像度 [{2}] [{3}]", inFileIndex, frameIndex, currBitmapResolutionValue.Horizontal.Value, currBitmapResolutionValue.Vertical.Value);
										}
										if (sw.ContainsKey(SWITCH_RESOLUTION))
										{
											// A zero in -r means: derive that axis from the other,
											// using the input's ratio. Zero on both axes means:
											// keep the input resolution. Example: an input at 72 x
											// 96 dpi with -r 300,0 gives 300 x 400, since 300 * 96
											// / 72 = 400.
											if ((outResolutionValue.Horizontal.Value == 0) && (outResolutionValue.Vertical.Value == 0))
											{
												outResolutionValue.Set(currBitmapResolutionValue);
											}
											else if (outResolutionValue.Horizontal.Value == 0)
											{
												outResolutionValue.Horizontal.Value = (outResolutionValue.Vertical.Value * currBitmapResolutionValue.Horizontal.Value / currBitmapResolutionValue.Vertical.Value);
											}
											else if (outResolutionValue.Vertical.Value == 0)
											{
												outResolutionValue.Vertical.Value = (outResolutionValue.Horizontal.Value * currBitmapResolutionValue.Vertical.Value / currBitmapResolutionValue.Horizontal.Value);
											}
											// With timing Before, the target resolution drives
											// every unit conversion in this frame. With After, the
											// frame's own resolution is used and the target is
											// applied just before saving.
											if (setResolutionTimingType == SetResolutionTimingType.Before)
											{
												workResolutionValue.Set(outResolutionValue);
											}
										}
										if (debug)
										{
											debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 画像処理に使用する解像度 [{2}] [{3}]", inFileIndex, frameIndex, workResolutionValue.Horizontal.Value, workResolutionValue.Vertical.Value);
										}

										// The original pixel format is kept so it can be restored
										// at the end when -cd is not given, since many steps
										// switch indexed frames to 24-bit RGB.
										var pixelFormat = bitmap.PixelFormat;
										if (debug)
										{
											debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} ピクセルフォーマット [{2}]", inFileIndex, frameIndex, pixelFormat);
										}
										// Alpha in the input decides whether background fills are
										// drawn. Fills happen when the input has no alpha or when
										// the matching colour switch was given, so transparent
										// inputs stay transparent unless a colour is asked for.
										var inputBitmapPixelFormatAlpha = IsPixelFormatAlpha(pixelFormat);
										if (debug)
										{
											debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} アルファ情報を含むピクセルフォーマット [{2}]", inFileIndex, frameIndex, inputBitmapPixelFormatAlpha);
										}

										// For TIFF output without -c, a TIFF input's own
										// compression replaces the current value whenever the
										// helper returns a positive value. The variable is shared
										// by all frames and files, so a value taken from one frame
										// stays for later frames where the helper finds none.
										if (outFormat == ImageFormat.Tiff)
										{
											var hit = false;
											if ((inFormat == ImageFormat.Tiff) && !compression)
											{
												var encoderValueCompressionEx = GetCompressionEncoderValueFromTiffBitmap(bitmap);
												if (0 < (int)encoderValueCompressionEx)
												{
													encoderValueCompressionType = encoderValueCompressionEx;
													hit = true;
													if (debug)
													{
														debugLog.WriteLine("入力画像フォーマット、出力画像フォーマット、共にtiff && 圧縮形式が指定されていない");
														debugLog.WriteLine("");
														debugLog.WriteLine("入力画像の圧縮形式引き継ぎ [{0}]", encoderValueCompressionType);
														debugLog.WriteLine("");
													}
												}
											}
											if (!hit)
											{
												if (debug)
												{
													debugLog.WriteLine("出力画像フォーマット tiff 圧縮形式");
													debugLog.WriteLine("");
													debugLog.WriteLine("[{0}]", encoderValueCompressionType);
													debugLog.WriteLine("");
												}
											}
										}

										// outputEncodeType means a compression parameter is passed
										// to the TIFF save calls. With LZW, or for any non-TIFF
										// output, the save calls pass no compression parameter.
										var outputEncodeType = (outFormat == ImageFormat.Tiff) && (encoderValueCompressionType != EncoderValue.CompressionLZW);

										// The EXIF orientation is read from the frame's property
										// item and undone with one RotateFlip. GetPropertyItem
										// throws when the tag is missing; that and any other
										// failure here are ignored, leaving the frame as it was.
										if (sw.ContainsKey(SWITCH_EXIF_ORIENTATION))
										{
											try
											{
												var pi = bitmap.GetPropertyItem(PROPERTY_ID_EXIF_ORIENTATION);
												// The first two bytes of the tag value are read as a
												// 16-bit integer in the machine's byte order.
												var exifOrientation = (ExifOrientation)BitConverter.ToInt16(pi.Value, 0);
												var rotateFlip = RotateFlipType.RotateNoneFlipNone;
												switch (exifOrientation)
												{
													case ExifOrientation.MirrorHorizontal:
														rotateFlip = RotateFlipType.RotateNoneFlipX;
														break;

													case ExifOrientation.Rotate180:
														rotateFlip = RotateFlipType.Rotate180FlipNone;
														break;

													case ExifOrientation.MirrorVertical:
														rotateFlip = RotateFlipType.Rotate180FlipX;
														break;

													case ExifOrientation.MirrorHorizontalAndRotate270Clockwise:
														rotateFlip = RotateFlipType.Rotate270FlipX;
														break;

													case ExifOrientation.Rotate90Clockwise:
														rotateFlip = RotateFlipType.Rotate90FlipNone;
														break;

													case ExifOrientation.MirrorHorizontalAndRotate90Clockwise:
														rotateFlip = RotateFlipType.Rotate90FlipX;
														break;

													case ExifOrientation.Rotate270Clockwise:
														rotateFlip = RotateFlipType.Rotate270FlipNone;
														break;

													case ExifOrientation.Normal:
													default:
														break;
												}
												if (rotateFlip != RotateFlipType.RotateNoneFlipNone)
												{
													bitmap.RotateFlip(rotateFlip);
													// After physically rotating, the tag is reset to
													// Normal, so viewers don't apply the rotation a
													// second time.
													pi.Value = BitConverter.GetBytes((short)ExifOrientation.Normal);
													bitmap.SetPropertyItem(pi);
												}
											}
											catch
											{
												// ignored
											}
											if (debug)
											{
												debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 画像の向きを判定して調整", inFileIndex, frameIndex);
											}
										}

										// Cropping: -tm takes priority over -t. Both are turned
										// into a left, top, width and height in pixels, and the
										// requested width and height are also kept in
										// trimmingExtentsPixel before any clamping.
										if (sw.ContainsKey(SWITCH_TRIMMING) || sw.ContainsKey(SWITCH_TRIMMING_MARGIN))
										{
											var trimmingPositionPixel = new PositionValue(
												PositionValue.HorizontalPositionType.Left,
												0,
												LengthValue.UnitType.Pixel,
												PositionValue.VerticalPositionType.Top,
												0,
												LengthValue.UnitType.Pixel
											);
											var trimmingSizePixel = new SizeValue(
												0,
												LengthValue.UnitType.Pixel,
												0,
												LengthValue.UnitType.Pixel
											);
											var trimmingExtentsPixel = new SizeValue(
												0,
												LengthValue.UnitType.Pixel,
												0,
												LengthValue.UnitType.Pixel
											);
											if (sw.ContainsKey(SWITCH_TRIMMING_MARGIN))
											{
												// Margins are cut from each side. Example: a 1000 x
												// 800 frame with -tm 100,50 (top and bottom 100,
												// left and right 50) gives left 50, top 100, width
												// 900 and height 600.
												trimmingMarginValue.SetParameterForPixel(workResolutionValue, bitmap);
												trimmingPositionPixel.Horizontal.Value = trimmingMarginValue.Left.ToPixel();
												trimmingPositionPixel.Vertical.Value = trimmingMarginValue.Top.ToPixel();
												trimmingSizePixel.Width.Value = trimmingExtentsPixel.Width.Value = bitmap.Width - trimmingMarginValue.Right.ToPixel() - trimmingMarginValue.Left.ToPixel();
												trimmingSizePixel.Height.Value = trimmingExtentsPixel.Height.Value = bitmap.Height - trimmingMarginValue.Top.ToPixel() - trimmingMarginValue.Bottom.ToPixel();
												if (debug)
												{
													debugLog.WriteLine("マージンを通常のトリミング範囲(左、上、幅、高さ)に調整しつつピクセルに変換");
													debugLog.WriteLine("");
													debugLog.WriteLine("左");
													debugLog.WriteLine("  {0} = {1} {2}", trimmingPositionPixel.Horizontal.Value, trimmingMarginValue.Left.Value, trimmingMarginValue.Left.Unit);
													debugLog.WriteLine("");
													debugLog.WriteLine("上");
													debugLog.WriteLine("  {0} = {1} {2}", trimmingPositionPixel.Vertical.Value, trimmingMarginValue.Top.Value, trimmingMarginValue.Top.Unit);
													debugLog.WriteLine("");
													debugLog.WriteLine("幅");
													debugLog.WriteLine("  {0} = {1} - {2} {3} - {4} {5}", trimmingSizePixel.Width.Value, bitmap.Width, trimmingMarginValue.Right.Value, trimmingMarginValue.Right.Unit, trimmingMarginValue.Left.Value, trimmingMarginValue.Left.Unit);
													debugLog.WriteLine("");
													debugLog.WriteLine("高さ");
													debugLog.WriteLine("  {0} = {1} - {2} {3} - {4} {5}", trimmingSizePixel.Height.Value, bitmap.Height, trimmingMarginValue.Top.Value, trimmingMarginValue.Top.Unit, trimmingMarginValue.Bottom.Value, trimmingMarginValue.Bottom.Unit);
													debugLog.WriteLine("");
												}
											}
											else
											{
												// -t values are converted with the same working
												// resolution and frame, so mm, inch and percent
												// values resolve against the current frame.
												trimmingPosition.SetParameterForPixel(workResolutionValue, bitmap);
												trimmingSize.SetParameterForPixel(workResolutionValue, bitmap);
												trimmingPositionPixel.Horizontal.Value = trimmingPosition.Horizontal.ToPixel();
												trimmingPositionPixel.Vertical.Value = trimmingPosition.Vertical.ToPixel();
												trimmingSizePixel.Width.Value = trimmingExtentsPixel.Width.Value = trimmingSize.Width.ToPixel();
												trimmingSizePixel.Height.Value = trimmingExtentsPixel.Height.Value = trimmingSize.Height.ToPixel();
												if (debug)
												{
													debugLog.WriteLine("トリミング範囲をピクセルに変換");
													debugLog.WriteLine("");
													debugLog.WriteLine("左");
													debugLog.WriteLine("  {0} = {1} {2}", trimmingPositionPixel.Horizontal.Value, trimmingPosition.Horizontal.Value, trimmingPosition.Horizontal.Unit);
													debugLog.WriteLine("");
													debugLog.WriteLine("上");
													debugLog.WriteLine("  {0} = {1} {2}", trimmingPositionPixel.Vertical.Value, trimmingPosition.Vertical.Value, trimmingPosition.Vertical.Unit);
													debugLog.WriteLine("");
													debugLog.WriteLine("幅");
													debugLog.WriteLine("  {0} = {1} {2}", trimmingSizePixel.Width.Value, trimmingSize.Width.Value, trimmingSize.Width.Unit);
													debugLog.WriteLine("");
													debugLog.WriteLine("高さ");
													debugLog.WriteLine("  {0} = {1} {2}", trimmingSizePixel.Height.Value, trimmingSize.Height.Value, trimmingSize.Height.Unit);
													debugLog.WriteLine("");
												}
											}

											// Width and height are clamped so the crop ends at the
											// image edge. trimmingExtentsPixel keeps the requested
											// size, so a crop that is fully outside the image can
											// still produce a blank canvas of that size.
											if (bitmap.Width < (trimmingPositionPixel.Horizontal.Value + trimmingSizePixel.Width.Value))
											{
												// Example: a 1000-pixel-wide frame with left 900 and
												// width 200 clamps the width to 100. With left 1200
												// it becomes -200, an empty range.
												trimmingSizePixel.Width.Value = bitmap.Width - trimmingPositionPixel.Horizontal.Value;
											}
											if (bitmap.Height < (trimmingPositionPixel.Vertical.Value + trimmingSizePixel.Height.Value))
											{
												trimmingSizePixel.Height.Value = bitmap.Height - trimmingPositionPixel.Vertical.Value;
											}

											// isTrimmingRange means some part of the crop lies
											// inside the frame. isTrimmingExtentsPixel means the
											// requested size is positive. Example: left 1200,
											// width 200 on a 1000-pixel-wide frame gives an empty
											// range but positive extents, which produces a blank
											// canvas 200 pixels wide.
											var isTrimmingRange = (0 < trimmingSizePixel.Width.Value) && (0 < trimmingSizePixel.Height.Value);
											var isTrimmingExtentsPixel = (0 < trimmingExtentsPixel.Width.Value) && (0 < trimmingExtentsPixel.Height.Value);
											var backgroundBrush = brushes[SWITCH_BACKGROUND_COLOR];
											var drawBackgroundColor = !inputBitmapPixelFormatAlpha || sw.ContainsKey(SWITCH_BACKGROUND_COLOR);
											if (debug)
											{
												debugLog.WriteLine("トリミング");
												debugLog.WriteLine("");
												debugLog.WriteLine("{0}, {1}, {2}, {3}", trimmingPositionPixel.Horizontal.Value, trimmingPositionPixel.Vertical.Value, trimmingSizePixel.Width.Value, trimmingSizePixel.Height.Value);
												debugLog.WriteLine("");
												if (drawBackgroundColor)
												{
													debugLog.WriteLine("アルファ情報を含むピクセルフォーマットではない、または、背景色が指定されている → 背景色を描画");
													debugLog.WriteLine("");
													var backgroundColor = ((SolidBrush)backgroundBrush).Color;
													debugLog.WriteLine("背景色");
													debugLog.WriteLine("  R: [0x{0:x2}]", backgroundColor.R);
													debugLog.WriteLine("  G: [0x{0:x2}]", backgroundColor.G);
													debugLog.WriteLine("  B: [0x{0:x2}]", backgroundColor.B);
													debugLog.WriteLine("");
												}
												debugLog.WriteLine("背景サイズ");
												debugLog.WriteLine("  {0}, {1}", trimmingExtentsPixel.Width.Value, trimmingExtentsPixel.Height.Value);
												debugLog.WriteLine("");
												if (isTrimmingExtentsPixel && !isTrimmingRange)
												{
													debugLog.WriteLine("トリミング範囲が完全に画像の外 (背景色のみの画像となる)");
													debugLog.WriteLine("");
												}
											}
											// A crop that covers exactly the whole frame after
											// rounding is skipped. The frame then keeps its pixel
											// format and property items, and bitmapChanged is not
											// set.
											if ((trimmingPositionPixel.Horizontal.ToRoundInt() == 0) && (trimmingPositionPixel.Vertical.ToRoundInt() == 0) && (trimmingSizePixel.Width.ToRoundInt() == bitmap.Width) && (trimmingSizePixel.Height.ToRoundInt() == bitmap.Height))
											{
												if (debug)
												{
													debugLog.WriteLine("トリミングしても変化は無いのでトリミングは行わない");
													debugLog.WriteLine("");
												}
											}
											else
											{
												// Code 35 is reported when the requested width or
												// height is zero or negative, for example when -tm
												// margins add up to more than the frame.
												if (!isTrimmingExtentsPixel)
												{
													Result(35, "トリミング範囲が存在しません。 (トリミング範囲の幅または高さがマイナス値)");
													if (debug)
													{
														debugLog.WriteLine("");
													}
													return;
												}
												using (var bb = bitmap)
												{
													if (isTrimmingRange)
													{
														// The position is rounded and the size floored, so a
														// fractional size is cut down rather than rounded
														// up. This path leaves bitmapChanged unset, so the
														// redraw before the depth step can still run for
														// this frame.
														bitmap = bb.Clone(new Rectangle(trimmingPositionPixel.Horizontal.ToRoundInt(), trimmingPositionPixel.Vertical.ToRoundInt(), trimmingSizePixel.Width.ToFloorInt(), trimmingSizePixel.Height.ToFloorInt()), bb.PixelFormat);
													}
													else
													{
														// Graphics.FromImage cannot draw on indexed formats,
														// so an indexed frame gets a 24-bit RGB canvas.
														// Every later step that draws a new bitmap repeats
														// the same choice.
														var pf = IsPixelFormatIndexed(bitmap.PixelFormat) ? PixelFormat.Format24bppRgb : bitmap.PixelFormat;
														bitmap = new Bitmap(trimmingExtentsPixel.Width.ToRoundInt(), trimmingExtentsPixel.Height.ToRoundInt(), pf);
														if (drawBackgroundColor)
														{
															using (var graphics = Graphics.FromImage(bitmap))
															{
																graphics.FillRectangle(backgroundBrush, 0, 0, trimmingExtentsPixel.Width.ToRoundInt(), trimmingExtentsPixel.Height.ToRoundInt());
															}
														}
														bitmapChanged = true;
													}
												}
											}
											if (debug)
											{
												debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} トリミング", inFileIndex, frameIndex);
											}
										}

										// Resizing runs when -s or either of the width and height
										// switches is given. The new size is converted to pixels
										// against the current frame, which is already cropped.
										if (sw.ContainsKey(SWITCH_SIZE) || sw.ContainsKey(SWITCH_WIDTH) || sw.ContainsKey(SWITCH_HEIGHT))
										{
											var sizeValuePixel = new SizeValue(
												0,
												LengthValue.UnitType.Pixel,
												0,
												LengthValue.UnitType.Pixel
											);
											// Percent values resolve against the current frame, so
											// -s 50% halves whatever size the crop left.
											sizeValue.SetParameterForPixel(workResolutionValue, bitmap);
											if (sw.ContainsKey(SWITCH_SIZE))
											{
												sizeValuePixel.Width.Value = sizeValue.Width.ToPixel();
												sizeValuePixel.Height.Value = sizeValue.Height.ToPixel();
												if (debug)
												{
													debugLog.WriteLine("幅と高さをピクセルに変換");
													debugLog.WriteLine("");
													debugLog.WriteLine("幅");
													debugLog.WriteLine("  {0} = {1} {2}", sizeValuePixel.Width.Value, sizeValue.Width.Value, sizeValue.Width.Unit);
													debugLog.WriteLine("高さ");
													debugLog.WriteLine("  {0} = {1} {2}", sizeValuePixel.Height.Value, sizeValue.Height.Value, sizeValue.Height.Unit);
													debugLog.WriteLine("");
												}
											}
											else
											{
												if (sw.ContainsKey(SWITCH_WIDTH))
												{
													sizeValuePixel.Width.Value = sizeValue.Width.ToPixel();
													if (debug)
													{
														debugLog.WriteLine("幅をピクセルに変換");
														debugLog.WriteLine("");
														debugLog.WriteLine("幅");
														debugLog.WriteLine("  {0} = {1} {2}", sizeValuePixel.Width.Value, sizeValue.Width.Value, sizeValue.Width.Unit);
														debugLog.WriteLine("");
													}
												}
												if (sw.ContainsKey(SWITCH_HEIGHT))
												{
													sizeValuePixel.Height.Value = sizeValue.Height.ToPixel();
													if (debug)
													{
														debugLog.WriteLine("高さをピクセルに変換");
														debugLog.WriteLine("");
														debugLog.WriteLine("高さ");
														debugLog.WriteLine("  {0} = {1} {2}", sizeValuePixel.Height.Value, sizeValue.Height.Value, sizeValue.Height.Unit);
														debugLog.WriteLine("");
													}
												}
											}

											// When both sides convert to zero pixels, the current
											// size is used for both, so no resize happens.
											if ((sizeValuePixel.Width.ToRoundInt() == 0) && (sizeValuePixel.Height.ToRoundInt() == 0))
											{
												sizeValuePixel.Width.Value = bitmap.Width;
												sizeValuePixel.Height.Value = bitmap.Height;
											}
											if ((0 < sizeValuePixel.Width.ToRoundInt()) && (0 < sizeValuePixel.Height.ToRoundInt()))
											{
												// -awh treats the two values as long side and short
												// side. Example: a 3000 x 4000 portrait frame with
												// 600,400 has a tall frame and a wide request, so
												// the values are swapped to 400 x 600.
												if (sw.ContainsKey(SWITCH_AUTO_WIDTH_HEIGHT))
												{
													var bitmapLongSide = bitmap.Height < bitmap.Width;
													var sizeLongSide = sizeValuePixel.Height.Value < sizeValuePixel.Width.Value;
													if (bitmapLongSide != sizeLongSide)
													{
														sizeValuePixel.Width.Swap(sizeValuePixel.Height);
														if (debug)
														{
															debugLog.WriteLine("幅と高さを長い辺と短い辺に切り替え");
															debugLog.WriteLine("");
															debugLog.WriteLine("{0}, {1} → {2}, {3}", sizeValuePixel.Height.Value, sizeValuePixel.Width.Value, sizeValuePixel.Width.Value, sizeValuePixel.Height.Value);
															debugLog.WriteLine("");
														}
													}
													else
													{
														if (debug)
														{
															debugLog.WriteLine("幅と高さを長い辺と短い辺に切り替え");
															debugLog.WriteLine("");
															debugLog.WriteLine("そのまま");
															debugLog.WriteLine("");
														}
													}
												}
												// -fa compares the physical size of the frame with
												// the requested size along each axis and keeps the
												// tighter fit. The looser side is set to -1, so the
												// aspect step below derives it. Example: 4000 x 3000
												// at equal resolutions into 600,600 gives ratios
												// 6.67 and 5; the height is derived as 600 / 4000 *
												// 3000 = 450.
												if (sw.ContainsKey(SWITCH_FIX_ASPECT))
												{
													var zoomRatio = bitmap.Width / currBitmapResolutionValue.Horizontal.Value / (sizeValuePixel.Width.Value / workResolutionValue.Horizontal.Value);
													if (bitmap.Height / currBitmapResolutionValue.Vertical.Value / (sizeValuePixel.Height.Value / workResolutionValue.Vertical.Value) < zoomRatio)
													{
														sizeValuePixel.Height.Value = -1;
													}
													else
													{
														sizeValuePixel.Width.Value = -1;
													}
													if (debug)
													{
														debugLog.WriteLine("アスペクト比維持で指定された幅と高さに収まるように自動調整");
														debugLog.WriteLine("");
													}
												}
											}
											// A side of zero or less, whether unset or the -1 from
											// -fa, is derived from the other side with the frame's
											// aspect ratio. Example: a 200 x 200 frame with -s
											// 50,* gives width 50 and height 50 / 200 * 200 = 50.
											if (sizeValuePixel.Width.ToRoundInt() <= 0)
											{
												sizeValuePixel.Width.Value = sizeValuePixel.Height.Value / bitmap.Height * bitmap.Width;
												if (debug)
												{
													debugLog.WriteLine("アスペクト比維持で指定された幅に調整");
													debugLog.WriteLine("");
													debugLog.WriteLine("幅");
													debugLog.WriteLine("  {0} = {1} / {2} * {3}", sizeValuePixel.Width.Value, sizeValuePixel.Height.Value, bitmap.Height, bitmap.Width);
													debugLog.WriteLine("");
												}
											}
											if (sizeValuePixel.Height.ToRoundInt() <= 0)
											{
												sizeValuePixel.Height.Value = sizeValuePixel.Width.Value / bitmap.Width * bitmap.Height;
												if (debug)
												{
													debugLog.WriteLine("アスペクト比維持で指定された高さに調整");
													debugLog.WriteLine("");
													debugLog.WriteLine("高さ");
													debugLog.WriteLine("  {0} = {1} / {2} * {3}", sizeValuePixel.Height.Value, sizeValuePixel.Width.Value, bitmap.Width, bitmap.Height);
													debugLog.WriteLine("");
												}
											}
											if (debug)
											{
												debugLog.WriteLine("リサイズ");
												debugLog.WriteLine("");
												debugLog.WriteLine("{0}, {1} → {2}, {3}", bitmap.Width, bitmap.Height, sizeValuePixel.Width.Value, sizeValuePixel.Height.Value);
												debugLog.WriteLine("");
											}

											// The comparison uses rounded pixels, so a requested
											// size that rounds to the current size leaves the
											// frame untouched.
											if ((sizeValuePixel.Width.ToRoundInt() == bitmap.Width) && (sizeValuePixel.Height.ToRoundInt() == bitmap.Height))
											{
												if (debug)
												{
													debugLog.WriteLine("リサイズするサイズが入力画像のサイズと同一なのでリサイズは行わない");
													debugLog.WriteLine("");
												}
											}
											else
											{
												// The whole frame is drawn, scaled, into a new
												// bitmap of the target size with bicubic,
												// high-quality settings. The old bitmap is disposed
												// when the using block ends.
												var pf = IsPixelFormatIndexed(bitmap.PixelFormat) ? PixelFormat.Format24bppRgb : bitmap.PixelFormat;
												using (var b = bitmap)
												{
													bitmap = new Bitmap(sizeValuePixel.Width.ToRoundInt(), sizeValuePixel.Height.ToRoundInt(), pf);
													using (var graphics = Graphics.FromImage(bitmap))
													{
														graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
														graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
														graphics.CompositingQuality = CompositingQuality.HighQuality;
														graphics.DrawImage(b, 0, 0, sizeValuePixel.Width.ToRoundInt(), sizeValuePixel.Height.ToRoundInt());
													}
												}
												bitmapChanged = true;
											}
											if (debug)
											{
												debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} リサイズ", inFileIndex, frameIndex);
											}
										}

										// rotateFlipType was settled while parsing;
										// RotateNoneFlipNone skips the call. RotateFlip changes
										// the bitmap in place, so bitmapChanged is not set here.
										if (sw.ContainsKey(SWITCH_ROTATE_FLIP))
										{
											if (rotateFlipType != RotateFlipType.RotateNoneFlipNone)
											{
												bitmap.RotateFlip(rotateFlipType);
											}
											if (debug)
											{
												debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 回転反転 [{2}]", inFileIndex, frameIndex, rotateFlipType);
											}
										}

										// Padding keeps the canvas size and shrinks the frame into
										// the padded area, centred, with its aspect ratio
										// preserved.
										if (sw.ContainsKey(SWITCH_PADDING))
										{
											var imageSizePixel = new SizeValue(
												0,
												LengthValue.UnitType.Pixel,
												0,
												LengthValue.UnitType.Pixel
											);
											var paddingSizePixel = new SizeValue(
												0,
												LengthValue.UnitType.Pixel,
												0,
												LengthValue.UnitType.Pixel
											);
											var pastePositionPixel = new PositionValue(
												PositionValue.HorizontalPositionType.Left,
												0,
												LengthValue.UnitType.Pixel,
												PositionValue.VerticalPositionType.Top,
												0,
												LengthValue.UnitType.Pixel
											);
											paddingValue.SetParameterForPixel(workResolutionValue, bitmap);
											// Both sizes start as the inner area left after
											// padding. One side of imageSizePixel is then reduced
											// to keep the frame's aspect ratio.
											paddingSizePixel.Width.Value = imageSizePixel.Width.Value = bitmap.Width - paddingValue.Left.ToPixel() - paddingValue.Right.ToPixel();
											paddingSizePixel.Height.Value = imageSizePixel.Height.Value = bitmap.Height - paddingValue.Top.ToPixel() - paddingValue.Bottom.ToPixel();
											// The physical shrink needed along each axis is
											// compared, and the axis that needs more shrinking
											// fixes the scale. Example: a 1000 x 500 frame with
											// padding 100 on all sides leaves 800 x 300 inside.
											// The height ratio 500 / 300 is larger than 1000 /
											// 800, so the width becomes 300 / 500 * 1000 = 600.
											var zoomRatio = bitmap.Width / currBitmapResolutionValue.Horizontal.Value / (paddingSizePixel.Width.Value / workResolutionValue.Horizontal.Value);
											if (bitmap.Height / currBitmapResolutionValue.Vertical.Value / (paddingSizePixel.Height.Value / workResolutionValue.Vertical.Value) < zoomRatio)
											{
												imageSizePixel.Height.Value = (imageSizePixel.Width.Value / bitmap.Width * bitmap.Height);
											}
											else
											{
												imageSizePixel.Width.Value = (imageSizePixel.Height.Value / bitmap.Height * bitmap.Width);
											}
											// The shrunken frame is centred in the inner area.
											// Continuing the example: x = 100 + (800 - 600) / 2 =
											// 200 and y = 100 + 0 = 100.
											pastePositionPixel.Horizontal.Value = paddingValue.Left.ToPixel() + (paddingSizePixel.Width.Value - imageSizePixel.Width.Value) / 2;
											pastePositionPixel.Vertical.Value = paddingValue.Top.ToPixel() + (paddingSizePixel.Height.Value - imageSizePixel.Height.Value) / 2;
											var backgroundBrush = brushes[SWITCH_BACKGROUND_COLOR_PADDING];
											var drawBackgroundColor = !inputBitmapPixelFormatAlpha || sw.ContainsKey(SWITCH_BACKGROUND_COLOR_PADDING);
											if (debug)
											{
												debugLog.WriteLine("パディング設定");
												debugLog.WriteLine("");
												debugLog.WriteLine("パディング");
												debugLog.WriteLine("  {0}, {1}, {2}, {3}", paddingValue.Top.ToPixel(), paddingValue.Right.ToPixel(), paddingValue.Bottom.ToPixel(), paddingValue.Left.ToPixel());
												debugLog.WriteLine("");
												if (drawBackgroundColor)
												{
													debugLog.WriteLine("アルファ情報を含むピクセルフォーマットではない、または、背景色が指定されている → 背景色を描画");
													debugLog.WriteLine("");
													var backgroundColor = ((SolidBrush)backgroundBrush).Color;
													debugLog.WriteLine("パディング背景色");
													debugLog.WriteLine("  R: [0x{0:x2}]", backgroundColor.R);
													debugLog.WriteLine("  G: [0x{0:x2}]", backgroundColor.G);
													debugLog.WriteLine("  B: [0x{0:x2}]", backgroundColor.B);
													debugLog.WriteLine("");
												}
												debugLog.WriteLine("画像サイズ");
												debugLog.WriteLine("  {0}, {1}", bitmap.Width, bitmap.Height);
												debugLog.WriteLine("");
												debugLog.WriteLine("貼り付け位置");
												debugLog.WriteLine("  {0}, {1}", pastePositionPixel.Horizontal.Value, pastePositionPixel.Vertical.Value);
												debugLog.WriteLine("");
												debugLog.WriteLine("パディング内部のサイズ");
												debugLog.WriteLine("  {0}, {1}", paddingSizePixel.Width.Value, paddingSizePixel.Height.Value);
												debugLog.WriteLine("");
												debugLog.WriteLine("縮小サイズ");
												debugLog.WriteLine("  {0}, {1}", imageSizePixel.Width.Value, imageSizePixel.Height.Value);
												debugLog.WriteLine("");
											}
											var pf = IsPixelFormatIndexed(bitmap.PixelFormat) ? PixelFormat.Format24bppRgb : bitmap.PixelFormat;
											using (var b = bitmap)
											{
												bitmap = new Bitmap(b.Width, b.Height, pf);
												using (var graphics = Graphics.FromImage(bitmap))
												{
													if (drawBackgroundColor)
													{
														graphics.FillRectangle(backgroundBrush, 0, 0, bitmap.Width, bitmap.Height);
													}
													// When the padding leaves no room, that is an inner
													// width or height that is not positive, only the
													// background is drawn, giving a plain canvas of the
													// original size.
													if ((0 < paddingSizePixel.Width.ToRoundInt()) && (0 < paddingSizePixel.Height.ToRoundInt()))
													{
														graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
														graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
														graphics.CompositingQuality = CompositingQuality.HighQuality;
														graphics.DrawImage(b, pastePositionPixel.Horizontal.ToRoundInt(), pastePositionPixel.Vertical.ToRoundInt(), imageSizePixel.Width.ToRoundInt(), imageSizePixel.Height.ToRoundInt());
													}
												}
											}
											bitmapChanged = true;
											if (debug)
											{
												debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} パディング設定", inFileIndex, frameIndex);
											}
										}

										// A margin grows the canvas by the margins and draws the
										// frame unscaled at the left and top offsets. Example: a
										// 600 x 400 frame with a 10-pixel margin becomes 620 x
										// 420, with the frame drawn at 10,10.
										if (sw.ContainsKey(SWITCH_MARGIN))
										{
											var imageSizePixel = new SizeValue(
												0,
												LengthValue.UnitType.Pixel,
												0,
												LengthValue.UnitType.Pixel
											);
											var pastePositionPixel = new PositionValue(
												PositionValue.HorizontalPositionType.Left,
												0,
												LengthValue.UnitType.Pixel,
												PositionValue.VerticalPositionType.Top,
												0,
												LengthValue.UnitType.Pixel
											);
											marginValue.SetParameterForPixel(workResolutionValue, bitmap);
											imageSizePixel.Width.Value = marginValue.Left.ToPixel() + bitmap.Width + marginValue.Right.ToPixel();
											imageSizePixel.Height.Value = marginValue.Top.ToPixel() + bitmap.Height + marginValue.Bottom.ToPixel();
											pastePositionPixel.Horizontal.Value = marginValue.Left.ToPixel();
											pastePositionPixel.Vertical.Value = marginValue.Top.ToPixel();
											var backgroundBrush = brushes[SWITCH_BACKGROUND_COLOR_MARGIN];
											var drawBackgroundColor = !inputBitmapPixelFormatAlpha || sw.ContainsKey(SWITCH_BACKGROUND_COLOR_MARGIN);
											if (debug)
											{
												debugLog.WriteLine("マージン設定");
												debugLog.WriteLine("");
												debugLog.WriteLine("マージン");
												debugLog.WriteLine("  {0}, {1}, {2}, {3}", marginValue.Top.ToPixel(), marginValue.Right.ToPixel(), marginValue.Bottom.ToPixel(), marginValue.Left.ToPixel());
												debugLog.WriteLine("");
												if (drawBackgroundColor)
												{
													debugLog.WriteLine("アルファ情報を含むピクセルフォーマットではない、または、背景色が指定されている → 背景色を描画");
													debugLog.WriteLine("");
													var backgroundColor = ((SolidBrush)backgroundBrush).Color;
													debugLog.WriteLine("マージン背景色");
													debugLog.WriteLine("  R: [0x{0:x2}]", backgroundColor.R);
													debugLog.WriteLine("  G: [0x{0:x2}]", backgroundColor.G);
													debugLog.WriteLine("  B: [0x{0:x2}]", backgroundColor.B);
													debugLog.WriteLine("");
												}
												debugLog.WriteLine("背景サイズ");
												debugLog.WriteLine("  {0}, {1}", imageSizePixel.Width.Value, imageSizePixel.Height.Value);
												debugLog.WriteLine("");
												debugLog.WriteLine("貼り付け位置");
												debugLog.WriteLine("  {0}, {1}", pastePositionPixel.Horizontal.Value, pastePositionPixel.Vertical.Value);
												debugLog.WriteLine("");
												debugLog.WriteLine("画像サイズ");
												debugLog.WriteLine("  {0}, {1}", bitmap.Width, bitmap.Height);
												debugLog.WriteLine("");
											}
											var pf = IsPixelFormatIndexed(bitmap.PixelFormat) ? PixelFormat.Format24bppRgb : bitmap.PixelFormat;
											using (var b = bitmap)
											{
												bitmap = new Bitmap(imageSizePixel.Width.ToRoundInt(), imageSizePixel.Height.ToRoundInt(), pf);
												using (var graphics = Graphics.FromImage(bitmap))
												{
													if (drawBackgroundColor)
													{
														graphics.FillRectangle(backgroundBrush, 0, 0, imageSizePixel.Width.ToRoundInt(), imageSizePixel.Height.ToRoundInt());
													}
													// The frame is drawn at its own pixel size, with no
													// scaling, at the margin offset.
													graphics.DrawImage(b, pastePositionPixel.Horizontal.ToRoundInt(), pastePositionPixel.Vertical.ToRoundInt(), b.Width, b.Height);
												}
											}
											bitmapChanged = true;
											if (debug)
											{
												debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} マージン設定", inFileIndex, frameIndex);
											}
										}

										// When both are given, the background image takes priority
										// over the background size because of the else-if below.
										// The background file is opened again for each frame, with
										// the same retry and the same two failure codes as the
										// input.
										if (sw.ContainsKey(SWITCH_BACKGROUND_IMAGE_FILENAME))
										{
											Stream backgroundImageFs = null;
											Library.Standard.Retry(() =>
											{
												try
												{
													backgroundImageFs = new FileStream(backgroundImageFileName, FileMode.Open, FileAccess.Read);
													return (true);
												}
												catch (Exception)
												{
												}
												return (false);
											});
											if (backgroundImageFs == null)
											{
												Result(36, "読み込みリトライ回数を超えました。指定された背景画像ファイルは読み込めませんでした。 '{0}'", backgroundImageFileName);
												if (debug)
												{
													debugLog.WriteLine("");
												}
												return;
											}
											using (backgroundImageFs)
											{
												Bitmap backgroundImage = null;
												try
												{
													// An undecodable background image gives
													// ArgumentException, which is reported as code 37.
													backgroundImage = new Bitmap(backgroundImageFs);
												}
												catch (ArgumentException)
												{
													Result(37, "指定された背景画像ファイルは画像として認識できません。 (対応していない画像フォーマット、画像ファイルではない、画像ファイルが壊れている、など) '{0}'", backgroundImageFileName);
													if (debug)
													{
														debugLog.WriteLine("");
													}
													return;
												}
												using (backgroundImage)
												{
													var pastePositionPixel = new PositionValue(
														PositionValue.HorizontalPositionType.Left,
														0,
														LengthValue.UnitType.Pixel,
														PositionValue.VerticalPositionType.Top,
														0,
														LengthValue.UnitType.Pixel
													);
													// The paste position is given both the background
													// and the frame before the pixel offsets are read,
													// so offsets from the right, from the bottom or
													// centred can be resolved against the two sizes.
													pastePosition.SetParameterForPixel(workResolutionValue, backgroundImage, bitmap);
													pastePositionPixel.Horizontal.Value = pastePosition.ToPixelHorizontal();
													pastePositionPixel.Vertical.Value = pastePosition.ToPixelVertical();
													var backgroundBrush = brushes[SWITCH_BACKGROUND_COLOR];
													// Here the background image's alpha, not the
													// frame's, decides whether the colour fill is drawn
													// under it.
													var drawBackgroundColor = !IsPixelFormatAlpha(backgroundImage.PixelFormat) || sw.ContainsKey(SWITCH_BACKGROUND_COLOR);
													if (debug)
													{
														debugLog.WriteLine("背景画像設定");
														debugLog.WriteLine("");
														debugLog.WriteLine("背景画像サイズ");
														debugLog.WriteLine("  {0}, {1}", backgroundImage.Width, backgroundImage.Height);
														debugLog.WriteLine("");
														if (drawBackgroundColor)
														{
															debugLog.WriteLine("背景画像がアルファ情報を含むピクセルフォーマットではない、または、背景色が指定されている → 背景色を描画");
															debugLog.WriteLine("");
															var backgroundColor = ((SolidBrush)backgroundBrush).Color;
															debugLog.WriteLine("背景色");
															debugLog.WriteLine("  R: [0x{0:x2}]", backgroundColor.R);
															debugLog.WriteLine("  G: [0x{0:x2}]", backgroundColor.G);
															debugLog.WriteLine("  B: [0x{0:x2}]", backgroundColor.B);
															debugLog.WriteLine("");
														}
														debugLog.WriteLine("貼り付け位置");
														debugLog.WriteLine("  {0}, {1}", pastePositionPixel.Horizontal.Value, pastePositionPixel.Vertical.Value);
														debugLog.WriteLine("");
														debugLog.WriteLine("画像サイズ");
														debugLog.WriteLine("  {0}, {1}", bitmap.Width, bitmap.Height);
														debugLog.WriteLine("");
													}
													var pf = IsPixelFormatIndexed(bitmap.PixelFormat) ? PixelFormat.Format24bppRgb : bitmap.PixelFormat;
													using (var b = bitmap)
													{
														// The canvas takes the background image's size. Any
														// part of the frame past its edges is cut off.
														bitmap = new Bitmap(backgroundImage.Width, backgroundImage.Height, pf);
														using (var graphics = Graphics.FromImage(bitmap))
														{
															if (drawBackgroundColor)
															{
																graphics.FillRectangle(backgroundBrush, 0, 0, backgroundImage.Width, backgroundImage.Height);
															}
															// The background image is drawn over the fill, and
															// the frame over both.
															graphics.DrawImage(backgroundImage, 0, 0, backgroundImage.Width, backgroundImage.Height);
															graphics.DrawImage(b, pastePositionPixel.Horizontal.ToRoundInt(), pastePositionPixel.Vertical.ToRoundInt(), b.Width, b.Height);
														}
													}
												}
											}
											bitmapChanged = true;
											if (debug)
											{
												debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 背景画像設定", inFileIndex, frameIndex);
											}
										}
										else if (sw.ContainsKey(SWITCH_BACKGROUND_SIZE))
										{
											var backgroundSizePixel = new SizeValue(
												0,
												LengthValue.UnitType.Pixel,
												0,
												LengthValue.UnitType.Pixel
											);
											var pastePositionPixel = new PositionValue(
												PositionValue.HorizontalPositionType.Left,
												0,
												LengthValue.UnitType.Pixel,
												PositionValue.VerticalPositionType.Top,
												0,
												LengthValue.UnitType.Pixel
											);
											// The background size is converted to pixels first,
											// because the paste position is then resolved against
											// that converted size.
											backgroundSize.SetParameterForPixel(workResolutionValue, bitmap);
											backgroundSizePixel.Width.Value = backgroundSize.Width.ToPixel();
											backgroundSizePixel.Height.Value = backgroundSize.Height.ToPixel();
											pastePosition.SetParameterForPixel(workResolutionValue, backgroundSizePixel, bitmap);
											pastePositionPixel.Horizontal.Value = pastePosition.ToPixelHorizontal();
											pastePositionPixel.Vertical.Value = pastePosition.ToPixelVertical();
											var backgroundBrush = brushes[SWITCH_BACKGROUND_COLOR];
											var drawBackgroundColor = !inputBitmapPixelFormatAlpha || sw.ContainsKey(SWITCH_BACKGROUND_COLOR);
											if (debug)
											{
												debugLog.WriteLine("背景サイズ設定");
												debugLog.WriteLine("");
												debugLog.WriteLine("背景サイズ");
												debugLog.WriteLine("  {0}, {1}", backgroundSizePixel.Width.Value, backgroundSizePixel.Height.Value);
												debugLog.WriteLine("");
												if (drawBackgroundColor)
												{
													debugLog.WriteLine("アルファ情報を含むピクセルフォーマットではない、または、背景色が指定されている → 背景色を描画");
													debugLog.WriteLine("");
													var backgroundColor = ((SolidBrush)backgroundBrush).Color;
													debugLog.WriteLine("背景色");
													debugLog.WriteLine("  R: [0x{0:x2}]", backgroundColor.R);
													debugLog.WriteLine("  G: [0x{0:x2}]", backgroundColor.G);
													debugLog.WriteLine("  B: [0x{0:x2}]", backgroundColor.B);
													debugLog.WriteLine("");
												}
												debugLog.WriteLine("貼り付け位置");
												debugLog.WriteLine("  {0}, {1}", pastePositionPixel.Horizontal.Value, pastePositionPixel.Vertical.Value);
												debugLog.WriteLine("");
												debugLog.WriteLine("画像サイズ");
												debugLog.WriteLine("  {0}, {1}", bitmap.Width, bitmap.Height);
												debugLog.WriteLine("");
											}
											var pf = IsPixelFormatIndexed(bitmap.PixelFormat) ? PixelFormat.Format24bppRgb : bitmap.PixelFormat;
											using (var b = bitmap)
											{
												// The canvas takes the background size. Any part of
												// the frame past the canvas edges is cut off, and an
												// unfilled canvas stays transparent where the frame
												// does not cover it.
												bitmap = new Bitmap(backgroundSizePixel.Width.ToRoundInt(), backgroundSizePixel.Height.ToRoundInt(), pf);
												using (var graphics = Graphics.FromImage(bitmap))
												{
													if (drawBackgroundColor)
													{
														graphics.FillRectangle(backgroundBrush, 0, 0, backgroundSizePixel.Width.ToRoundInt(), backgroundSizePixel.Height.ToRoundInt());
													}
													graphics.DrawImage(b, pastePositionPixel.Horizontal.ToRoundInt(), pastePositionPixel.Vertical.ToRoundInt(), b.Width, b.Height);
												}
											}
											bitmapChanged = true;
											if (debug)
											{
												debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 背景サイズ設定", inFileIndex, frameIndex);
											}
										}
										else
										{
											// With neither background switch, the frame is
											// flattened onto the background colour when it has no
											// alpha or when -bc is given. A transparent frame
											// without -bc keeps its transparency and is not
											// redrawn.
											if (!inputBitmapPixelFormatAlpha || sw.ContainsKey(SWITCH_BACKGROUND_COLOR))
											{
												var backgroundBrush = brushes[SWITCH_BACKGROUND_COLOR];
												if (debug)
												{
													var backgroundColor = ((SolidBrush)backgroundBrush).Color;
													debugLog.WriteLine("背景色");
													debugLog.WriteLine("  R: [0x{0:x2}]", backgroundColor.R);
													debugLog.WriteLine("  G: [0x{0:x2}]", backgroundColor.G);
													debugLog.WriteLine("  B: [0x{0:x2}]", backgroundColor.B);
													debugLog.WriteLine("");
												}
												var pf = IsPixelFormatIndexed(bitmap.PixelFormat) ? PixelFormat.Format24bppRgb : bitmap.PixelFormat;
												using (var b = bitmap)
												{
													bitmap = new Bitmap(b.Width, b.Height, pf);
													using (var graphics = Graphics.FromImage(bitmap))
													{
														graphics.FillRectangle(backgroundBrush, 0, 0, b.Width, b.Height);
														graphics.DrawImage(b, 0, 0, b.Width, b.Height);
													}
												}
												bitmapChanged = true;
												if (debug)
												{
													debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 背景色設定", inFileIndex, frameIndex);
												}
											}
										}

										// SetGamma receives the reciprocal, so a value above 1
										// brightens, as the help says. Example: -gc 2.0 passes
										// 0.5.
										if (sw.ContainsKey(SWITCH_GAMMA_CORRECTION))
										{
											var imageAttributes = new ImageAttributes();
											imageAttributes.SetGamma(1 / gammaCorrectionValue);
											var pf = IsPixelFormatIndexed(bitmap.PixelFormat) ? PixelFormat.Format24bppRgb : bitmap.PixelFormat;
											using (var b = bitmap)
											{
												bitmap = new Bitmap(b.Width, b.Height, pf);
												using (var graphics = Graphics.FromImage(bitmap))
												{
													graphics.DrawImage(b, new Rectangle(0, 0, b.Width, b.Height), 0, 0, b.Width, b.Height, GraphicsUnit.Pixel, imageAttributes);
												}
											}
											bitmapChanged = true;
											if (debug)
											{
												debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} ガンマ補正 ガンマ値 {2}", inFileIndex, frameIndex, gammaCorrectionValue);
											}
										}

										// Each output channel is the same weighted sum of R, G and
										// B (the NTSC weighting named in the help), and alpha is
										// passed through. The step also runs for SetThreshold
										// binarisation, where the ImageAttributes threshold then
										// pushes the gray result to black or white.
										if (sw.ContainsKey(SWITCH_GRAY_SCALE) || (sw.ContainsKey(SWITCH_BINARIZATION_ALGORITHM) && (binarizationAlgorithm == BinarizationAlgorithm.SetThreshold)))
										{
											var imageAttributes = new ImageAttributes();
											imageAttributes.SetColorMatrix(new ColorMatrix(new float[][]
												{
													 new float[] { 0.298912f, 0.298912f, 0.298912f, 0.0f, 0.0f },
													 new float[] { 0.586611f, 0.586611f, 0.586611f, 0.0f, 0.0f },
													 new float[] { 0.114478f, 0.114478f, 0.114478f, 0.0f, 0.0f },
													 new float[] { 0.0f,		0.0f,		0.0f,		1.0f, 0.0f },
													 new float[] { 0.0f,		0.0f,		0.0f,		0.0f, 1.0f }
												}
											));
											var setThreshold = sw.ContainsKey(SWITCH_BINARIZATION_ALGORITHM) && (binarizationAlgorithm == BinarizationAlgorithm.SetThreshold);
											if (setThreshold)
											{
												// With equal R, G and B after the matrix, the
												// per-channel threshold sends every pixel wholly to
												// black or to white.
												imageAttributes.SetThreshold(binarizationThreshold);
											}
											var pf = IsPixelFormatIndexed(bitmap.PixelFormat) ? PixelFormat.Format24bppRgb : bitmap.PixelFormat;
											using (var b = bitmap)
											{
												bitmap = new Bitmap(b.Width, b.Height, pf);
												using (var graphics = Graphics.FromImage(bitmap))
												{
													graphics.DrawImage(b, new Rectangle(0, 0, b.Width, b.Height), 0, 0, b.Width, b.Height, GraphicsUnit.Pixel, imageAttributes);
												}
											}
											bitmapChanged = true;
											if (debug)
											{
												if (setThreshold)
												{
													debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 2値化 閾値設定 [{2}]", inFileIndex, frameIndex, binarizationThreshold);
												}
												else
												{
													debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} グレースケール", inFileIndex, frameIndex);
												}
											}
										}

										// For any colour depth above 1, colour reduction produces
										// 24-bit RGB; for depth 1 it writes a black-and-white
										// 1-bit image. Either way the result is drawn back into
										// the frame's current format, and the depth step later
										// decides the stored format.
										if (sw.ContainsKey(SWITCH_COLOR_REDUCTION_ALGORITHM))
										{
											if (1 < colorDepthValue)
											{
												// b receives the reduced pixels. Its buffer has the
												// same stride as the 24-bit copy of the frame, which
												// the shared index arithmetic relies on when
												// outPixels is filled from pixelsForCalc.
												using (var b = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format24bppRgb))
												{
													BitmapData outBmpData = null;
													try
													{
														outBmpData = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.WriteOnly, b.PixelFormat);
														var outPixels = new byte[outBmpData.Stride * outBmpData.Height];
														// The frame is converted to 24-bit RGB so every
														// pixel is three bytes, stored in GDI+ memory order
														// blue, green, red.
														if (bitmap.PixelFormat != PixelFormat.Format24bppRgb)
														{
															using (var bb = bitmap)
															{
																bitmap = bb.Clone(new Rectangle(0, 0, bb.Width, bb.Height), PixelFormat.Format24bppRgb);
															}
														}
														var pixelSize = Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
														var stride = 0;
														float[] pixelsForCalc = null;
														{
															BitmapData bmpData = null;
															try
															{
																bmpData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
																stride = bmpData.Stride;
																var pixels = new byte[bmpData.Stride * bmpData.Height];
																Marshal.Copy(bmpData.Scan0, pixels, 0, pixels.Length);
																// Pixels are copied into floats so that error
																// diffusion can carry fractional and out-of-range
																// values between pixels until the final rounding.
																pixelsForCalc = new float[pixels.Length];
																for (var pixelsIndex = 0; pixelsIndex < pixelsForCalc.Length; pixelsIndex++)
																{
																	pixelsForCalc[pixelsIndex] = pixels[pixelsIndex];
																}
															}
															finally
															{
																if (bmpData != null)
																{
																	bitmap.UnlockBits(bmpData);
																}
															}
														}
														// Fewer than 8 bits uses two levels per channel;
														// otherwise six levels per channel are used, and 6 x
														// 6 x 6 = 216 colours fit in an 8-bit palette.
														// Example: division = 6 gives a band width of 42.5
														// and a level step of 51.
														var division = colorDepthValue < 8 ? 2 : 6;
														var frequencyThreshold = 255f / division;
														var frequencyValue = 255f / (division - 1);
														float[][][] convertMap = null;
														// Quantises one channel to division levels and spreads the error over the same
														// channel of the neighbours in kernel ({ dx, dy, weight }), mirrored when direction
														// is -1 (right to left). Neighbours outside the image are left out.
														Action<int, int, long, int, float[][], int> diffuseError = (x, y, baseIndex, c, kernel, direction) =>
														{
															var value = pixelsForCalc[baseIndex + c];
															// Example: a value of 200 with division 6 falls in
															// band floor(200 / 42.5) = 4 and becomes 204,
															// passing -4 on. The band index is clamped to 0 to
															// division - 1, so values pushed below 0 or above
															// 255 by earlier error still map to a valid level.
															var level = Math.Min(Math.Max((int)Math.Floor(value / frequencyThreshold), 0), division - 1) * frequencyValue;
															pixelsForCalc[baseIndex + c] = level;
															foreach (var k in kernel)
															{
																var nx = x + (int)k[0] * direction;
																var ny = y + (int)k[1];
																if ((0 <= nx) && (nx < outBmpData.Width) && (ny < outBmpData.Height))
																{
																	// ny is never negative, because every kernel entry
																	// points to the same row or a lower one, so only the
																	// left, right and bottom edges need checks.
																	pixelsForCalc[ny * stride + nx * pixelSize + c] += (value - level) * k[2];
																}
															}
														};
														// These two hold the per-channel routine for even
														// rows (left to right) and odd rows (right to left).
														// They start as no-ops and are replaced by the
														// selected algorithm.
														Action<int, int, long, int> getDitherMatrixValueLeft = (x, y, baseIndex, c) => { };
														Action<int, int, long, int> getDitherMatrixValueRight = (x, y, baseIndex, c) => { };
														switch (colorReductionAlgorithm)
														{
															case ColorReductionAlgorithm.OrderedDithering:
																// Ordered dithering carries no error. Each of the 16
																// matrix cells gets its own 256-entry table from
																// getConverterMap, and a channel is replaced by the
																// entry for its cell, chosen by row y % 4 and column
																// x % 4.
																convertMap = getConverterMap(division, new float[][]
																	{
																		 new float[] { 0.0588235294f, 0.7647058824f, 0.2352941176f, 0.9411764706f },
																		 new float[] { 0.5294117647f, 0.2941176471f, 0.7058823529f, 0.4705882353f },
																		 new float[] { 0.1764705883f, 0.8823529412f, 0.1176470588f, 0.8235294118f },
																		 new float[] { 0.6470588235f, 0.4117647059f, 0.5882352941f, 0.3529411765f }
																	}
																);
																getDitherMatrixValueLeft = getDitherMatrixValueRight = (x, y, baseIndex, c) =>
																{
																	// The cast only drops a fractional part that never
																	// arises here: ordered dithering adds no error, so
																	// each value is still a whole byte from 0 to 255
																	// when it is looked up.
																	pixelsForCalc[baseIndex + c] = convertMap[y % 4][x % 4][(int)pixelsForCalc[baseIndex + c]];
																};
																break;

															case ColorReductionAlgorithm.FloydSteinbergDithering:
																// Kernel entries are { dx, dy, weight } for
																// diffuseError. The four weights add up to 16 / 16,
																// so the whole quantisation error is passed on.
																var floydSteinbergKernel = new float[][] { new float[] { 1, 0, 7f / 16 }, new float[] { -1, 1, 3f / 16 }, new float[] { 0, 1, 5f / 16 }, new float[] { 1, 1, 1f / 16 } };
																getDitherMatrixValueLeft = (x, y, baseIndex, c) =>
																{
																	diffuseError(x, y, baseIndex, c, floydSteinbergKernel, 1);
																};
																getDitherMatrixValueRight = (x, y, baseIndex, c) =>
																{
																	diffuseError(x, y, baseIndex, c, floydSteinbergKernel, -1);
																};
																break;

															case ColorReductionAlgorithm.SierraLiteDithering:
																// The Sierra Lite weights 2/4, 1/4 and 1/4 also add
																// up to 1.
																var sierraLiteKernel = new float[][] { new float[] { 1, 0, 2f / 4 }, new float[] { -1, 1, 1f / 4 }, new float[] { 0, 1, 1f / 4 } };
																getDitherMatrixValueLeft = (x, y, baseIndex, c) =>
																{
																	diffuseError(x, y, baseIndex, c, sierraLiteKernel, 1);
																};
																getDitherMatrixValueRight = (x, y, baseIndex, c) =>
																{
																	diffuseError(x, y, baseIndex, c, sierraLiteKernel, -1);
																};
																break;

															case ColorReductionAlgorithm.StuckiDithering:
																var stuckiKernel = new float[][] { new float[] { 1, 0, 8f / 42 }, new float[] { 2, 0, 4f / 42 }, new float[] { -1, 1, 2f / 42 }, new float[] { 0, 1, 4f / 42 }, new float[] { 1, 1, 2f / 42 }, new float[] { -1, 2, 1f / 42 }, new float[] { 0, 2, 2f / 42 }, new float[] { 1, 2, 1f / 42 } };
																getDitherMatrixValueLeft = (x, y, baseIndex, c) =>
																{
																	diffuseError(x, y, baseIndex, c, stuckiKernel, 1);
																};
																getDitherMatrixValueRight = (x, y, baseIndex, c) =>
																{
																	diffuseError(x, y, baseIndex, c, stuckiKernel, -1);
																};
																break;

															case ColorReductionAlgorithm.AtkinsonDithering:
																// Six shares of 1/8 each pass on three quarters of
																// the error; the remaining quarter is dropped.
																var atkinsonKernel = new float[][] { new float[] { 1, 0, 1f / 8 }, new float[] { 2, 0, 1f / 8 }, new float[] { -1, 1, 1f / 8 }, new float[] { 0, 1, 1f / 8 }, new float[] { 1, 1, 1f / 8 }, new float[] { 0, 2, 1f / 8 } };
																getDitherMatrixValueLeft = (x, y, baseIndex, c) =>
																{
																	diffuseError(x, y, baseIndex, c, atkinsonKernel, 1);
																};
																getDitherMatrixValueRight = (x, y, baseIndex, c) =>
																{
																	diffuseError(x, y, baseIndex, c, atkinsonKernel, -1);
																};
																break;
														}
														// Rows are scanned in a serpentine order: even rows
														// left to right with the Left routine, odd rows
														// right to left with the Right routine, which
														// mirrors the kernel. Each of the three channels is
														// handled on its own.
														foreach (var y in Library.Standard.Range(bitmap.Height))
														{
															var xList = (y % 2 == 0) ? Library.Standard.Range(bitmap.Width) : Library.Standard.Range(bitmap.Width - 1, -1, -1);
															var getDitherMatrixValue = (y % 2 == 0) ? getDitherMatrixValueLeft : getDitherMatrixValueRight;
															foreach (var x in xList)
															{
																// baseIndex is the first byte of pixel (x, y).
																// Channels 0, 1 and 2 are its blue, green and red
																// bytes.
																var baseIndex = y * stride + x * pixelSize;
																for (var c = 0; c < 3; c++)
																{
																	getDitherMatrixValue(x, y, baseIndex, c);
																}
															}
														}
														// Every byte of the buffer, row padding included, is
														// rounded back. Padding bytes never receive error,
														// because the width check in diffuseError stops at
														// the last pixel.
														for (var outIndex = 0; outIndex < outPixels.Length; outIndex++)
														{
															outPixels[outIndex] = (byte)Math.Round(pixelsForCalc[outIndex]);
														}
														Marshal.Copy(outPixels, 0, outBmpData.Scan0, outPixels.Length);
													}
													finally
													{
														if (outBmpData != null)
														{
															b.UnlockBits(outBmpData);
														}
													}
													// The reduced result is drawn back into a new bitmap
													// in the frame's current format, which is 24-bit RGB
													// after the conversion above.
													var pf = IsPixelFormatIndexed(bitmap.PixelFormat) ? PixelFormat.Format24bppRgb : bitmap.PixelFormat;
													using (var b2 = bitmap)
													{
														bitmap = new Bitmap(b2.Width, b2.Height, pf);
														using (var graphics = Graphics.FromImage(bitmap))
														{
															graphics.DrawImage(b, 0, 0, b.Width, b.Height);
														}
													}
													bitmapChanged = true;
												}
											}
											else
											{
												// For a colour depth of 1, the frame is dithered
												// straight to black and white. A set bit selects the
												// second entry of the default 1-bit palette, white,
												// and a clear bit is black. Bits are packed most
												// significant first, so pixel x is byte x >> 3 under
												// mask 128 >> (x & 7); for example, x = 10 gives
												// byte 1 and mask 0x20.
												using (var b = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format1bppIndexed))
												{
													BitmapData bmpData1bpp = null;
													try
													{
														bmpData1bpp = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.WriteOnly, b.PixelFormat);
														var pixels1bpp = new byte[bmpData1bpp.Stride * bmpData1bpp.Height];
														Action<int, int> getDitherMatrixValueLeft = (x, y) => { };
														Action<int, int> getDitherMatrixValueRight = (x, y) => { };
														Action doDitherMatrixValueLineEnd = () => { };
														if (bitmap.PixelFormat != PixelFormat.Format24bppRgb)
														{
															using (var bb = bitmap)
															{
																bitmap = bb.Clone(new Rectangle(0, 0, bb.Width, bb.Height), PixelFormat.Format24bppRgb);
															}
														}
														// After the conversion to 24-bit RGB, pixelSize is 3
														// and pixels holds the blue, green, red bytes of
														// every row.
														var pixelSize = Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
														var stride = 0;
														byte[] pixels = null;
														{
															BitmapData bmpData = null;
															try
															{
																bmpData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
																stride = bmpData.Stride;
																pixels = new byte[bmpData.Stride * bmpData.Height];
																Marshal.Copy(bmpData.Scan0, pixels, 0, pixels.Length);
															}
															finally
															{
																if (bmpData != null)
																{
																	bitmap.UnlockBits(bmpData);
																}
															}
															// Brightness is Color.GetBrightness, the HSL
															// lightness from 0 to 1. In the error-diffusion
															// cases a pixel turns white when its brightness plus
															// the carried error reaches 0.5. The error passed on
															// is that sum minus 1 for a white pixel, or the sum
															// itself for a black one.
															float[][] thresholdMap = null;
															float[][] errors = null;
															switch (colorReductionAlgorithm)
															{
																case ColorReductionAlgorithm.OrderedDithering:
																	// A pixel turns white when its brightness reaches
																	// the matrix entry for its cell. This matrix is the
																	// transpose of the 24-bit path's matrix and is
																	// indexed [x % 4][y % 4], so each (x, y) meets the
																	// same threshold in both paths.
																	thresholdMap = new float[][] {
																		new float[] { 0.0588235294f, 0.5294117647f, 0.1764705883f, 0.6470588235f },
																		new float[] { 0.7647058824f, 0.2941176471f, 0.8823529412f, 0.4117647059f },
																		new float[] { 0.2352941176f, 0.7058823529f, 0.1176470588f, 0.5882352941f },
																		new float[] { 0.9411764706f, 0.4705882353f, 0.8235294118f, 0.3529411765f }
																	};
																	getDitherMatrixValueLeft = getDitherMatrixValueRight = (x, y) =>
																	{
																		var i = pixelSize * x + stride * y;
																		// The bytes are stored blue, green, red, so red is
																		// read at i + 2 and blue at i.
																		var c = Color.FromArgb(pixels[i + 2], pixels[i + 1], pixels[i]);
																		if (thresholdMap[x % 4][y % 4] <= c.GetBrightness())
																		{
																			pixels1bpp[(x >> 3) + bmpData1bpp.Stride * y] |= (byte)(128 >> (x & 7));
																		}
																	};
																	break;

																case ColorReductionAlgorithm.FloydSteinbergDithering:
																	// Two error rows, current and next, each two wider
																	// than the image. The extra slots let x + 1, and x + 2
																	// right to left, be written at the last column
																	// without a bounds check.
																	errors = new float[][] { new float[bmpData1bpp.Width + 2], new float[bmpData1bpp.Width + 2] };
																	// Left to right, the current-row error for pixel x
																	// is read at slot x. Seven sixteenths go right, and
																	// 3/16, 5/16 and 1/16 go to the next row at x - 1, x
																	// and x + 1, with x - 1 skipped at the left edge.
																	getDitherMatrixValueLeft = (x, y) =>
																	{
																		var i = pixelSize * x + stride * y;
																		var c = Color.FromArgb(pixels[i + 2], pixels[i + 1], pixels[i]);
																		var value = (c.GetBrightness() + errors[0][x]);
																		if (0.5 <= value)
																		{
																			pixels1bpp[(x >> 3) + bmpData1bpp.Stride * y] |= (byte)(128 >> (x & 7));
																			value -= 1;
																		}
																		errors[0][x + 1] += value * 7 / 16;
																		if (0 < x)
																		{
																			errors[1][x - 1] += value * 3 / 16;
																		}
																		errors[1][x] += value * 5 / 16;
																		errors[1][x + 1] += value * 1 / 16;
																	};
																	getDitherMatrixValueRight = (x, y) =>
																	{
																		var i = pixelSize * x + stride * y;
																		var c = Color.FromArgb(pixels[i + 2], pixels[i + 1], pixels[i]);
																		var value = (c.GetBrightness() + errors[0][x + 1]);
																		if (0.5 <= value)
																		{
																			pixels1bpp[(x >> 3) + bmpData1bpp.Stride * y] |= (byte)(128 >> (x & 7));
																			value -= 1;
																		}
																		if (x <= (bmpData1bpp.Width - 1))
																		{
																			errors[0][x + 2] += (value * 7 / 16);
																		}
																		errors[1][x] += (value * 3 / 16);
																		errors[1][x + 1] += (value * 5 / 16);
																		errors[1][x + 2] += (value * 1 / 16);
																	};
																	// At each row end, the next-row errors become the
																	// current row and a fresh zeroed row is started.
																	doDitherMatrixValueLineEnd = () =>
																	{
																		errors[0] = errors[1];
																		errors[1] = new float[errors[0].Length];
																	};
																	break;

																case ColorReductionAlgorithm.SierraLiteDithering:
																	// The same two-row buffer as Floyd-Steinberg, with
																	// Sierra Lite weights: half to the right, and a
																	// quarter each to below-left and below.
																	errors = new float[][] { new float[bmpData1bpp.Width + 2], new float[bmpData1bpp.Width + 2] };
																	getDitherMatrixValueLeft = (x, y) =>
																	{
																		var i = pixelSize * x + stride * y;
																		var c = Color.FromArgb(pixels[i + 2], pixels[i + 1], pixels[i]);
																		var value = (c.GetBrightness() + errors[0][x]);
																		if (0.5 <= value)
																		{
																			pixels1bpp[(x >> 3) + bmpData1bpp.Stride * y] |= (byte)(128 >> (x & 7));
																			value -= 1;
																		}
																		errors[0][x + 1] += (value * 2 / 4);
																		if (0 < x)
																		{
																			errors[1][x - 1] += (value * 1 / 4);
																		}
																		errors[1][x] += (value * 1 / 4);
																	};
																	getDitherMatrixValueRight = (x, y) =>
																	{
																		var i = pixelSize * x + stride * y;
																		var c = Color.FromArgb(pixels[i + 2], pixels[i + 1], pixels[i]);
																		var value = (c.GetBrightness() + errors[0][x + 1]);
																		if (0.5 <= value)
																		{
																			pixels1bpp[(x >> 3) + bmpData1bpp.Stride * y] |= (byte)(128 >> (x & 7));
																			value -= 1;
																		}
																		if (x <= (bmpData1bpp.Width - 1))
																		{
																			errors[0][x + 2] += (value * 2 / 4);
																		}
																		if (0 < x)
																		{
																			errors[1][x - 1] += (value * 1 / 4);
																		}
																	};
																	doDitherMatrixValueLineEnd = () =>
																	{
																		errors[0] = errors[1];
																		errors[1] = new float[errors[0].Length];
																	};
																	break;

																case ColorReductionAlgorithm.StuckiDithering:
																	// Stucki spreads error over the two rows below, so
																	// it keeps three error rows, the current one and the
																	// next two, rotated at each row end.
																	errors = new float[][]
																	{
																		 new float[bmpData1bpp.Width + 2],
																		 new float[bmpData1bpp.Width + 2],
																		 new float[bmpData1bpp.Width + 2],
																	};
																	getDitherMatrixValueLeft = (x, y) =>
																	{
																		var i = pixelSize * x + stride * y;
																		var c = Color.FromArgb(pixels[i + 2], pixels[i + 1], pixels[i]);
																		var value = (c.GetBrightness() + errors[0][x]);
																		if (0.5 <= value)
																		{
																			pixels1bpp[(x >> 3) + bmpData1bpp.Stride * y] |= (byte)(128 >> (x & 7));
																			value -= 1;
																		}
																		errors[0][x + 1] += (value * 8 / 42);
																		errors[0][x + 2] += (value * 4 / 42);
																		if (0 < x)
																		{
																			errors[1][x - 1] += (value * 2 / 42);
																			errors[2][x - 1] += (value * 1 / 42);
																		}
																		errors[1][x] += (value * 4 / 42);
																		errors[2][x] += (value * 2 / 42);
																		errors[1][x + 1] += (value * 2 / 42);
																		errors[2][x + 1] += (value * 1 / 42);
																	};
																	getDitherMatrixValueRight = (x, y) =>
																	{
																		var i = pixelSize * x + stride * y;
																		var c = Color.FromArgb(pixels[i + 2], pixels[i + 1], pixels[i]);
																		var value = (c.GetBrightness() + errors[0][x + 1]);
																		if (0.5 <= value)
																		{
																			pixels1bpp[(x >> 3) + bmpData1bpp.Stride * y] |= (byte)(128 >> (x & 7));
																			value -= 1;
																		}
																		errors[0][x + 2] += (value * 8 / 42);
																		if (x <= (bmpData1bpp.Width - 2))
																		{
																			errors[0][x + 3] += (value * 4 / 42);
																		}
																		if (0 < x)
																		{
																			errors[1][x - 1] += (value * 2 / 42);
																		}
																		if (1 < x)
																		{
																			errors[2][x - 2] += (value * 1 / 42);
																		}
																		errors[1][x] += (value * 4 / 42);
																		errors[2][x] += (value * 2 / 42);
																		errors[1][x + 1] += (value * 2 / 42);
																		errors[2][x + 1] += (value * 1 / 42);
																	};
																	doDitherMatrixValueLineEnd = () =>
																	{
																		errors[0] = errors[1];
																		errors[1] = errors[2];
																		errors[2] = new float[errors[0].Length];
																	};
																	break;

																case ColorReductionAlgorithm.AtkinsonDithering:
																	// Also three rows: six shares of 1/8 go two to the
																	// right, three onto the next row and one two rows
																	// down.
																	errors = new float[][]
																	{
																		 new float[bmpData1bpp.Width + 2],
																		 new float[bmpData1bpp.Width + 2],
																		 new float[bmpData1bpp.Width + 2],
																	};
																	getDitherMatrixValueLeft = (x, y) =>
																	{
																		var i = pixelSize * x + stride * y;
																		var c = Color.FromArgb(pixels[i + 2], pixels[i + 1], pixels[i]);
																		var value = (c.GetBrightness() + errors[0][x]);
																		if (0.5 <= value)
																		{
																			pixels1bpp[(x >> 3) + bmpData1bpp.Stride * y] |= (byte)(128 >> (x & 7));
																			value -= 1;
																		}
																		errors[0][x + 1] += (value / 8);
																		errors[0][x + 2] += (value / 8);
																		if (0 < x)
																		{
																			errors[1][x - 1] += (value / 8);
																		}
																		errors[1][x] += (value / 8);
																		errors[1][x + 1] += (value / 8);
																		errors[2][x] += (value / 8);
																	};
																	getDitherMatrixValueRight = (x, y) =>
																	{
																		var i = pixelSize * x + stride * y;
																		var c = Color.FromArgb(pixels[i + 2], pixels[i + 1], pixels[i]);
																		var value = (c.GetBrightness() + errors[0][x + 1]);
																		if (0.5 <= value)
																		{
																			pixels1bpp[(x >> 3) + bmpData1bpp.Stride * y] |= (byte)(128 >> (x & 7));
																			value -= 1;
																		}
																		errors[0][x + 2] += (value / 8);
																		if (x <= (bmpData1bpp.Width - 2))
																		{
																			errors[0][x + 3] += (value / 8);
																		}
																		if (0 < x)
																		{
																			errors[1][x - 1] += (value / 8);
																		}
																		if (1 < x)
																		{
																			errors[2][x - 2] += (value / 8);
																		}
																		errors[1][x] += (value / 8);
																		errors[2][x] += (value / 8);
																		errors[1][x + 1] += (value / 8);
																	};
																	doDitherMatrixValueLineEnd = () =>
																	{
																		errors[0] = errors[1];
																		errors[1] = errors[2];
																		errors[2] = new float[errors[0].Length];
																	};
																	break;
															}
															// The same serpentine order as the 24-bit path.
															// doDitherMatrixValueLineEnd runs after every row
															// and rotates the error rows; it stays a no-op for
															// ordered dithering.
															foreach (var y in Library.Standard.Range(bitmap.Height))
															{
																var xList = (y % 2 == 0) ? Library.Standard.Range(bitmap.Width) : Library.Standard.Range(bitmap.Width - 1, -1, -1);
																var getDitherMatrixValue = (y % 2 == 0) ? getDitherMatrixValueLeft : getDitherMatrixValueRight;
																foreach (var x in xList)
																{
																	getDitherMatrixValue(x, y);
																}
																doDitherMatrixValueLineEnd();
															}
															// The packed bits are copied into b's locked buffer.
															// Padding bits and bytes stay zero, since only
															// pixels inside the width are set.
															Marshal.Copy(pixels1bpp, 0, bmpData1bpp.Scan0, pixels1bpp.Length);
														}
													}
													finally
													{
														if (bmpData1bpp != null)
														{
															b.UnlockBits(bmpData1bpp);
														}
													}
													// b is a 1-bit indexed bitmap, which DrawImage
													// accepts as a source. The frame becomes 24-bit RGB
													// showing only black and white until the depth step
													// changes its format.
													var pf = IsPixelFormatIndexed(bitmap.PixelFormat) ? PixelFormat.Format24bppRgb : bitmap.PixelFormat;
													using (var b2 = bitmap)
													{
														bitmap = new Bitmap(b2.Width, b2.Height, pf);
														using (var graphics = Graphics.FromImage(bitmap))
														{
															graphics.DrawImage(b, 0, 0, b.Width, b.Height);
														}
													}
													bitmapChanged = true;
												}
											}

											if (debug)
											{
												var colorReductionAlgorithmName = "";
												switch (colorReductionAlgorithm)
												{
													case ColorReductionAlgorithm.OrderedDithering:
														colorReductionAlgorithmName = "オーダードディザリング";
														break;

													case ColorReductionAlgorithm.FloydSteinbergDithering:
														colorReductionAlgorithmName = "フロイドスタインバーグディザリング";
														break;

													case ColorReductionAlgorithm.SierraLiteDithering:
														colorReductionAlgorithmName = "シエラライトディザリング";
														break;

													case ColorReductionAlgorithm.StuckiDithering:
														colorReductionAlgorithmName = "スタッキーディザリング";
														break;

													case ColorReductionAlgorithm.AtkinsonDithering:
														colorReductionAlgorithmName = "アトキンソンディザリング";
														break;
												}
												debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 減色 {2}", inFileIndex, frameIndex, colorReductionAlgorithmName);
											}
										}

										// SetThreshold was already carried out in the grayscale
										// step, so only the other three algorithms run here. Each
										// scans every row left to right into a 1-bit buffer, with
										// the same bit packing and the same white-is-set rule as
										// the colour-reduction path.
										if (sw.ContainsKey(SWITCH_BINARIZATION_ALGORITHM) && (binarizationAlgorithm != BinarizationAlgorithm.SetThreshold))
										{
											using (var b = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format1bppIndexed))
											{
												BitmapData bmpData1bpp = null;
												try
												{
													bmpData1bpp = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.WriteOnly, b.PixelFormat);
													var pixels1bpp = new byte[bmpData1bpp.Stride * bmpData1bpp.Height];
													int pixelSize;
													int stride;
													byte[] pixels;
													if (bitmap.PixelFormat != PixelFormat.Format24bppRgb)
													{
														using (var bb = bitmap)
														{
															// The frame is converted to 24-bit RGB so that each
															// pixel is three bytes in blue, green, red order for
															// the index arithmetic below.
															bitmap = bb.Clone(new Rectangle(0, 0, bb.Width, bb.Height), PixelFormat.Format24bppRgb);
														}
													}
													pixelSize = Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
													stride = 0;
													pixels = null;
													{
														BitmapData bmpData = null;
														try
														{
															bmpData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
															stride = bmpData.Stride;
															pixels = new byte[bmpData.Stride * bmpData.Height];
															Marshal.Copy(bmpData.Scan0, pixels, 0, pixels.Length);
														}
														finally
														{
															if (bmpData != null)
															{
																bitmap.UnlockBits(bmpData);
															}
														}
														switch (binarizationAlgorithm)
														{
															case BinarizationAlgorithm.RandomDithering:
																// Random dithering: a pixel turns white with a
																// probability equal to its brightness. The Random is
																// created without a seed for each frame, so runs can
																// produce different patterns.
																var r = new Random();
																for (var y = 0; y < bmpData1bpp.Height; y++)
																{
																	for (var x = 0; x < bmpData1bpp.Width; x++)
																	{
																		var index = y * stride + x * pixelSize;
																		var color = Color.FromArgb(pixels[index + 2], pixels[index + 1], pixels[index + 0]);
																		if (r.NextDouble() <= color.GetBrightness())
																		{
																			var index2 = (x >> 3) + bmpData1bpp.Stride * y;
																			pixels1bpp[index2] |= (byte)(128 >> (x & 7));
																		}
																	}
																}
																break;

															case BinarizationAlgorithm.OrderedDithering:
																var ditherMatrix = new float[][] {
																	 new float[] { 0.0588235294f, 0.5294117647f, 0.1764705883f, 0.6470588235f },
																	 new float[] { 0.7647058824f, 0.2941176471f, 0.8823529412f, 0.4117647059f },
																	 new float[] { 0.2352941176f, 0.7058823529f, 0.1176470588f, 0.5882352941f },
																	 new float[] { 0.9411764706f, 0.4705882353f, 0.8235294118f, 0.3529411765f }
																};
																for (var y = 0; y < bmpData1bpp.Height; y++)
																{
																	for (var x = 0; x < bmpData1bpp.Width; x++)
																	{
																		var index = y * stride + x * pixelSize;
																		var color = Color.FromArgb(pixels[index + 2], pixels[index + 1], pixels[index + 0]);
																		// The same transposed matrix and [x % 4][y % 4]
																		// indexing as the 1-bit colour-reduction path.
																		if (ditherMatrix[x % 4][y % 4] <= color.GetBrightness())
																		{
																			var index2 = (x >> 3) + bmpData1bpp.Stride * y;
																			pixels1bpp[index2] |= (byte)(128 >> (x & 7));
																		}
																	}
																}
																break;

															case BinarizationAlgorithm.ErrorDiffusionDithering:
																// Error diffusion with Floyd-Steinberg weights,
																// scanned left to right only. Each row is one slot
																// wider than the image, so writing at x + 1 for the
																// last column stays in bounds.
																var errors = new float[][]
																{
																	 new float[bmpData1bpp.Width + 1],
																	 new float[bmpData1bpp.Width + 1],
																};
																for (var y = 0; y < bmpData1bpp.Height; y++)
																{
																	for (var x = 0; x < bmpData1bpp.Width; x++)
																	{
																		var index = y * stride + x * pixelSize;
																		var color = Color.FromArgb(pixels[index + 2], pixels[index + 1], pixels[index + 0]);
																		var value = (color.GetBrightness() + errors[0][x]);
																		if (0.5f <= value)
																		{
																			var index2 = (x >> 3) + bmpData1bpp.Stride * y;
																			pixels1bpp[index2] |= (byte)(128 >> (x & 7));
																			value--;
																		}
																		errors[0][x + 1] += (value * 7f / 16);
																		if (0 < x)
																		{
																			errors[1][x - 1] += (value * 3f / 16);
																		}
																		errors[1][x] += (value * 5f / 16);
																		errors[1][x + 1] += (value * 1f / 16);
																	}
																	// The next-row errors become current and a fresh
																	// zeroed row starts for the row after.
																	errors[0] = errors[1];
																	errors[1] = new float[errors[0].Length];
																}
																break;
														}
														Marshal.Copy(pixels1bpp, 0, bmpData1bpp.Scan0, pixels1bpp.Length);
													}
												}
												finally
												{
													if (bmpData1bpp != null)
													{
														b.UnlockBits(bmpData1bpp);
													}
												}
												var pf = IsPixelFormatIndexed(bitmap.PixelFormat) ? PixelFormat.Format24bppRgb : bitmap.PixelFormat;
												using (var b2 = bitmap)
												{
													bitmap = new Bitmap(b2.Width, b2.Height, pf);
													using (var graphics = Graphics.FromImage(bitmap))
													{
														graphics.DrawImage(b, 0, 0, b.Width, b.Height);
													}
												}
												bitmapChanged = true;
											}

											if (debug)
											{
												var binarizationAlgorithmName = "";
												switch (binarizationAlgorithm)
												{
													case BinarizationAlgorithm.RandomDithering:
														binarizationAlgorithmName = "ランダムディザリング";
														break;

													case BinarizationAlgorithm.OrderedDithering:
														binarizationAlgorithmName = "オーダードディザリング";
														break;

													case BinarizationAlgorithm.ErrorDiffusionDithering:
														binarizationAlgorithmName = "誤差拡散法";
														break;
												}
												debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 2値化 {2}", inFileIndex, frameIndex, binarizationAlgorithmName);
											}
										}

										// When -r is given, or the output format differs from the
										// input's, and no earlier step produced a new bitmap, the
										// frame is redrawn into a fresh bitmap of the same size. A
										// new Bitmap starts without the decoded input's property
										// items.
										if (sw.ContainsKey(SWITCH_RESOLUTION) || (inFormat != outFormat))
										{
											if (!bitmapChanged)
											{
												var pf = IsPixelFormatIndexed(bitmap.PixelFormat) ? PixelFormat.Format24bppRgb : bitmap.PixelFormat;
												using (var b = bitmap)
												{
													bitmap = new Bitmap(b.Width, b.Height, pf);
													using (var graphics = Graphics.FromImage(bitmap))
													{
														graphics.DrawImage(b, 0, 0, b.Width, b.Height);
													}
												}
												if (debug)
												{
													debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} ビットマップ再生成", inFileIndex, frameIndex);
												}
											}
										}

										// 16 maps to RGB555 and 32 to ARGB. For indexed targets,
										// the palette comes from the Clone conversion, not from
										// the input.
										if (sw.ContainsKey(SWITCH_COLOR_DEPTH))
										{
											var pf = PixelFormat.Format24bppRgb;
											switch (colorDepthValue)
											{
												case 1:
													pf = PixelFormat.Format1bppIndexed;
													break;

												case 4:
													pf = PixelFormat.Format4bppIndexed;
													break;

												case 8:
													pf = PixelFormat.Format8bppIndexed;
													break;

												case 16:
													pf = PixelFormat.Format16bppRgb555;
													break;

												case 24:
													pf = PixelFormat.Format24bppRgb;
													break;

												case 32:
													pf = PixelFormat.Format32bppArgb;
													break;

												case 48:
													pf = PixelFormat.Format48bppRgb;
													break;

												case 64:
													pf = PixelFormat.Format64bppArgb;
													break;
											}
											using (var b = bitmap)
											{
												bitmap = b.Clone(new Rectangle(0, 0, b.Width, b.Height), pf);
											}
											if (debug)
											{
												debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 色深度設定 [{2}]", inFileIndex, frameIndex, pf);
											}
										}
										else
										{
											// Without -cd, a frame that a step switched to 24-bit
											// RGB is converted back to the input's pixel format,
											// for example 8-bit indexed. The palette of the result
											// comes from this conversion, not from the input.
											if (pixelFormat != bitmap.PixelFormat)
											{
												using (var b = bitmap)
												{
													bitmap = b.Clone(new Rectangle(0, 0, b.Width, b.Height), pixelFormat);
												}
												if (debug)
												{
													debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} ピクセルフォーマット復元 [{2}]", inFileIndex, frameIndex, pixelFormat);
												}
											}
										}

										// With After timing, the target resolution replaces the
										// working one only now, after every unit conversion has
										// been done. SetResolution changes only the stored dpi,
										// not the pixels.
										if (setResolutionTimingType == SetResolutionTimingType.After)
										{
											workResolutionValue.Set(outResolutionValue);
										}
										bitmap.SetResolution(workResolutionValue.Horizontal.ToFloat(), workResolutionValue.Vertical.ToFloat());
										if (debug)
										{
											debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 解像度設定 [{2}] [{3}]", inFileIndex, frameIndex, workResolutionValue.Horizontal.Value, workResolutionValue.Vertical.Value);
										}

										// Holds the pages to write for this frame: the two halves
										// with -sp, otherwise one clone. All of them are disposed
										// in the finally, whether or not writing succeeded.
										var bitmaps = new List<Bitmap>();
										try
										{
											if (splitPage)
											{
												// The split follows the longer physical side,
												// measured in inches through the resolution. A frame
												// wider than tall is cut into left and right halves,
												// otherwise into top and bottom. Example: 2000 x
												// 1000 at equal dpi gives the rectangles
												// 0,0,1000,1000 and 1000,0,1000,1000.
												var horizontal = (bitmap.Height / workResolutionValue.Vertical.Value) < (bitmap.Width / workResolutionValue.Horizontal.Value);
												var splitPositionValue = new SizeValue(
													(bitmap.Width / 2),
													LengthValue.UnitType.Pixel,
													(bitmap.Height / 2),
													LengthValue.UnitType.Pixel
												);
												var rect1 = horizontal ? new Rectangle(0, 0, splitPositionValue.Width.ToRoundInt(), bitmap.Height) : new Rectangle(0, 0, bitmap.Width, splitPositionValue.Height.ToRoundInt()); 
												var rect2 = horizontal ? new Rectangle(splitPositionValue.Width.ToRoundInt(), 0, splitPositionValue.Width.ToRoundInt(), bitmap.Height) : new Rectangle(0, splitPositionValue.Height.ToRoundInt(), bitmap.Width, splitPositionValue.Height.ToRoundInt());
												bitmaps.Add(bitmap.Clone(rect1, bitmap.PixelFormat));
												if (debug)
												{
													debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} ページ分割 1ページ", inFileIndex, frameIndex);
												}
												bitmaps.Add(bitmap.Clone(rect2, bitmap.PixelFormat));
												if (debug)
												{
													debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} ページ分割 2ページ", inFileIndex, frameIndex);
												}
											}
											else
											{
												// Even a single page is cloned, so the finally can
												// dispose every entry in bitmaps while the working
												// bitmap is disposed separately.
												bitmaps.Add((Bitmap)bitmap.Clone());
											}
											if (debug)
											{
												debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 出力ビットマップ生成 [{2}]", inFileIndex, frameIndex, bitmaps.Count);
											}

											// The output folder is created only when pages are
											// about to be written. The earlier folder check lets a
											// missing folder through only when -omf was given.
											if ((0 < outDir.Length) && !Directory.Exists(outDir))
											{
												Directory.CreateDirectory(outDir);
											}
											foreach (var bs in bitmaps)
											{
												if (outIsMultiFrame)
												{
													// The first page opens the file and starts the
													// multi-page save. The existence check for the
													// single output name happens only here, before
													// anything is written.
													if (outFrameIndex == 0)
													{
														if (!overwrite)
														{
															if (File.Exists(outPictureFileName))
															{
																Result(8, "出力画像ファイルが存在します。 '{0}'", outPictureFileName);
																if (debug)
																{
																	debugLog.WriteLine("");
																}
																return;
															}
															if (debug)
															{
																debugLog.ElapsedWriteLine("出力画像ファイルチェック");
															}
														}
														// A clone keeps the first page alive after bitmaps
														// is disposed at the end of this frame. GDI+
														// requires every later SaveAdd and the final Flush
														// to go through the same Image that started the
														// multi-frame save.
														outBitmapMultiFrame = (Bitmap)bs.Clone();
														if (debug)
														{
															debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 出力ビットマップのクローンを出力ビットマップ(マルチフレーム)に設定", inFileIndex, frameIndex);
														}

														// The parameter count must match the slots filled:
														// one for the save flag, plus one when a compression
														// parameter is sent.
														using (var ep = new EncoderParameters(outputEncodeType ? 2 : 1))
														{
															ep.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
															if (outputEncodeType)
															{
																ep.Param[1] = new EncoderParameter(Encoder.Compression, (long)encoderValueCompressionType);
															}
															outFsMultiFrame = null;
															Library.Standard.Retry(() =>
															{
																try
																{
																	// FileMode.Create truncates an existing file. The
																	// overwrite check above has already stopped the run
																	// when the file exists and -y was not given.
																	outFsMultiFrame = new FileStream(outPictureFileName, FileMode.Create, FileAccess.Write);
																	return (true);
																}
																catch (Exception)
																{
																}
																return (false);
															});
															if (outFsMultiFrame == null)
															{
																Result(38, "書き込みリトライ回数を超えました。指定された出力画像ファイルは書き込めませんでした。 '{0}'", outPictureFileName);
																if (debug)
																{
																	debugLog.WriteLine("");
																}
																return;
															}
															// Saving with the MultiFrame flag writes the first
															// page and keeps outFsMultiFrame in use. The stream
															// is closed only in the outer finally.
															outBitmapMultiFrame.Save(outFsMultiFrame, GetImageCodecInfo(outFormat), ep);
														}
														if (debug)
														{
															debugLog.ElapsedWriteLine("Output Frame index {0} マルチフレーム 先頭フレーム 出力画像ファイル書き込み", outFrameIndex);
														}
													}
													else
													{
														// Later pages, from any input file or frame, are
														// appended through the first page's Image with the
														// FrameDimensionPage flag.
														using (var ep = new EncoderParameters(outputEncodeType ? 2 : 1))
														{
															ep.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
															if (outputEncodeType)
															{
																ep.Param[1] = new EncoderParameter(Encoder.Compression, (long)encoderValueCompressionType);
															}
															outBitmapMultiFrame.SaveAdd(bs, ep);
														}
														if (debug)
														{
															debugLog.ElapsedWriteLine("Output Frame index {0} マルチフレーム 2フレーム以降 出力画像ファイル書き込み", outFrameIndex);
														}
													}
												}
												else
												{
													// Numbered names use outFrameIndex + 1, so pages are
													// counted from 1 across all inputs and frames.
													// Example: the third page written for out.png goes
													// to out_3.png.
													var outPictureFileNameSingle = outIsIndexed ? string.Format("{0}_{1}{2}", outPictureFileNameWithNoExt, outFrameIndex + 1, outPictureExt) : outPictureFileName;
													// Without -y, an existing file stops the run with
													// code 8. Numbered files written earlier in the run
													// are then deleted by the outer finally.
													if (!overwrite)
													{
														if (File.Exists(outPictureFileNameSingle))
														{
															Result(8, "出力画像ファイルが存在します。 '{0}'", outPictureFileNameSingle);
															if (debug)
															{
																debugLog.WriteLine("");
															}
															return;
														}
														if (debug)
														{
															debugLog.ElapsedWriteLine("出力画像ファイルチェック");
														}
													}

													Stream outFs = null;
													Library.Standard.Retry(() =>
													{
														try
														{
															outFs = new FileStream(outPictureFileNameSingle, FileMode.Create, FileAccess.Write);
															return (true);
														}
														catch (Exception)
														{
														}
														return (false);
													});
													if (outFs == null)
													{
														Result(38, "書き込みリトライ回数を超えました。指定された出力画像ファイルは書き込めませんでした。 '{0}'", outPictureFileNameSingle);
														if (debug)
														{
															debugLog.WriteLine("");
														}
														return;
													}
													using (outFs)
													{
														// JPEG gets the quality parameter; TIFF gets the
														// compression parameter unless it is LZW. Every
														// other case saves with the format's default encoder
														// settings.
														if (outIsJpeg)
														{
															using (var ep = new EncoderParameters(1))
															{
																ep.Param[0] = new EncoderParameter(Encoder.Quality, (long)qualityValue);
																bs.Save(outFs, GetImageCodecInfo(outFormat), ep);
															}
														}
														else if (outputEncodeType)
														{
															using (var ep = new EncoderParameters(1))
															{
																ep.Param[0] = new EncoderParameter(Encoder.Compression, (long)encoderValueCompressionType);
																bs.Save(outFs, GetImageCodecInfo(outFormat), ep);
															}
														}
														else
														{
															bs.Save(outFs, outFormat);
														}
													}
													// Only files actually written are recorded, so the
													// cleanup never touches a name this run did not
													// write.
													outPictureFileNames.Add(outPictureFileNameSingle);
													if (debug)
													{
														debugLog.ElapsedWriteLine("Output Frame index {0} 出力画像ファイル書き込み", outFrameIndex);
													}
												}
												// Counts every page written, in every output mode.
												// The multi-page branch also uses zero here to
												// recognise the first page.
												outFrameIndex++;
											}
										}
										finally
										{
											foreach (var bs in bitmaps)
											{
												bs.Dispose();
											}
											if (debug)
											{
												debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 出力ビットマップ解放 [{2}]", inFileIndex, frameIndex, bitmaps.Count);
											}
										}

										if (debug)
										{
											debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} フレーム画像処理終了", inFileIndex, frameIndex);
										}
									}
									finally
									{
										// Disposes whichever bitmap the steps left as current. The
										// earlier ones were disposed as each step replaced them.
										bitmap.Dispose();
										if (debug)
										{
											debugLog.ElapsedWriteLine("Input File index {0} Frame index {1} 画像処理ビットマップ解放", inFileIndex, frameIndex);
										}
									}
								}
							}
							finally
							{
								if (inBitmap != null)
								{
									inBitmap.Dispose();
									if (debug)
									{
										debugLog.ElapsedWriteLine("Input File index {0} 入力ビットマップ解放", inFileIndex);
									}
								}
							}
						}
						inFileIndex++;
					}
					if (debug)
					{
						debugLog.ElapsedWriteLine(separatorParent);
						debugLog.ElapsedWriteLine("出力フレーム数 [{0}]", outFrameIndex);
					}

					// Flush completes the multi-page file after all inputs. It is skipped when no
					// page was written.
					if (outIsMultiFrame && (outBitmapMultiFrame != null))
					{
						using (var ep = new EncoderParameters(1))
						{
							ep.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
							outBitmapMultiFrame.SaveAdd(ep);
						}
						if (debug)
						{
							debugLog.ElapsedWriteLine("マルチフレーム フラッシュ出力");
						}
					}
					// Reached only when every input and frame has finished. Any early return above
					// leaves this false, which makes the finally delete partial output.
					outBitmapMultiFrameClosed = true;
				}
				finally
				{
					// The multi-page stream and the first-page image are released in every case.
					// If the run did not finish, the half-written TIFF is deleted, and deletion
					// errors are ignored so the code already reported stays in place.
					if (outIsMultiFrame)
					{
						if (outFsMultiFrame != null)
						{
							outFsMultiFrame.Dispose();
						}
						if (outBitmapMultiFrame != null)
						{
							outBitmapMultiFrame.Dispose();
							if (!outBitmapMultiFrameClosed)
							{
								try
								{
									if (File.Exists(outPictureFileName))
									{
										File.Delete(outPictureFileName);
										if (debug)
										{
											debugLog.ElapsedWriteLine("出力画像ファイル削除 [{0}]", outPictureFileName);
										}
									}
									if (debug)
									{
										debugLog.ElapsedWriteLine("全ての処理が終了しなかったので、出力画像ファイル(マルチフレーム)を削除");
									}
								}
								catch
								{
									// ignored
								}
							}
							if (debug)
							{
								debugLog.ElapsedWriteLine("出力ビットマップ(マルチフレーム)解放");
							}
						}
					}
					else if (outIsIndexed && !outBitmapMultiFrameClosed)
					{
						foreach (var outFileName in outPictureFileNames)
						{
							try
							{
								if (File.Exists(outFileName))
								{
									File.Delete(outFileName);
									if (debug)
									{
										debugLog.ElapsedWriteLine("出力画像ファイル削除 [{0}]", outFileName);
									}
								}
							}
							catch
							{
								// ignored
							}
						}
						if (debug)
						{
							debugLog.ElapsedWriteLine("全ての処理が終了しなかったので、出力画像ファイル(インデックス付き)を削除");
						}
					}
				}

				if (debug)
				{
					debugLog.ElapsedWriteLine("画像処理終了");
				}

				// Reached only when nothing returned early; reports code 0 with an empty message.
				Result(0, "");
			}
			catch (Exception ex)
			{
				// The exception text is flattened to one line. CRLF pairs are replaced first, so
				// each line break becomes a single space.
				Result(99, "例外が発生しました。 {0}", ex.ToString().Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " "));
				if (debug)
				{
					debugLog.WriteLine("");
				}
			}

			// Builds a 256-entry lookup that maps a channel value to one of division + 1 output
			// levels. tArr holds the upper bound of each band: the first bound is scaled by
			// threshold, and each later bound adds 255 / division. fArr holds the level values,
			// spaced 255 / (division - 1) apart and capped at 255. Example: division = 2 with
			// threshold 0.5 gives bounds 127.5, 255, 382.5 and levels 0, 255, 255, so values up to
			// 127 map to 0 and values from 128 up map to 255. division must be at least 2; a
			// value of 1 makes the level step divide by zero.
			float[] getConverterArray(int division, float threshold)
			{
				var tArr = new float[division + 1];
				// t2 sets the first band bound. With a threshold of 0.5 it equals 255 / division;
				// smaller thresholds lower it and larger ones raise it, and every later bound
				// shifts by the same amount.
				var t2 = 255f / division / 0.5f * threshold;
				tArr[0] = t2;
				for (var tArrIndex = 1; tArrIndex < tArr.Length; tArrIndex++)
				{
					tArr[tArrIndex] = t2 + 255f / division * tArrIndex;
				}
				var frequencyValue = 255f / (division - 1f);
				var fArr = new float[division + 1];
				for (var fArrIndex = 0; fArrIndex < fArr.Length; fArrIndex++)
				{
					fArr[fArrIndex] = (255 <= (fArrIndex * frequencyValue)) ? 255 : (fArrIndex * frequencyValue);
				}
				var convertArray = new float[256];
				// The input values 0 to 255 are walked in order, so tempIndex only ever moves
				// forward through the bands.
				for (int convertArrayIndex = 0, tempIndex = 0; convertArrayIndex < convertArray.Length; convertArrayIndex++)
				{
					// tempIndex moves up at most one band per input value. This is correct only
					// while each band is at least one unit wide, which holds here because the
					// bounds are about 255 / division apart.
					if (tArr[tempIndex] < convertArrayIndex)
						tempIndex++;
					convertArray[convertArrayIndex] = fArr[tempIndex];
				}
				return convertArray;
			}

			// Returns one conversion table per matrix cell, shaped like the matrix, so a lookup is
			// map[row][column][value]. A 4 x 4 matrix gives 16 tables of 256 entries, all built
			// for the same division.
			float[][][] getConverterMap(int division, float[][] matrix)
			{
				var convertArrayList = new float[matrix.Length][][];
				for (var ditherMatrixRowIndex = 0; ditherMatrixRowIndex < matrix.Length; ditherMatrixRowIndex++)
				{
					convertArrayList[ditherMatrixRowIndex] = new float[matrix[ditherMatrixRowIndex].Length][];
					for (var ditherMatrixColumnIndex = 0; ditherMatrixColumnIndex < matrix[ditherMatrixRowIndex].Length; ditherMatrixColumnIndex++)
					{
						convertArrayList[ditherMatrixRowIndex][ditherMatrixColumnIndex] = getConverterArray(division, matrix[ditherMatrixRowIndex][ditherMatrixColumnIndex]);
					}
				}
				return convertArrayList;
			}
		}
	}
}
