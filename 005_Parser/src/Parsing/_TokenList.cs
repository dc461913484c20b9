using System.Collections.Generic;

namespace Jalmevia.Polar.Parsing
{
    /// <summary>
    /// A token read by the _TextToTokenParser.
    /// </summary>
    internal sealed class _Token
    {
        internal readonly _TokenType _type;
        internal readonly object _value;
        internal readonly int _lineNumber;
        internal readonly int _characterIndex;

        internal _Token(_TokenType type, object value, int lineNumber, int characterIndex)
        {
            _type = type;
            _value = value;
            _lineNumber = lineNumber;
            _characterIndex = characterIndex;
        }
    }

    /// <summary>
    /// A part of a unit's tokens: the tokens after _startAt up to _endIncluding.
    /// _position is the index of the token last returned.
    /// </summary>
    internal sealed class _TokenList
    {
        internal readonly List<_Token> _tokens;
        internal readonly int _startAt;
        internal readonly int _endIncluding;
        internal int _position;

        internal _TokenList(List<_Token> tokens, int startAt, int endIncluding)
        {
            _tokens = tokens;
            _startAt = startAt;
            _endIncluding = endIncluding;
            // The list starts before its first token, so the first GetNext returns the token after
            // _startAt.
            _position = startAt;
        }

        internal _Token GetNext()
        {
            // After this check _position can reach _endIncluding but never pass it.
            if (_position == _endIncluding) throw CompilerException("The code ended before it was complete.");
            _position++;
            return _tokens[_position];
        }

        internal _Token GetActual()
        {
            return _tokens[_position];
        }

        internal void CheckEnd()
        {
            if (_position != _endIncluding) throw CompilerException("Expecting the end of the block.");
        }

        internal PolarCompilerException CompilerException(string message)
        {
            // _position is -1 for a list that starts before the first token; the message then uses
            // token 0.
            var token = _tokens[System.Math.Max(_position, 0)];
            return new PolarCompilerException(message + " At line: " + token._lineNumber, token._lineNumber, token._characterIndex);
        }

        /// <summary>
        /// Creates a list that starts at the actual token and ends at the matching block-closing (}) when
        /// the actual token is a block-opening ({), else at the next semicolon (;). This list goes on after it.
        /// </summary>
        internal _TokenList CreateInnerTokenList()
        {
            // The scan starts at the actual token, so a { there raises the level to 1 at once.
            for (int i = _position, level = 0; i <= _endIncluding; i++)
            {
                switch (_tokens[i]._type)
                {
                    case _TokenType.OpenBlock:
                        level++;
                        continue;
                    case _TokenType.CloseBlock:
                        if (--level != 0) continue;
                        break;
                    case _TokenType.SemiColon:
                        // A semicolon inside a nested block does not end the statement.
                        if (level != 0) continue;
                        break;
                    default:
                        continue;
                }

                // Starting one before the actual token makes the inner list's first GetNext return
                // that token (the { or the statement's first token).
                var innerTokenList = new _TokenList(_tokens, _position - 1, i);
                // The outer list's actual token becomes the closing } or ;, so its next GetNext
                // goes on after the block.
                _position = i;
                return innerTokenList;
            }

            throw CompilerException("The block or statement never ends.");
        }
    }
}
