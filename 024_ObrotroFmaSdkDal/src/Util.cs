/*
 * Supplies XML escaping, invariant-culture formatting, and translation in both directions between
 * PowerShell-style wildcards (*, ?, backtick escapes, [...] sets) and SQL LIKE patterns (%, _,
 * bracketed literals).
 */
using System.Globalization;
using System.Security;
using System.Text;

namespace Obrotro.Fma.Sdk.Dal
{
    public static class Util
    {
        public static string XmlEscape(string xml)
        {
            // Null yields an empty string; otherwise <, >, &, quotes and apostrophes become XML
            // entities.
            return xml == null ? "" : SecurityElement.Escape(xml);
        }

        internal static string Format(string fmt, params object[] args)
        {
            // Invariant culture keeps numbers in messages independent of the thread's culture.
            return string.Format(CultureInfo.InvariantCulture, fmt, args);
        }

        /// <summary>
        /// Example: "a*b?`*" gives "a%b_*" and "50%" gives "50[%]"; a trailing backtick or an
        /// unclosed bracket throws DALUnsupportedWildcardException.
        /// </summary>
        public static string XlatToSQLWildcards(string psForm)
        {
            bool escaped = false;
            bool inBrackets = false;
            StringBuilder sb = new StringBuilder();

            foreach (char ch in psForm)
            {
                if (escaped)
                {
                    // character following a backtick is taken literally
                    if (ch == '[')
                    {
                        // LIKE matches a literal bracket, percent or underscore only when it is
                        // wrapped in a one-character set.
                        sb.Append("[[]");
                    }
                    else if (ch == '%')
                    {
                        sb.Append("[%]");
                    }
                    else if (ch == '_')
                    {
                        sb.Append("[_]");
                    }
                    else
                    {
                        sb.Append(ch);
                    }

                    escaped = false;
                }
                else if (inBrackets)
                {
                    // Backtick escapes inside a set are not translated, so they are rejected.
                    if (ch == '`')
                    {
                        throw new DALUnsupportedWildcardException(psForm);
                    }

                    sb.Append(ch);

                    if (ch == ']')
                    {
                        inBrackets = false;
                    }
                }
                else if (ch == '`')
                {
                    escaped = true;
                }
                else if (ch == '[')
                {
                    // A set is copied through unchanged until its closing bracket.
                    inBrackets = true;
                    sb.Append(ch);
                }
                else if (ch == '*')
                {
                    sb.Append('%');
                }
                else if (ch == '?')
                {
                    sb.Append('_');
                }
                else if (ch == '%')
                {
                    // A bare percent or underscore is literal in the PowerShell form but a
                    // wildcard in LIKE, so it is bracketed.
                    sb.Append("[%]");
                }
                else if (ch == '_')
                {
                    sb.Append("[_]");
                }
                else
                {
                    sb.Append(ch);
                }
            }

            // A pattern may not end inside an escape or an open set.
            if (escaped || inBrackets)
            {
                throw new DALUnsupportedWildcardException(psForm);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Set contents are buffered until the closing bracket so one-character sets that only
        /// quote a LIKE symbol can be collapsed; for example "[%]x_" gives "%x?" and "[[]" gives
        /// "`[".
        /// </summary>
        public static string XlatToPSWildcards(string sqlForm)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder bracketContent = null;

            foreach (char ch in sqlForm)
            {
                if (bracketContent != null)
                {
                    if (ch == ']')
                    {
                        if (bracketContent.Length > 1)
                        {
                            sb.Append('[');
                            sb.Append(bracketContent);
                            sb.Append(']');
                        }
                        else if (bracketContent.Length == 1)
                        {
                            if (bracketContent[0] == '[')
                            {
                                sb.Append("`[");
                            }
                            else if (bracketContent[0] == '%')
                            {
                                sb.Append("%");
                            }
                            else if (bracketContent[0] == '_')
                            {
                                sb.Append("_");
                            }
                            else
                            {
                                sb.Append('[');
                                sb.Append(bracketContent);
                                sb.Append(']');
                            }
                        }
                        else
                        {
                            // An empty set "[]" is emitted unchanged.
                            sb.Append("[]");
                        }

                        bracketContent = null;
                    }
                    else
                    {
                        bracketContent.Append(ch);
                    }
                }
                else if (ch == '[')
                {
                    bracketContent = new StringBuilder();
                }
                else if (ch == '%')
                {
                    sb.Append('*');
                }
                else if (ch == '_')
                {
                    sb.Append('?');
                }
                else if (ch == '*')
                {
                    // A literal star, question mark or backtick in the SQL form must be escaped
                    // with a backtick in the PowerShell form.
                    sb.Append("`*");
                }
                else if (ch == '?')
                {
                    sb.Append("`?");
                }
                else if (ch == '`')
                {
                    sb.Append("``");
                }
                else
                {
                    sb.Append(ch);
                }
            }

            // An unclosed set is emitted as read, without a closing bracket.
            if (bracketContent != null)
            {
                sb.Append('[');
                sb.Append(bracketContent);
            }

            return sb.ToString();
        }
    }
}
