/*
 * General helpers whose only shared state is two fixed retry settings. The helpers split
 * command-line arguments into values per known switch, repeat a call until it reports success, and
 * lazily produce integer sequences.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Library {
    /// <summary>
    /// Standard
    /// </summary>
    public static class Standard {
        /// <summary>
        /// リトライ回数
        /// </summary>
        private static readonly int RETRY_COUNT = 10;

        /// <summary>
        /// リトライ間隔(ミリ秒)
        /// </summary>
        private static readonly int RETRY_INTERVAL = 100;

        /// <summary>
        /// コマンドライン引数をスイッチ毎に分解する。
        /// </summary>
        /// <param name="args">コマンドライン引数</param>
        /// <param name="switchs">スイッチ名と、スイッチが取る値の最大数</param>
        /// <param name="leftArgs">対象外のスイッチ名と、どのスイッチにも取られなかった引数</param>
        /// <param name="caseSensitive">スイッチ名の大文字小文字を区別するか</param>
        /// <returns>スイッチ名(switchs の表記)と値のリスト</returns>
        public static Dictionary<string, List<string>> ParseArgs(string[] args, Dictionary<string, int> switchs, List<string> leftArgs, bool caseSensitive) {
            // A switch name is the argument without its leading dash, compared against the switchs
            // keys by this rule. Result keys keep the switchs spelling, so with case ignored "-I"
            // matches key "i" and is stored under "i".
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var result = new Dictionary<string, List<string>>();
            // values and remain carry over from one argument to the next: after a matched switch,
            // up to remain of the following non-dash arguments go into its list.
            List<string> values = null;
            int remain = 0;
            foreach (string arg in args) {
                // Any argument that begins with a dash is taken as a switch, so a value such as
                // "-5" can never become a switch's value.
                if (arg.StartsWith("-")) {
                    string name = arg.Substring(1);
                    // A new dash argument ends the previous switch's values even if that switch
                    // could still take more.
                    values = null;
                    remain = 0;
                    foreach (KeyValuePair<string, int> s in switchs) {
                        if (string.Equals(s.Key, name, comparison)) {
                            // A repeated switch appends to its existing list instead of starting a
                            // new one.
                            if (!result.TryGetValue(s.Key, out values)) {
                                values = new List<string>();
                                result.Add(s.Key, values);
                            }
                            remain = s.Value;
                            break;
                        }
                    }
                    // An unmatched switch name goes to leftArgs without its dash.
                    if (values == null) {
                        leftArgs.Add(name);
                    }
                } else if (0 < remain) {
                    values.Add(arg);
                    remain--;
                } else {
                    // Arguments past a switch's value limit, or before any switch, are left over;
                    // e.g. with switchs {i:1}, the args -i a b give i = [a] and leftArgs = [b].
                    leftArgs.Add(arg);
                }
            }
            return result;
        }

        /// <summary>
        /// 処理が成功するまで一定回数リトライする。
        /// </summary>
        /// <param name="func">処理(成功時に true を返す)</param>
        /// <returns>成功したか</returns>
        public static bool Retry(Func<bool> func) {
            // func runs at most 10 times. There is a 100 ms pause between tries but none after the
            // last failure, so a call that always fails waits 9 × 100 = 900 ms in all.
            for (int i = 0; i < RETRY_COUNT; i++) {
                if (func()) {
                    return true;
                }
                if (i < RETRY_COUNT - 1) {
                    Thread.Sleep(RETRY_INTERVAL);
                }
            }
            return false;
        }

        /// <summary>
        /// 0 から count - 1 までの整数を順に返す。
        /// </summary>
        /// <param name="count">個数</param>
        /// <returns>整数の列</returns>
        public static IEnumerable<int> Range(int count) {
            // A count of zero or less yields nothing.
            return Range(0, count, 1);
        }

        /// <summary>
        /// start から stop の手前まで step 毎の整数を順に返す。
        /// </summary>
        /// <param name="start">開始値</param>
        /// <param name="stop">終了値(含まない)</param>
        /// <param name="step">増分(負の値も可)</param>
        /// <returns>整数の列</returns>
        public static IEnumerable<int> Range(int start, int stop, int step) {
            // Because the method uses yield, this check runs only when enumeration starts, not
            // when Range is called. A zero step could never reach stop.
            if (step == 0) {
                throw new ArgumentException("step に 0 は指定できません。", nameof(step));
            }
            // The counter is a long, so i += step cannot wrap past int.MaxValue and keep the loop
            // going; e.g. Range(int.MaxValue - 1, int.MaxValue, 5) yields one value and stops. A
            // negative step counts down: Range(5, 0, -2) yields 5, 3, 1.
            for (long i = start; 0 < step ? i < stop : stop < i; i += step) {
                yield return (int)i;
            }
        }
    }
}
