/*
 * Sorts strings so that each run of digits compares by its numeric value and every other character
 * compares one at a time after upper-casing, which puts n1, n2 and n10 in that order. A null sorts
 * before any string, and two nulls are equal.
 */
using System.Collections.Generic;

namespace Library.Data.NaturalSortOrder {
    /// <summary>
    /// 自然順(数字の並びは数値として、それ以外は大文字小文字を区別せずに比較する)
    /// </summary>
    public class Original : IComparer<string> {
        /// <summary>
        /// 2 つの文字列を自然順で比較する。
        /// </summary>
        /// <param name="x">文字列1</param>
        /// <param name="y">文字列2</param>
        /// <returns>x が前なら負、同じなら 0、後なら正</returns>
        public int Compare(string x, string y) {
            if (x == null || y == null) {
                return x == null ? (y == null ? 0 : -1) : 1;
            }
            int i = 0;
            int j = 0;
            while (i < x.Length && j < y.Length) {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j])) {
                    int si = i;
                    int sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) {
                        i++;
                    }
                    while (j < y.Length && char.IsDigit(y[j])) {
                        j++;
                    }
                    // 先頭の 0 を除いた桁数、次に数字の並びで数値の大小を比べる
                    string nx = x.Substring(si, i - si).TrimStart('0');
                    string ny = y.Substring(sj, j - sj).TrimStart('0');
                    int result = nx.Length != ny.Length ? nx.Length - ny.Length : string.CompareOrdinal(nx, ny);
                    if (result != 0) {
                        return result;
                    }
                } else {
                    int result = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                    if (result != 0) {
                        return result;
                    }
                    i++;
                    j++;
                }
            }
            // The string with characters left over sorts later, e.g. "a" against "a1" ends at 0 -
            // 1 = -1.
            return (x.Length - i) - (y.Length - j);
        }
    }
}
