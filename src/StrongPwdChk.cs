/*
 * Judges password strength by scanning the characters once for an upper-case letter, a lower-case
 * letter and a digit, then testing the rules in a fixed order: length, upper, lower, digit. Only
 * the first rule that fails becomes the reason. That reason is traced and, with debugflag set,
 * shown in a message box.
 */
using System;
using System.Windows.Forms;

namespace IXVETRA
{
    /// <summary>
    /// The strong password rule: at least 8 characters, holding an upper-case letter,
    /// a lower-case letter and a digit.
    /// </summary>
    public static class StrongPwdChk
    {
        private const int MinimumLength = 8;
        private static ExternalTrace et = new ExternalTrace();

        /// <summary>
        /// True when password is strong. With debugflag set, the reason for a refusal is shown.
        /// </summary>
        public static bool StrongCheck(string password, bool traces, bool debugflag)
        {
            if (traces)
                et.Trace("StrongPwdChk.StrongCheck", "checking password strength");

            string reason = null;
            if (password == null)
            {
                // Null is refused with a reason instead of throwing; an empty string fails the
                // length rule.
                reason = "No password was given.";
            }
            else
            {
                bool hasUpper = false;
                bool hasLower = false;
                bool hasDigit = false;
                foreach (char c in password)
                {
                    // Each character counts toward at most one class, and symbols, spaces and
                    // uncased letters count toward none; IsUpper and IsLower also accept non-ASCII
                    // letters.
                    if (char.IsUpper(c))
                        hasUpper = true;
                    else if (char.IsLower(c))
                        hasLower = true;
                    else if (char.IsDigit(c))
                        hasDigit = true;
                }

                // Length counts UTF-16 characters, so "abcdefg1" passes this rule at 8 characters
                // but is refused for lacking an upper-case letter.
                if (password.Length < MinimumLength)
                    reason = "The password must be at least " + MinimumLength + " characters long.";
                else if (!hasUpper)
                    reason = "The password must hold at least one upper-case letter.";
                else if (!hasLower)
                    reason = "The password must hold at least one lower-case letter.";
                else if (!hasDigit)
                    reason = "The password must hold at least one digit.";
            }

            if (reason == null)
            {
                if (traces)
                    et.Trace(true, "StrongPwdChk.StrongCheck", "password is strong");
                return true;
            }

            if (traces)
                et.Trace(true, "StrongPwdChk.StrongCheck password is weak:", reason, ExternalTrace.INFO);
            if (debugflag)
                MessageBox.Show(reason, "Weak password", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
    }
}
