/*
 * Turns a text into a short hexadecimal code. Each character's code is written out in decimal and
 * every second digit is kept. The digits are then regrouped in threes with the first two swapped,
 * and each group is turned to hex. Finally the result is rotated by half its length. siono is a
 * separate check that returns false for any pair of inputs and reads neither argument.
 */
namespace telnorio
{
    using Microsoft.VisualBasic;
    using Microsoft.VisualBasic.CompilerServices;
    using System;

    public class demo
    {
        public bool siono(string Dato1, string dato2)
        {
            bool num = false;
            return num;
        }

        /// <summary>
        /// The output depends only on the character codes, so the same text always gives the same
        /// code; an empty text gives an empty string, and a null text throws on the Length read.
        /// Example: "ABC" gives 65, 66, 67, then "656667", then "666", then hex "29A", rotated to
        /// "9A2".
        /// </summary>
        public string genera(string Dato1)
        {
            string Left;
            string str2;
            string str5;
            string str3;
            int num5;
            string str7 = null;
            int num6;
            int num8;
            int index;
            string str = "";
            str3 = "";
            str5 = "";
            int length = Dato1.Length - 1;
            index = 0;
            while (index <= length)
            {
                // Strings.Asc gives the character code as a number, and its decimal form may have
                // a different digit count per character, so the later groups of three do not line
                // up with characters.
                num6 = Strings.Asc(Dato1[index]);
                str2 = num6.ToString();
                str = str + str2;
                index = index + 1;
            }
            int num7 = str.Length - 1;
            index = 0;
            while (index <= num7)
            {
                str3 = str3 + Conversions.ToString(str[index]);
                // A step of two keeps the digits at positions 0, 2, 4 and so on; for "AB" the
                // string "6566" becomes "66".
                index = index + 2;
            }
            str = str3;
            // Each pass consumes exactly three digits, so the loop ends with 0, 1 or 2 digits left
            // over.
            while (str.Length >= 3)
            {
                try
                {
                    str7 = str.Substring(0, 3);
                    str = str.Remove(0, 3);
                }
                catch (Exception exception1)
                {
                    ProjectData.SetProjectError(exception1);
                    Exception ex = exception1;
                    str = str.Substring(0, str.Length);
                    ProjectData.ClearProjectError();
                }
                // Swaps the first two digits of the group, so "123" becomes "213" before
                // conversion; a leading zero after the swap is simply lost in the integer.
                str7 = Conversions.ToString(str7[1]) + Conversions.ToString(str7[0]) + Conversions.ToString(str7[2]);
                num5 = Convert.ToInt32(str7);
                // Conversion.Hex gives uppercase hex with no padding, so each group adds one to
                // three hex digits and the code length is not fixed.
                str5 = str5 + Conversion.Hex(num5).ToString();
                try
                {
                    str2 = str.Substring(0, 3);
                }
                catch (Exception exception2)
                {
                    ProjectData.SetProjectError(exception2);
                    Exception ex = exception2;
                    str2 = str;
                    ProjectData.ClearProjectError();
                }
            }
            if (str.Length > 0)
            {
                // The 1 or 2 leftover digits are converted without any swap; for "AB" the leftover
                // "66" becomes hex "42".
                num5 = Convert.ToInt32(str);
                str5 = str5 + Conversion.Hex(num5).ToString();
            }
            // num8 is half the length rounded down, and that many leading characters move to the
            // end, so "42" (num8 = 1) becomes "24".
            num8 = (int)Math.Round(Conversion.Int(((double)str5.Length) / 2.0));
            Left = str5.Substring(0, num8);
            str5 = str5.Remove(0, num8);
            str5 = str5 + Left;
            return str5;
        }
    }
}
