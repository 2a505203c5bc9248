/*
 * Implements a small, lenient JSON reader that turns text into nested Dictionary<string, object>,
 * List<object>, string, int, double, bool and null values. JsonParser pulls characters from a
 * StringReader. NextToken peeks at the next significant character to classify it, and ParseByToken
 * hands off to the matching Parse method, which consumes that value's text and recurses for nested
 * objects and arrays. One StringBuilder is shared by ParseString and NextWord, and each resets it
 * first. Unexpected tokens end an object or array early and return what was built so far.
 */
namespace Updater.Json
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Runtime.CompilerServices;

    internal static class JsonExtension
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsNullOrEmpty(this string value)
        {
            return value == null || value.Length == 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsDigit(this char c)
        {
            return '0' <= c && c <= '9';
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsSpace(this char c)
        {
            // Only these four characters count as whitespace between tokens; other space
            // characters are not skipped.
            return c is ' ' or '\n' or '\t' or '\r';
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsWordBreak(this char c)
        {
            // These characters end a bare word such as a number or literal; the break character
            // itself is left unread for the next token.
            return c is ' ' or ',' or ':' or '{' or '}' or '[' or ']' or '"' or '\n' or '\t' or '\r';
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe int FastParseInt(this string src)
        {
            // Null or empty text yields 0 rather than an exception.
            if (src.IsNullOrEmpty())
                return default;

            int value;
            // Pinning the string gives a pointer to its characters, and .NET strings end with a
            // null character, which the parse loops use as their stop sign.
            fixed (char* ptr = src)
                value = default(int).UnsafeParseInt(ptr);
            return value;
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe double FastParseDouble(this string src)
        {
            if (src.IsNullOrEmpty())
                return default;

            double value;
            fixed (char* ptr = src)
                value = default(double).UnsafeParseDouble(ptr);
            return value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe int UnsafeParseInt(this int _, char* input)
        {
            var acc = 0;
            var isNeg = false;
            // Skips leading characters that cannot start a number, so "+5" parses as 5.
            while (*input != '\0' && !input->IsDigit() && *input != '-')
                input++;

            if (*input == '-')
            {
                isNeg = true;
                input++;
            }

            // Accumulates decimal digits until the first non-digit; for "-42", acc ends at 42 and
            // the result is -42.
            while (*input != '\0' && input->IsDigit())
            {
                acc = (acc * 10) + (*input - '0');
                input++;
            }

            return isNeg ? acc * -1 : acc;
        }

        /// <summary>
        /// Multiplies x by itself once for each unit of y's whole part. A y at or below zero gives
        /// 1, so Pow(10, 3) is 1000 and Pow(10, 0) is 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Pow(double x, double y)
        {
            var result = 1d;

            if (y <= 0d)
                return result;

            var e = (int)y;
            for (var i = 0; i < e; i++)
                result *= x;

            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static unsafe double UnsafeParseDouble(this double _, char* input)
        {
            var acc = default(double);
            var isNeg = false;
            var result = default(double);
            // Unlike the integer parser, a leading '.' is also accepted as a start, so ".5" parses
            // as 0.5.
            while (*input != '\0' && !input->IsDigit() && *input != '-' && *input != '.')
                input++;

            if (*input == '-')
            {
                isNeg = true;
                input++;
            }

            while (*input != '\0' && input->IsDigit())
            {
                acc = (acc * 10) + (*input - '0');
                input++;
            }

            // Holds the signed integer part; the sign also decides whether the fraction below is
            // added or subtracted.
            result = isNeg ? acc * -1 : acc;

            // The fraction is accumulated as a whole number and divided once. For "-12.5", acc
            // becomes 5 and divider 10, and 0.5 is subtracted because the integer part was already
            // negated, giving -12.5.
            if (*input != '\0' && *input == '.')
            {
                input++;

                var divider = 1d;
                acc = default;
                while (*input != '\0' && input->IsDigit())
                {
                    acc = (acc * 10) + (*input - '0');
                    input++;
                    divider *= 10;
                }

                if (isNeg)
                {
                    result -= acc / divider;
                }
                else
                {
                    result += acc / divider;
                }
            }

            // The exponent scales the result by a power of ten: "1.5e2" becomes 1.5 * 100 = 150,
            // and "15e-1" becomes 15 / 10 = 1.5. isNeg is reused here for the exponent's sign.
            if (*input != '\0' && (*input == 'e' || *input == 'E'))
            {
                input++;

                isNeg = (*input == '-');
                if (*input == '-' || *input == '+')
                    input++;

                acc = default;
                while (*input != '\0' && input->IsDigit())
                {
                    acc = (acc * 10) + (*input - '0');
                    input++;
                }

                if (isNeg)
                {
                    result /= Pow(10, acc);
                }
                else
                {
                    result *= Pow(10, acc);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Reads forward only, so each instance parses one value; ParseString and NextWord share the
    /// builder and clear it before use.
    /// </summary>
    internal class JsonParser : IDisposable
    {
        /// <summary>
        /// Null or empty text returns null. Only the first value is read, and anything after it is
        /// ignored.
        /// </summary>
        public static object ParseValue(string str)
        {
            if (str.IsNullOrEmpty())
                return null;

            using (var parser = new JsonParser(str))
                return parser.ParseValue();
        }

        internal object ParseValue()
        {
            var nextToken = NextToken();
            return ParseByToken(nextToken);
        }

        private enum Token : int
        {
            /// <summary>
            /// Returned at end of input and for any unrecognised word; callers treat it as a signal
            /// to stop.
            /// </summary>
            None = -1,

            // Punctuation
            CurlyOpen = 0,
            CurlyClose = 1,
            SquaredOpen = 2,
            SquaredClose = 3,
            Colon = 4,
            Comma = 5,

            // Literal
            String = 6,
            Number = 7,
            True = 8,
            False = 9,
            Null = 10
        }

        private StringReader _reader;
        private StringBuilder _builder;

        internal JsonParser(string json)
        {
            _reader = new StringReader(json);
            // Initial capacity only; the builder grows as needed.
            _builder = new StringBuilder(81920);
        }

        #region IDisposable Support

        /// <summary>
        /// Nulls both fields, so any later call on this instance fails; the static ParseValue
        /// disposes its parser right after one value.
        /// </summary>
        public void Dispose()
        {
            _reader.Dispose();
            _builder.Clear();
            _reader = null;
            _builder = null;
        }

        #endregion

        private Dictionary<string, object> ParseObject()
        {
            var table = new Dictionary<string, object>();
            // Consumes the '{' that NextToken only peeked at.
            _reader.Read();

            while (true)
            {
                switch (NextToken())
                {
                    // End of input before '}' returns the partial table instead of failing.
                    case Token.None:
                        return table;

                    // NextToken already consumed the comma, so it is just skipped; missing or
                    // repeated commas are tolerated the same way.
                    case Token.Comma:
                        continue;

                    case Token.CurlyClose:
                        return table;

                    case Token.String:
                        {
                            var name = ParseString();
                            if (name is null)
                                return table;

                            var colon = NextToken();
                            if (colon != Token.Colon)
                                return table;

                            // NextToken leaves ':' unread, so it is consumed here before the value
                            // is read.
                            _reader.Read();

                            var value = NextToken();
                            var val = ParseByToken(value);
                            // ParseByToken returns null both for a JSON null and for an
                            // unrecognised token, so the token tells them apart; only a failure
                            // stops the object.
                            if (val is null && value != Token.Null)
                                return table;

                            // Assigning through the indexer means a repeated key keeps its last
                            // value instead of throwing.
                            table[name] = val;
                            break;
                        }

                    // Any other token, such as ']' or a ':' where a key belongs, ends the object
                    // with what was parsed so far.
                    default:
                        return table;
                }
            }
        }

        private List<object> ParseArray()
        {
            var array = new List<object>();
            // Consumes the '[' left unread by NextToken.
            _reader.Read();

            var parsing = true;
            while (parsing)
            {
                var nextToken = NextToken();
                switch (nextToken)
                {
                    case Token.None:
                        return array;

                    case Token.Comma:
                        break;

                    case Token.SquaredClose:
                        parsing = false;
                        break;

                    // NextToken never consumes colons, so a stray ':' inside an array is read here
                    // and ignored.
                    case Token.Colon:
                        _reader.Read();
                        break;

                    // Any other token starts an element. A failed parse ends the array early,
                    // while a JSON null is kept as a null element.
                    default:
                        var value = ParseByToken(nextToken);
                        if (value is null && nextToken != Token.Null)
                            return array;

                        array.Add(value);
                        break;
                }
            }

            return array;
        }

        /// <summary>
        /// True, false and null were already consumed by NextToken's word read, while strings,
        /// numbers, objects and arrays are consumed by the method chosen here. None, Colon and
        /// closing tokens yield null.
        /// </summary>
        private object ParseByToken(Token token)
        {
            switch (token)
            {
                case Token.String:
                    return ParseString();
                case Token.Number:
                    return ParseNumber();
                case Token.CurlyOpen:
                    return ParseObject();
                case Token.SquaredOpen:
                    return ParseArray();
                case Token.True:
                    return true;
                case Token.False:
                    return false;
                case Token.Null:
                    return default;
                default:
                    return default;
            }
        }

        private string ParseString()
        {
            // Resets the shared builder and skips the opening quote.
            _builder.Length = default;
            _reader.Read();

            var parsing = true;
            while (parsing)
            {
                // An unterminated string ends at end of input and returns what was collected.
                if (_reader.Peek() == -1)
                {
                    parsing = false;
                    break;
                }

                var c = NextChar;

                switch (c)
                {
                    case '\\':
                        {
                            if (_reader.Peek() == -1)
                            {
                                parsing = false;
                                break;
                            }

                            c = NextChar;
                            // Escape letters not listed below append nothing, so an unknown escape
                            // such as \x drops both characters.
                            switch (c)
                            {
                                case '"':
                                case '/':
                                case '\\':
                                    _builder.Append(c);
                                    break;

                                case 'b':
                                    _builder.Append('\b');
                                    break;

                                case 'f':
                                    _builder.Append('\f');
                                    break;

                                case 'n':
                                    _builder.Append('\n');
                                    break;

                                case 'r':
                                    _builder.Append('\r');
                                    break;

                                case 't':
                                    _builder.Append('\t');
                                    break;

                                case 'u':
                                    var hex = new char[4];
                                    _reader.Read(hex, 0, 4);
                                    _builder.Append((char)Convert.ToInt32(new string(hex), 16));
                                    break;
                            }

                            break;
                        }
                    // The closing quote is consumed but not appended.
                    case '"':
                        parsing = false;
                        break;
                    default:
                        _builder.Append(c);
                        break;
                }
            }

            return _builder.ToString();
        }

        /// <summary>
        /// The number's text runs to the next word break. It becomes an int unless it contains '.',
        /// 'e' or 'E', so "42" gives int 42 and "4.2" or "1e3" gives a double; callers must expect
        /// either type.
        /// </summary>
        private object ParseNumber()
        {
            var str = NextWord();

            return str.IndexOfAny(new[] { '.', 'e', 'E' }) == -1
                ? (object)str.FastParseInt()
                : str.FastParseDouble();
        }

        /// <summary>
        /// Skips only the characters IsSpace accepts; the end check stops the loop as soon as the
        /// last character is consumed.
        /// </summary>
        private void EatWhitespace()
        {
            while (PeekChar.IsSpace())
            {
                _reader.Read();
                if (_reader.Peek() == -1)
                    break;
            }
        }

        private char PeekChar => (char)_reader.Peek();
        private char NextChar => (char)_reader.Read();

        private string NextWord()
        {
            _builder.Length = 0;

            while (PeekChar.IsWordBreak() == false)
            {
                _builder.Append(NextChar);
                if (_reader.Peek() == -1)
                    break;
            }

            return _builder.ToString();
        }

        /// <summary>
        /// Classifies the next non-space character. Closing brackets and commas are consumed here.
        /// Openers, quotes, colons and number starts are only peeked, so the parse method that
        /// handles them consumes them. Anything else is read as a bare word and matched against the
        /// three literals.
        /// </summary>
        private Token NextToken()
        {
            EatWhitespace();

            if (_reader.Peek() == -1)
                return Token.None;

            switch (PeekChar)
            {
                case '{':
                    return Token.CurlyOpen;

                case '}':
                    _reader.Read();
                    return Token.CurlyClose;

                case '[':
                    return Token.SquaredOpen;

                case ']':
                    _reader.Read();
                    return Token.SquaredClose;

                case ',':
                    _reader.Read();
                    return Token.Comma;

                case '"':
                    return Token.String;

                case ':':
                    return Token.Colon;

                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                case '-':
                    return Token.Number;
            }

            switch (NextWord())
            {
                case "false":
                    return Token.False;
                case "true":
                    return Token.True;
                case "null":
                    return Token.Null;
            }

            // An unknown word, such as an unquoted name, has already been consumed and is reported
            // as None, which ends the enclosing object or array.
            return Token.None;
        }
    }
}
