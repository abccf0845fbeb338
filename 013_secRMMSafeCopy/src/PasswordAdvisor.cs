/*
 * Rates a password. Under 1 character is Blank and under 4 is VeryWeak; otherwise it earns one
 * point each for length 8 or more, length 12 or more, a digit, both letter cases and a listed
 * symbol, and the total is cast to PasswordScore.
 */
using System.Text.RegularExpressions;

namespace secRMMSafeCopy
{
    public class PasswordAdvisor
    {
        public static PasswordScore
        CheckStrength(string password)
        {
            int l_intScore = 0;

            if (password.Length < 1)
            {
                return (PasswordScore.Blank);
            }

            if (password.Length < 4)
            {
                return (PasswordScore.VeryWeak);
            }

            if (password.Length >= 8)
            {
                l_intScore++;
            }

            if (password.Length >= 12)
            {
                l_intScore++;
            }

            if (Regex.Match(password, @"\d+", RegexOptions.ECMAScript).Success)
            {
                l_intScore++;
            }

            if (Regex.Match(password, "[a-z]", RegexOptions.ECMAScript).Success &&
                Regex.Match(password, "[A-Z]", RegexOptions.ECMAScript).Success)
            {
                l_intScore++;
            }

            // Needs some character before the symbol, and the comma is part of the class.
            if (Regex.Match(password, ".[!,@,#,$,%,^,&,*,?,_,~,-,£,(,)]", RegexOptions.ECMAScript).Success)
            {
                l_intScore++;
            }

            // Example: "abcdefgh1" scores 2, for length 9 and a digit. A zero score still returns
            // VeryWeak.
            if (l_intScore == 0)
            {
                return (PasswordScore.VeryWeak);
            }

            return ((PasswordScore)l_intScore);
        }
    }
}
