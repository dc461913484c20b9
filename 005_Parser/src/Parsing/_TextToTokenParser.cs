/*
 * Converts one source text into a flat list of tokens, each stamped with a line number and a
 * character index. The constructor scans the whole text at once, so _tokens is complete when
 * construction returns. A single cursor, _position, is shared by the main loop and every helper. A
 * helper that reads several characters leaves _position on the last one it consumed, and the
 * loop's increment then steps past it. Whitespace and comments yield no tokens. An unrecognised
 * character, a bad escape, or an unterminated string, character or comment throws a
 * PolarCompilerException carrying the line and position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Jalmevia.Polar.Parsing
{
    internal class _TextToTokenParser
    {
        /// <summary>
        /// @@ Although using a list of tokens is inefficient because most lists need enough space to hold the
        /// @@ tokenized code, for simplicity, let's left this as it is.
        /// </summary>
        internal readonly List<_Token> _tokens = new List<_Token>();
        /// <summary>
        /// The text being scanned. It is never modified, and every helper indexes it directly.
        /// </summary>
        private string _unit;
        /// <summary>
        /// Index of the character being examined. Helpers move it forward to the last character
        /// they consumed.
        /// </summary>
        private int _position;
        private int _length;
        /// <summary>
        /// Starts at 1 and rises once per line break, counting a \r\n pair once, including breaks
        /// inside comments.
        /// </summary>
        private int _lineNumber;
        /// <summary>
        /// Reused for every string literal and cleared before each one.
        /// </summary>
        private StringBuilder _stringBuilder = new StringBuilder();

        /// <summary>
        /// Null input throws ArgumentNullException; an empty string yields an empty token list.
        /// </summary>
        internal _TextToTokenParser(string unit)
        {
            if (unit == null) throw new ArgumentNullException("unit");

            _unit = unit;
            _length = unit.Length;

            _CreateTokens();
        }

        /// <summary>
        /// Dispatches on each character. Single-character punctuation is emitted directly.
        /// Characters that may start a longer operator, a literal, a comment or a name go to a
        /// helper.
        /// </summary>
        private void _CreateTokens()
        {
            char c;

            _lineNumber = 1;
            // _position is a field, not a local, so helpers can advance it; the increment here
            // then steps past whatever they consumed.
            for (_position = 0; _position < _length; _position++)
            {
                c = _unit[_position];

                switch (c)
                {
                    case '\t':
                        break;
                    case '\n':
                        if (_position == 0 || _unit[_position - 1] != '\r') _lineNumber++;
                        break;
                    case ' ':
                        break;
                    // Every \r counts as a line break, whether it stands alone or is followed by
                    // \n.
                    case '\r':
                        _lineNumber++;
                        break;
                    case '{':
                        _AddToken(_TokenType.OpenBlock, "{");
                        break;
                    case '}':
                        _AddToken(_TokenType.CloseBlock, "}");
                        break;
                    case '(':
                        _AddToken(_TokenType.OpenParenthesis, "(");
                        break;
                    case ')':
                        _AddToken(_TokenType.CloseParenthesis, ")");
                        break;
                    case '[':
                        _AddToken(_TokenType.OpenIndexer, "[");
                        break;
                    case ']':
                        _AddToken(_TokenType.CloseIndexer, "]");
                        break;
                    case '.':
                        _AddToken(_TokenType.Dot, ".");
                        break;
                    case ',':
                        _AddToken(_TokenType.Comma, ",");
                        break;
                    case ';':
                        _AddToken(_TokenType.SemiColon, ";");
                        break;
                    case ':':
                        _AddToken(_TokenType.Colon, ":");
                        break;
                    case '~':
                        _AddToken(_TokenType.BitwiseNot, "~");
                        break;
                    case '+':
                        _Add();
                        break;
                    case '-':
                        _Subtract();
                        break;
                    case '*':
                        _Multiply();
                        break;
                    case '/':
                        _Divide();
                        break;
                    case '^':
                        _Xor();
                        break;
                    case '>':
                        _Greater();
                        break;
                    case '<':
                        _Less();
                        break;
                    case '&':
                        _And();
                        break;
                    case '|':
                        _Or();
                        break;
                    case '%':
                        _Mod();
                        break;
                    case '=':
                        _Equals();
                        break;
                    case '!':
                        _Not();
                        break;
                    case '"':
                        _String();
                        break;
                    case '\'':
                        _Char();
                        break;
                    // A leading 0 may begin a binary, hexadecimal or fractional literal, so it
                    // takes its own path; digits 1 to 9 go straight to _Number.
                    case '0':
                        _FormattedNumber();
                        break;
                    default:
                        // Names begin with an ASCII letter, and the case of that letter decides
                        // whether keywords are checked. Any other character, including a leading
                        // underscore or a non-ASCII letter, fails the scan.
                        if (c >= 'a' && c <= 'z')
                        {
                            _Name(_TokenType.LowerName);
                        }
                        else if (c >= 'A' && c <= 'Z')
                        {
                            _Name(_TokenType.UpperName);
                        }
                        else if (c >= '1' && c <= '9')
                        {
                            _Number();
                        }
                        else throw new PolarCompilerException("Parser exception. Invalid character: " + c + ", at line: " + _lineNumber, _lineNumber, _position);

                        break;
                }
            }
        }

        /// <summary>
        /// Recognises +, ++ and +=. The end-of-text check stops the lookahead from indexing past
        /// the last character. The token is added after _position moves, so a two-character
        /// operator records its second index. Example: += starting at index 10 is stamped with 11.
        /// </summary>
        private void _Add()
        {
            int positionForLookahead = _position + 1;

            if (positionForLookahead == _unit.Length)
            {
                _AddToken(_TokenType.Add, "+");
                return;
            }
            char lookAhead = _unit[positionForLookahead];

            switch (lookAhead)
            {
                case '+':
                    _position++;
                    _AddToken(_TokenType.Increment, "++");
                    break;
                case '=':
                    _position++;
                    _AddToken(_TokenType.Add_Here, "+=");
                    break;
                default:
                    _AddToken(_TokenType.Add, "+");
                    break;
            }
        }

        /// <summary>
        /// Same pattern as _Add, for -, -- and -=.
        /// </summary>
        private void _Subtract()
        {
            int positionForLookahead = _position + 1;

            if (positionForLookahead == _unit.Length)
            {
                _AddToken(_TokenType.Subtract, "-");
                return;
            }
            char lookAhead = _unit[positionForLookahead];

            switch (lookAhead)
            {
                case '-':
                    _position++;
                    _AddToken(_TokenType.Decrement, "--");
                    break;
                case '=':
                    _position++;
                    _AddToken(_TokenType.Subtract_Here, "-=");
                    break;
                default:
                    _AddToken(_TokenType.Subtract, "-");
                    break;
            }
        }

        /// <summary>
        /// Only *= extends the operator, so ** is read as two separate multiply tokens.
        /// </summary>
        private void _Multiply()
        {
            int positionForLookahead = _position + 1;

            if (positionForLookahead == _unit.Length)
            {
                _AddToken(_TokenType.Multiply, "*");
                return;
            }
            char lookAhead = _unit[positionForLookahead];

            switch (lookAhead)
            {
                case '=':
                    _position++;
                    _AddToken(_TokenType.Multiply_Here, "*=");
                    break;
                default:
                    _AddToken(_TokenType.Multiply, "*");
                    break;
            }
        }
        
        /// <summary>
        /// Besides / and /=, detects both comment forms. Comments add no tokens but still count
        /// their line breaks.
        /// </summary>
        private void _Divide()
        {
            int positionForLookahead = _position + 1;
            int length = _unit.Length;

            if (positionForLookahead == length)
            {
                _AddToken(_TokenType.Divide, "/");
                return;
            }
            char lookAhead = _unit[positionForLookahead];
            int searchingPosition;

            switch (lookAhead)
            {
                case '*':

                    for (searchingPosition = positionForLookahead + 1; searchingPosition < length; searchingPosition++)
                    {
                        lookAhead = _unit[searchingPosition];
                        switch (lookAhead)
                        {
                            case '\r':
                                _lineNumber++;
                                break;
                            case '\n':
                                // searchingPosition is at least one past the opening *, so the
                                // index before it always lies inside the text.
                                if (_unit[searchingPosition - 1] != '\r') _lineNumber++;
                                break;
                            case '*':
                                positionForLookahead = searchingPosition + 1;
                                if (positionForLookahead < length)
                                {
                                    if (_unit[positionForLookahead] == '/')
                                    {
                                        _position = positionForLookahead;
                                        return;
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    throw ParserException("The comment was never finished.");

                // Line comment: scans to the first \r or \n, counts that break here and leaves the
                // cursor on it, so the main loop skips it. For \r\n, the following \n is then seen
                // after a \r and not counted again. At end of text the cursor reaches the length
                // and scanning stops.
                case '/':

                    _position = positionForLookahead + 1;
                    while (_position < length)
                    {
                        if (_unit[_position] == '\r' || _unit[_position] == '\n')
                        {
                            _lineNumber++;
                            break;
                        }
                        _position++;
                    }
                    break;
                case '=':
                    _position++;
                    _AddToken(_TokenType.Divide_Here, "/=");
                    break;
                default:
                    _AddToken(_TokenType.Divide, "/");
                    break;
            }
        }

        /// <summary>
        /// Returns rather than throws, so callers write throw ParserException(...) and the compiler
        /// sees that branch end. The current line number is appended to the message.
        /// </summary>
        private Exception ParserException(string message)
        {
            return new PolarCompilerException(message + " at line: " + _lineNumber, _lineNumber, _position);
        }

        /// <summary>
        /// @@ It's like divide, but simplified.
        /// </summary>
        private void _Mod()
        {
            int positionForLookahead = _position + 1;

            if (positionForLookahead == _unit.Length)
            {
                _AddToken(_TokenType.Mod, "%");
                return;
            }
            char lookAhead = _unit[positionForLookahead];

            switch (lookAhead)
            {
                case '=':
                    _position++;
                    _AddToken(_TokenType.Mod_Here, "%=");
                    break;
                default:
                    _AddToken(_TokenType.Mod, "%");
                    break;
            }
        }

        /// <summary>
        /// ^ alone is BitwiseXor, and ^= is its compound assignment.
        /// </summary>
        private void _Xor()
        {
            int positionForLookahead = _position + 1;

            if (positionForLookahead == _unit.Length)
            {
                _AddToken(_TokenType.BitwiseXor, "^");
                return;
            }
            char lookAhead = _unit[positionForLookahead];

            switch (lookAhead)
            {
                case '=':
                    _position++;
                    _AddToken(_TokenType.BitwiseXor_Here, "^=");
                    break;
                default:
                    _AddToken(_TokenType.BitwiseXor, "^");
                    break;
            }
        }

        /// <summary>
        /// Handles &gt;, &gt;=, &gt;&gt; and &gt;&gt;=. The cursor advances by one for
        /// two-character tokens and by two for &gt;&gt;=. Example: in "a&gt;&gt;=b", with the first
        /// &gt; at index 1, _position ends at 3 (the =) and the loop resumes at b.
        /// </summary>
        private void _Greater()
        {
            int positionForLookahead = _position + 1;
            int length = _unit.Length;

            if (positionForLookahead == length)
            {
                _AddToken(_TokenType.Greater, ">");
                return;
            }
            char lookAhead = _unit[positionForLookahead];

            switch (lookAhead)
            {
                case '=':
                    _position++;
                    _AddToken(_TokenType.GreaterOrEqual, ">=");
                    break;
                case '>':
                    positionForLookahead++;
                    if (positionForLookahead == length || _unit[positionForLookahead] != '=')
                    {
                        _position++;
                        _AddToken(_TokenType.BitShiftRight, ">>");
                    }
                    else
                    {
                        _position += 2;
                        _AddToken(_TokenType.BitShiftRight_Here, ">>=");
                    }
                    break;
                default:
                    _AddToken(_TokenType.Greater, ">");
                    break;
            }
        }

        /// <summary>
        /// Mirror of _Greater, for &lt;, &lt;=, &lt;&lt; and &lt;&lt;=.
        /// </summary>
        private void _Less()
        {
            int positionForLookahead = _position + 1;
            int length = _unit.Length;

            if (positionForLookahead == length)
            {
                _AddToken(_TokenType.Less, "<");
                return;
            }
            char lookAhead = _unit[positionForLookahead];

            switch (lookAhead)
            {
                case '=':
                    _position++;
                    _AddToken(_TokenType.LessOrEqual, "<=");
                    break;
                case '<':
                    positionForLookahead++;
                    if (positionForLookahead == length || _unit[positionForLookahead] != '=')
                    {
                        _position++;
                        _AddToken(_TokenType.BitShiftLeft, "<<");
                    }
                    else
                    {
                        _position += 2;
                        _AddToken(_TokenType.BitShiftLeft_Here, "<<=");
                    }
                    break;
                default:
                    _AddToken(_TokenType.Less, "<");
                    break;
            }
        }

        /// <summary>
        /// &amp;&amp; becomes BinaryAnd, &amp;= a compound assignment, and a lone &amp; stays
        /// BitwiseAnd.
        /// </summary>
        private void _And()
        {
            int positionForLookahead = _position + 1;

            if (positionForLookahead == _unit.Length)
            {
                _AddToken(_TokenType.BitwiseAnd, "&");
                return;
            }
            char lookAhead = _unit[positionForLookahead];

            switch (lookAhead)
            {
                case '&':
                    _position++;
                    _AddToken(_TokenType.BinaryAnd, "&&");
                    break;
                case '=':
                    _position++;
                    _AddToken(_TokenType.BitwiseAnd_Here, "&=");
                    break;
                default:
                    _AddToken(_TokenType.BitwiseAnd, "&");
                    break;
            }
        }

        private void _Or()
        {
            int positionForLookahead = _position + 1;

            if (positionForLookahead == _unit.Length)
            {
                _AddToken(_TokenType.BitwiseOr, "|");
                return;
            }
            char lookAhead = _unit[positionForLookahead];

            switch (lookAhead)
            {
                case '=':
                    _position++;
                    _AddToken(_TokenType.BitwiseOr_Here, "|=");
                    break;
                case '|':
                    _position++;
                    _AddToken(_TokenType.BinaryOr, "||");
                    break;
                default:
                    _AddToken(_TokenType.BitwiseOr, "|");
                    break;
            }
        }

        /// <summary>
        /// = is assignment and == is comparison. There is no further lookahead, so === is read as
        /// == followed by =.
        /// </summary>
        private void _Equals()
        {
            int positionForLookahead = _position + 1;

            if (positionForLookahead == _unit.Length)
            {
                _AddToken(_TokenType.EqualsSet, "=");
                return;
            }
            char lookAhead = _unit[positionForLookahead];

            switch (lookAhead)
            {
                case '=':
                    _position++;
                    _AddToken(_TokenType.EqualsComparison, "==");
                    break;
                default:
                    _AddToken(_TokenType.EqualsSet, "=");
                    break;
            }
        }

        /// <summary>
        /// ! followed by = becomes Different; otherwise the token is Not.
        /// </summary>
        private void _Not()
        {
            int positionForLookahead = _position + 1;

            if (positionForLookahead == _unit.Length)
            {
                _AddToken(_TokenType.Not, "!");
                return;
            }
            char lookAhead = _unit[positionForLookahead];

            switch (lookAhead)
            {
                case '=':
                    _position++;
                    _AddToken(_TokenType.Different, "!=");
                    break;
                default:
                    _AddToken(_TokenType.Not, "!");
                    break;
            }
        }

        /// <summary>
        /// Reads a double-quoted literal into _stringBuilder, translating a backslash followed by
        /// 0, t, r, n, a quote or a backslash. The token value is the unescaped text, and the
        /// cursor ends on the closing quote.
        /// </summary>
        private void _String()
        {
            int length = _unit.Length;

            _stringBuilder.Clear();
            // The scan starts after the opening quote and uses its own index; _position moves only
            // once the closing quote is found.
            for (int i = _position + 1; i < length; i++)
            {
                char c = _unit[i];

                switch (c)
                {
                    case '"':
                        _position = i;
                        _AddToken(_TokenType.StringInstance, _stringBuilder.ToString());
                        return;
                    case '\\':
                        // Skips the backslash. A backslash as the last character of the text
                        // throws instead of indexing past the end.
                        i++;
                        if (i == length) throw ParserException("The unit finished before the string was closed.");
                        c = _unit[i];
                        switch (c)
                        {
                            case '0':
                                _stringBuilder.Append('\0');
                                break;
                            case 't':
                                _stringBuilder.Append('\t');
                                break;
                            case 'r':
                                _stringBuilder.Append('\r');
                                break;
                            case 'n':
                                _stringBuilder.Append('\n');
                                break;
                            case '"':
                                _stringBuilder.Append('"');
                                break;
                            case '\\':
                                _stringBuilder.Append('\\');
                                break;
                            default:
                                throw ParserException("Unknown character escape " + c);
                        }
                        break;
                    // Raw tabs, NULs and line breaks are rejected, so a literal never spans lines
                    // and _lineNumber stays correct without counting inside strings.
                    case '\t':
                        throw ParserException("Tab character is invalid under a string. Use \\t instead.");
                    case '\0':
                        throw ParserException("Null character is invalid under a string. Use \\0 instead.");
                    case '\n':
                    case '\r':
                        throw ParserException("Enter is invalid under a string. Use \\r, \\n or \\r\\n.");
                    default:
                        _stringBuilder.Append(c);
                        break;
                }
            }

            // Reached when the text ends without a closing quote.
            throw ParserException("The unit finished before the string was closed.");
        }

        /// <summary>
        /// Reads exactly one character, or one escape, between single quotes and adds it as a char
        /// value. An escaped quote or backslash keeps the character already read. Example: for 'a'
        /// the cursor ends on the closing quote; 'ab' throws because the third character is not a
        /// quote.
        /// </summary>
        private void _Char()
        {
            int length = _unit.Length;
            int positionForLookahead = _position + 1;

            if (positionForLookahead == length) throw ParserException("The file ended before the character is set.");

            char c = _unit[positionForLookahead];

            if (c == '\\')
            {
                positionForLookahead++;
                if (positionForLookahead == length) throw ParserException("The file ended before the character is set.");

                c = _unit[positionForLookahead];

                switch (c)
                {
                    case '0':
                        c = '\0';
                        break;
                    case 't':
                        c = '\t';
                        break;
                    case 'r':
                        c = '\r';
                        break;
                    case 'n':
                        c = '\n';
                        break;
                    case '\'':
                    case '\\':
                        break;
                    default:
                        throw ParserException("Unknown character scape " + c);
                }
            }

            // The closing quote must come right after the character or escape.
            positionForLookahead++;
            if (positionForLookahead == length) throw ParserException("The file ended before the character is set.");

            if (_unit[positionForLookahead] != '\'') throw ParserException("A character must be ended by a ' and multi-characters are not supported. Use a string instead.");

            _position = positionForLookahead;

            _AddToken(_TokenType.Char, c);
        }

        /// <summary>
        /// @@ It doesn't accept scientific notation or E keys.
        /// </summary>
        private void _Number()
        {
            // Stays an integer unless a dot is seen.
            _TokenType numberType = _TokenType.NumberInt64;
            var length = _unit.Length;
            char c;
            int i;

            // Scans digits from the current character. One dot switches to floating point and must
            // be followed by at least one digit. Example: for 12.5; the scan stops at the
            // semicolon, the text 12.5 is parsed, and the cursor is left on the 5.
            for (i = _position; i < length; i++)
            {
                c = _unit[i];

                if (c < '0' || c > '9')
                {
                    // A non-digit other than a dot ends the literal. Only one dot is possible,
                    // because the inner loop ends the whole scan.
                    if (c != '.') break;
                    numberType = _TokenType.NumberDouble;
                    i++;
                    // A dot at the end of the text, or a dot followed by a non-digit as in 3.x, is
                    // an error rather than an integer followed by a dot token.
                    if (i == length) throw ParserException("The file ended before the number if finished.");
                    c = _unit[i];
                    if (c < '0' || c > '9') throw ParserException("Malformated number. After the dot a digit is expected.");
                    i++;
                    for (; i < length; i++)
                    {
                        c = _unit[i];
                        if (c < '0' || c > '9') break;
                    }
                    break;
                }
            }

            var stringDigit = _unit.Substring(_position, i - _position);

            if (numberType == _TokenType.NumberInt64)
            {
                // Parsed as unsigned; ulong.Parse throws OverflowException for values beyond the
                // ulong range.
                ulong ul = ulong.Parse(stringDigit);
                _AddToken(numberType, (long)ul);
            }
            else
            {
                // Invariant culture keeps the dot as the decimal separator whatever the machine's
                // locale is.
                double d = double.Parse(stringDigit, CultureInfo.InvariantCulture);
                _AddToken(numberType, d);
            }
            _position = i - 1; // Subtract one, since the last one was not a digit. i.e.: 123;
        }

        /// <summary>
        /// Handles literals that start with 0: 0b for binary, 0x for hexadecimal, 0. for fractions
        /// through _Number, and a bare 0 otherwise. At least one valid digit must follow b or x.
        /// </summary>
        private void _FormattedNumber()
        {
            var length = _unit.Length;
            var positionForLookahead = _position + 1;

            if (positionForLookahead == length)
            {
                _AddToken(_TokenType.NumberInt64, (long)0);
                return;
            }
            var c = _unit[positionForLookahead];

            switch (c)
            {
                case 'b':
                    positionForLookahead++;
                    // 0b or 0x at the very end of the text is incomplete.
                    if (positionForLookahead == length) throw ParserException("File ended before the number is completed.");
                    c = _unit[positionForLookahead];

                    if (c < '0' || c > '1') throw ParserException("A value of 0 or 1 is expected.");

                    // Each binary digit shifts the accumulated value left by one bit. Example:
                    // 0b101 gives 1, then 2, then 5. Digits beyond 64 push the oldest bits out.
                    ulong ul = 0;
                    int i;

                    for (i = positionForLookahead; i < length; i++)
                    {
                        c = _unit[i];
                        if (c == '0')
                        {
                            ul = ul << 1;
                        }
                        else if (c == '1')
                        {
                            ul = ul << 1;
                            ul++;
                        }
                        else break;
                    }

                    // Emitted before _position moves, so the token records the index of the
                    // leading 0. The unchecked cast keeps the bit pattern, so a 1 in the top bit
                    // gives a negative long.
                    _AddToken(_TokenType.NumberInt64, unchecked((long)ul));
                    _position = i - 1;
                    break;
                case 'x':
                    positionForLookahead++;
                    if (positionForLookahead == length) throw ParserException("File ended before the number is completed.");
                    c = _unit[positionForLookahead];

                    if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F')) throw ParserException("An hexadecimal value (0 to 9 or A to F) is expected.");

                    ul = 0;

                    // Hex digits in either case add four bits each. Example: 0x1F gives 1, then
                    // 1*16+15 = 31. Sixteen Fs become -1 after the unchecked cast.
                    for (i = positionForLookahead; i < length; i++)
                    {
                        c = _unit[i];
                        if (c >= '0' && c <= '9')
                        {
                            ul = ul << 4;
                            // The unsigned subtraction yields the digit value; for letters, a or A
                            // maps to 10 and f or F to 15.
                            ul += unchecked((uint)c - '0');
                        }
                        else if (c >= 'a' && c <= 'f')
                        {
                            ul = ul << 4;
                            ul += unchecked((uint)c - 'a' + 10);
                        }
                        else if (c >= 'A' && c <= 'F')
                        {
                            ul = ul << 4;
                            ul += unchecked((uint)c - 'A' + 10);
                        }
                        else break;
                    }

                    _AddToken(_TokenType.NumberInt64, unchecked((long)ul));
                    _position = i - 1;
                    break;
                // _Number starts from the 0 still under the cursor, so 0.25 is read whole as a
                // double.
                case '.':
                    _Number();
                    break;
                // Any other following character leaves just the literal 0, and that character is
                // scanned normally next.
                default:
                    _AddToken(_TokenType.NumberInt64, (long)0);
                    break;
            }
        }

        /// <summary>
        /// Stamps each token with the line and cursor at the moment of the call. That is the last
        /// index for operators, names and strings, and the first index for numbers.
        /// </summary>
        private void _AddToken(_TokenType type, object value) { _tokens.Add(new _Token(type, value, _lineNumber, _position)); }

        /// <summary>
        /// @@ Pointers are skipped one character ahead.
        /// </summary>
        private void _Name(_TokenType tokenType)
        {
            int length = _unit.Length;

            // Runs one step past the last index, so a name ending at the end of the text is still
            // emitted; at that step the character checks are skipped.
            for (int i = _position + 1; i <= length; i++)
            {
                if (i < length)
                {
                    char c = _unit[i];

                    if (c >= 'a' && c <= 'z') continue;
                    if (c >= 'A' && c <= 'Z') continue;
                    if (c >= '0' && c <= '9') continue;
                    if (c == '_') continue;
                }

                string s = _unit.Substring(_position, i - _position);
                // Leaves the cursor on the name's last character. Example: for "foo(" starting at
                // 0, the scan stops at index 3 and the cursor is set to 2.
                _position = i - 1;

                if (tokenType == _TokenType.LowerName)
                {
                    // Keywords are matched only for lowercase-initial words, so an uppercase word
                    // such as Class is always a plain name.
                    switch (s)
                    {
                        case "cast":
                            _AddToken(_TokenType.Cast, "cast"); return;
                        case "bool":
                            _AddToken(_TokenType.Bool, "bool"); return;
                        case "long":
                            _AddToken(_TokenType.Long, "long"); return;
                        case "true":
                            _AddToken(_TokenType.True, true); return;
                        case "false":
                            _AddToken(_TokenType.False, false); return;

                        case "throw":
                            _AddToken(_TokenType.Throw, "throw"); return;
                        case "actualexception":
                            _AddToken(_TokenType.ActualException, "actualexception"); return;
                        case "try":
                            _AddToken(_TokenType.Try, "try"); return;
                        case "catch":
                            _AddToken(_TokenType.Catch, "catch"); return;
                        case "finally":
                            _AddToken(_TokenType.Finally, "finally"); return;

                        case "stacksaver":
                            _AddToken(_TokenType.StackSaver, "stacksaver"); return;



                        case "static":
                            _AddToken(_TokenType.Static, "static"); return;
                        case "this":
                            _AddToken(_TokenType.This, "this"); return;
                        case "object":
                            _AddToken(_TokenType.ObjectKeyword, "object"); return;
                        case "null":
                            _AddToken(_TokenType.Null, null); return;
                        case "base":
                            _AddToken(_TokenType.Base, "base"); return;

                        case "get":
                            _AddToken(_TokenType.Get, "get"); return;
                        case "set":
                            _AddToken(_TokenType.Set, "set"); return;
                        case "required":
                            _AddToken(_TokenType.Required, "required"); return;
                        case "virtual":
                            _AddToken(_TokenType.Virtual, "virtual"); return;
                        case "abstract":
                            _AddToken(_TokenType.Abstract, "abstract"); return;
                        case "override":
                            _AddToken(_TokenType.Override, "override"); return;
                        case "interface":
                            _AddToken(_TokenType.Interface, "interface"); return;

                        case "yield":
                            _AddToken(_TokenType.Yield, "yield"); return;
                        case "return":
                            _AddToken(_TokenType.Return, "return"); return;

                        case "new":
                            _AddToken(_TokenType.New, "new"); return;

                        case "public":
                            _AddToken(_TokenType.Public, "public"); return;
                        case "internal":
                            _AddToken(_TokenType.Internal, "internal"); return;
                        case "protected":
                            _AddToken(_TokenType.Protected, "protected"); return;
                        case "private":
                            _AddToken(_TokenType.Private, "private"); return;
                        case "sealed":
                            _AddToken(_TokenType.Sealed, "sealed"); return;

                        case "class":
                            _AddToken(_TokenType.Class, "class"); return;
                        case "namespace":
                            _AddToken(_TokenType.Namespace, "namespace"); return;
                        case "enum":
                            _AddToken(_TokenType.Enum, "enum"); return;
                        case "struct":
                            _AddToken(_TokenType.Struct, "struct"); return;
                        case "using":
                            _AddToken(_TokenType.Using, "using"); return;

                        case "if":
                            _AddToken(_TokenType.If, "if"); return;
                        case "else":
                            _AddToken(_TokenType.Else, "else"); return;

                        case "while":
                            _AddToken(_TokenType.While, "while"); return;
                        case "for":
                            _AddToken(_TokenType.For, "for"); return;
                        case "break":
                            _AddToken(_TokenType.Break, "break"); return;
                        case "continue":
                            _AddToken(_TokenType.Continue, "continue"); return;

                        case "switch":
                            _AddToken(_TokenType.Switch, "switch"); return;

                        case "var":
                            _AddToken(_TokenType.Var, "var"); return;


                        case "void":
                            _AddToken(_TokenType.Void, "void"); return;
                        case "string":
                            _AddToken(_TokenType.StringKeyword, "string"); return;
                    }
                }
                // Reached for non-keyword lowercase words and for every uppercase word.
                _AddToken(tokenType, s);
                return;
            }
        }
    }
}
